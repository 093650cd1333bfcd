/*
 * Tests the LorroLin plug-in against one in-process dedicated server, which Host's static
 * constructor builds once. That constructor points BepInEx at a fresh temporary folder, seeds a
 * config, an admin list and a patcher file, runs the chainloader and starts a loopback ZNet
 * server. Each test reads a Host field first, so this setup has run before the test changes any
 * GatePlugin setting. The server, the settings and ZNet's static connection status are shared,
 * which is why test parallelization is off. Changed settings are put back, often before the
 * asserts, so a failing assert leaves nothing behind for later tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using LorroLin;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One dedicated server, loaded once as the example does: LorroLin and Jotunn in its plugins folder.</summary>
static class Host
{
    /// <summary>
    /// The GUID makes a new folder for each run, so files left by earlier runs are never picked up.
    /// </summary>
    internal static readonly string Root = Path.Combine(Path.GetTempPath(), "lorrolin-" + Guid.NewGuid().ToString("N"));
    internal static readonly ZNet Server;
    internal static readonly int Port;
    internal static readonly string Cfg;

    static Host()
    {
        // Set before SetRoot and Chainloader.Start so the loader runs under the server process
        // name; the load test expects the log to report a dedicated server.
        Paths.ProcessName = "valheim_server";
        Paths.SetRoot(Path.Combine(Root, "BepInEx"));
        // Written before the loader runs, with only a pack version. The load test then finds 2.0.0
        // read back, along with text the plug-in added to this same file.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, GatePlugin.Guid + ".cfg"), "[Pack]\nPackVersion = 2.0.0\n");
        // Root is the save folder given to both ZNet instances, so Steam_admin becomes an admin ID
        // that the bypass test relies on.
        File.WriteAllText(Path.Combine(Root, "adminlist.txt"), "Steam_admin\n");
        // An empty DLL in a nested patcher folder; ModList.All is expected to report it as
        // patcher:Cheat.dll with version "-".
        Directory.CreateDirectory(Path.Combine(Paths.PatcherPluginPath, "sub"));
        File.WriteAllText(Path.Combine(Paths.PatcherPluginPath, "sub", "Cheat.dll"), "");
        File.Copy(typeof(GatePlugin).Assembly.Location, Path.Combine(Paths.PluginPath, "LorroLin.dll"));
        Chainloader.Start();
        // Captured right after loading, before any test edits a setting.
        Cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, GatePlugin.Guid + ".cfg"));
        // on disk only, after the loader ran: read by Cecil, not loaded
        File.Copy(Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"), Path.Combine(Paths.PluginPath, "Jotunn.dll"));
        // Port 0 lets the system pick a free port; the listener is stopped at once so the server
        // can bind that port itself.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); Port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        Server = new ZNet(true, Root);
        Server.StartServer(Port);
    }

    internal static List<ModEntry> Mods(params string[] guidVersion)
        => guidVersion.Select(g => new ModEntry(g.Split('@')[0], null, g.Split('@')[1], true)).ToList();
    /// <summary>
    /// The server's own two mods at the versions it has, LorroLin loaded and Jotunn only on disk.
    /// </summary>
    internal static readonly string[] Same = { "com.gatedev.lorrolin@0.2.0", "com.jotunn.jotunn@2.26.0" };

    /// <summary>A client of the plug-in's own, in this process: connects to the server and pumps both until answered.</summary>
    internal static ZNet Join(Action<ZNet> beforeAnswer = null)
    {
        // The constructor replaces ZNet.instance with this client. The connection status is
        // static, so both sides read and write the same value.
        var client = new ZNet(false, Root);
        client.Connect("127.0.0.1", Port, "Steam_player");
        // While the callback runs, a background task pumps only the server, so the server's
        // replies pile up in the client's queue unprocessed.
        if (beforeAnswer != null)
        {
            using var cts = new CancellationTokenSource();
            var pump = Task.Run(() => { while (!cts.IsCancellationRequested) { Server.Update(); Thread.Sleep(10); } });
            beforeAnswer(client);
            // The pump is stopped and awaited before the loop below, so two threads never update
            // the server at once.
            cts.Cancel(); pump.Wait();
        }
        // At most 300 rounds of 10 ms (about 3 s), ending as soon as the shared status leaves
        // Connecting.
        for (int i = 0; i < 300 && ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting; i++) { Server.Update(); client.Update(); Thread.Sleep(10); }
        return client;
    }
}

public class LoadTests
{
    [Fact]
    public void Awake_binds_saves_with_read_me_and_reads_edited_values_back()
    {
        string cfg = Host.Cfg;
        // The plug-in's READ ME block must come before BepInEx's own header line in the file.
        Assert.True(cfg.IndexOf("LORROLIN: READ ME") < cfg.IndexOf("## Settings file was created by plugin"));
        Assert.Contains("##   com.jotunn.jotunn = Jotunn (ValheimModding-Jotunn): mod library", cfg);
        Assert.Contains("RefuseExtraRenvitroMods = true", cfg);
        Assert.Equal("2.0.0", GatePlugin.PackVersion.Value);
        Assert.Contains("LorroLin 0.2.0 loaded (dedicated server).", File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
        // A patch record on ShowConnectError shows that the plug-in's Harmony patches were applied
        // during loading.
        Assert.NotNull(HarmonyLib.Harmony.GetPatchInfo(typeof(FejdStartup).GetMethod("ShowConnectError")));
    }

    [Fact]
    public void BlockedList_keeps_patcher_colon_and_default_reason()
    {
        _ = Host.Port;
        // Entries are split at ';' and then at the last ': '. Thus "patcher:Foo.dll" keeps its
        // colon, "bad.mod" gets the default reason, and "x.y : a, b" is trimmed to key x.y and
        // reason "a, b".
        GatePlugin.Blocked.Value = "patcher:Foo.dll: loads cheats; bad.mod; x.y : a, b";
        var d = GatePlugin.BlockedList();
        GatePlugin.Blocked.Value = "";
        Assert.Equal("loads cheats", d["patcher:Foo.dll"]);
        Assert.Equal("not allowed on this server", d["bad.mod"]);
        Assert.Equal("a, b", d["x.y"]);
    }
}

public class ModListTests
{
    [Fact]
    public void All_lists_loaded_on_disk_and_patchers_and_Local_keeps_checked_mods()
    {
        _ = Host.Port;
        // LorroLin counts as loaded because the chainloader loaded it. Jotunn was copied in
        // afterwards, so it is known only from disk, with version 2.26.0.
        var all = ModList.All();
        Assert.True(all["com.gatedev.lorrolin"].Loaded);
        Assert.False(all["com.jotunn.jotunn"].Loaded);
        Assert.Equal("2.26.0", all["com.jotunn.jotunn"].Version);
        Assert.Equal("-", all["patcher:Cheat.dll"].Version);
        Assert.Equal(new[] { "com.gatedev.lorrolin", "com.jotunn.jotunn" }, ModList.Local().Keys.OrderBy(k => k));
    }

    [Fact]
    public void Ignore_wins_over_prefix_and_partner_and_Norm_evens_versions()
    {
        _ = Host.Port;
        // "com.gatedev.old" excludes com.gatedev.older even though that name has the com.gatedev
        // prefix; "com.jotunn" stops Jotunn from being checked.
        GatePlugin.Ignore.Value = "com.gatedev.old, com.jotunn";
        Assert.False(ModList.IsRenvitro("com.gatedev.older"));
        Assert.True(ModList.IsRenvitro("com.gatedev.new"));
        Assert.False(ModList.IsAlsoChecked("com.jotunn.jotunn"));
        GatePlugin.Ignore.Value = "";
        // Each numeric part loses its leading zeros; a version with a non-numeric part is returned
        // unchanged.
        Assert.Equal("3.3.0", ModList.Norm("003.003.000"));
        Assert.Equal("1.0-beta", ModList.Norm("1.0-beta"));
    }
}

public class LinkTests
{
    [Fact]
    public void Pages_merge_ExtraModPages_and_fill_templates()
    {
        _ = Host.Port;
        // A '|' splits an entry into a Thunderstore part and a Hexium part: "=|Owner/Jotunn" fills
        // only the Hexium link, while "acme/Cool" fills only Thunderstore. Entries with no '=' or
        // an empty guid are dropped, and Find ignores case.
        GatePlugin.ExtraPages.Value = "com.jotunn.jotunn=|Owner/Jotunn; no equals sign; =x; com.acme.cool=acme/Cool";
        GateLinks.Reset();
        ModPage j = GateLinks.Find("COM.JOTUNN.JOTUNN"), c = GateLinks.Find("com.acme.cool");
        GatePlugin.ExtraPages.Value = "";
        GateLinks.Reset();
        Assert.Equal("Jotunn", j.Display);
        Assert.Equal("", GateLinks.ThunderstoreUrl(j));
        Assert.Equal("https://valheim.hexium.gg/mods/Owner/Jotunn", GateLinks.HexiumUrl(j));
        Assert.Equal("https://thunderstore.io/c/valheim/p/acme/Cool/", GateLinks.ThunderstoreUrl(c));
        Assert.Equal("", c.Hexium);
        Assert.Null(GateLinks.Find("no equals sign"));
        // Placeholders are filled from the pack's name, Graevenheim, and its configured version,
        // 2.0.0.
        Assert.Equal("gale://install/hexium/Drabelia/Graevenheim/2.0.0", GateLinks.Pack(GatePlugin.GaleUrl.Value));
        Assert.Equal("Graevenheim 2.0.0", GateLinks.Pack("{name} {version}"));
    }
}

public class ServerTests
{
    /// <summary>
    /// Pairs each row's Kind with the text between the first '[' and ']' of its Detail, for example
    /// "no cheats [cheat.mod]" gives (4, "cheat.mod").
    /// </summary>
    static (int kind, string guid)[] Rows(GateNet.Refusal r) => r.Rows.Select(x => (x.Kind, x.Detail.Split('[', ']')[1])).ToArray();

    [Fact]
    public void Server_refuses_over_the_network_and_lets_a_matching_client_join()
    {
        _ = Host.Port;
        // The in-process client carries Jotunn, so blocking it makes the server refuse; the status
        // becomes ErrorVersion and no peer is kept.
        GatePlugin.Blocked.Value = "com.jotunn.jotunn: test";
        Host.Join();
        GatePlugin.Blocked.Value = "";
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
        Assert.Empty(Host.Server.m_peers);
        Host.Join();
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Assert.Single(Host.Server.m_peers);
        // Dropped so later tests start with no server peers, which the Single assert above depends
        // on.
        Host.Server.Disconnect(Host.Server.m_peers[0]);
    }

    [Fact]
    public void A_client_without_LorroLin_gets_the_plain_error_when_required()
    {
        _ = Host.Port;
        // A bare connection without the plug-in that answers the handshake with only the game
        // version; the server is expected to refuse it with the plain version error.
        var raw = new ZRpc(new ZSocket(new TcpClient("127.0.0.1", Host.Port), "Steam_vanilla"));
        int error = -1;
        raw.Register<int>("Error", (r, e) => error = e);
        raw.Register("ClientHandshake", r => { var p = new ZPackage(); p.Write(ZNet.GameVersion); r.Invoke("PeerInfo", p); });
        for (int i = 0; i < 300 && error < 0; i++) { Host.Server.Update(); raw.Update(); Thread.Sleep(10); }
        Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
    }

    [Fact]
    public void Version_rows_missing_update_replace_and_extra()
    {
        _ = Host.Port;
        // The client's com.gatedev.oldname is mapped to the server's Jotunn. It yields a kind 2
        // row titled Jotunn, while the leading zeros of 000.2.0 still match 0.2.0 and give no row.
        GatePlugin.Renamed.Value = "com.gatedev.oldname=com.jotunn.jotunn";
        var r = GateNet.Check(Host.Mods("com.gatedev.lorrolin@000.2.0", "com.gatedev.oldname@1.0", "com.gatedev.forge@1.0"), "Steam_x");
        Assert.Equal(new[] { (2, "com.gatedev.oldname"), (3, "com.gatedev.forge") }, Rows(r));
        Assert.Equal("Jotunn", r.Rows[0].Title);
        Assert.Equal("2.0.0", r.PackVersion);
        GatePlugin.Renamed.Value = "";
        // With extras allowed, forge gives no row, LorroLin 0.1.0 gives kind 1 and the missing
        // Jotunn gives kind 0 with its Thunderstore link.
        GatePlugin.RefuseExtra.Value = false;
        r = GateNet.Check(Host.Mods("com.gatedev.lorrolin@0.1.0", "com.gatedev.forge@1.0"), "Steam_x");
        GatePlugin.RefuseExtra.Value = true;
        Assert.Equal(new[] { (1, "com.gatedev.lorrolin"), (0, "com.jotunn.jotunn") }, Rows(r));
        Assert.Equal("https://thunderstore.io/c/valheim/p/ValheimModding/Jotunn/", r.Rows[1].Url1);
    }

    [Fact]
    public void Mod_list_rules_and_admin_bypass()
    {
        _ = Host.Port;
        // The strict list refuses extra.mod as kind 4 because only ok.mod is allowed, and the
        // forbidden Jotunn gives kind 3.
        GatePlugin.StrictList.Value = true;
        GatePlugin.AllowedClient.Value = "ok.mod";
        GatePlugin.Blocked.Value = "Cheats: no cheats";
        GatePlugin.ClientForbidden.Value = "com.jotunn.jotunn";
        var client = Host.Mods(Host.Same.Concat(new[] { "ok.mod@1.0", "extra.mod@1.0", "cheat.mod@1.0" }).ToArray());
        // Index 4 is cheat.mod (two Same mods, then ok, extra, cheat); the block rule matches it
        // by this name, not its guid.
        client[4].Name = "Cheats";
        var r = GateNet.Check(client, "Steam_x");
        // Steam_admin comes from the admin list; it still gets the version row for LorroLin 0.1.0
        // but no mod-list rows.
        var admin = GateNet.Check(Host.Mods("com.gatedev.lorrolin@0.1.0", "com.jotunn.jotunn@2.26.0", "extra.mod@1.0"), "Steam_admin");
        // A bypass ID gets no rows at all, not even version rows.
        GatePlugin.BypassIds.Value = "Steam_friend";
        var friend = GateNet.Check(client, "Steam_friend");
        GatePlugin.StrictList.Value = false;
        // Without the strict list, extra.mod passes, while the forbidden and blocked mods still
        // get rows.
        var loose = GateNet.Check(client, "Steam_x");
        GatePlugin.AllowedClient.Value = GatePlugin.Blocked.Value = GatePlugin.ClientForbidden.Value = GatePlugin.BypassIds.Value = "";
        Assert.Equal(new[] { (3, "com.jotunn.jotunn"), (4, "extra.mod"), (4, "cheat.mod") }, Rows(r));
        Assert.Equal("no cheats [cheat.mod]", r.Rows[2].Detail);
        Assert.Equal(new[] { (1, "com.gatedev.lorrolin") }, Rows(admin));
        Assert.Empty(friend.Rows);
        Assert.Equal(new[] { (3, "com.jotunn.jotunn"), (4, "cheat.mod") }, Rows(loose));
    }
}

public class ClientTests
{
    [Fact]
    public void Client_sends_its_list_and_keeps_the_refusal()
    {
        _ = Host.Port;
        // Cleared first so the assert sees text set by this join only.
        GateNet.PendingText = null;
        GatePlugin.Blocked.Value = "com.jotunn.jotunn: test";
        Host.Join();
        GatePlugin.Blocked.Value = "";
        Assert.Contains("Jotunn: test", GateNet.PendingText);
        Assert.Equal(4, GateNet.PendingRefusal.Rows.Single().Kind);
    }

    [Fact]
    public void Client_waits_for_a_late_answer_when_the_connection_ends_first()
    {
        _ = Host.Port;
        GateNet.PendingRefusal = null;
        GatePlugin.Blocked.Value = "com.jotunn.jotunn: test";
        // The client drops its own peer before it processes anything. The refusal still arrives
        // afterwards and sets the status to ErrorVersion.
        Host.Join(c => c.Disconnect(c.m_peers[0]));
        GatePlugin.Blocked.Value = "";
        Assert.NotNull(GateNet.PendingRefusal);
        Assert.Equal(ZNet.ConnectionStatus.ErrorVersion, ZNet.GetConnectionStatus());
    }

    [Fact]
    public void Disabled_client_sends_nothing()
    {
        _ = Host.Port;
        // Client and server share this setting in one process, so both sides are disabled and the
        // join succeeds.
        GatePlugin.Enabled.Value = false;
        Host.Join();
        GatePlugin.Enabled.Value = true;
        Assert.Equal(ZNet.ConnectionStatus.Connected, ZNet.GetConnectionStatus());
        Host.Server.Disconnect(Host.Server.m_peers[0]);
    }
}

public class UiTests
{
    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects, so a hidden window still counts as
    /// present.
    /// </summary>
    static GameObject Window() => Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == GateWindow.RootName);
    static Button Button(string name) => Resources.FindObjectsOfTypeAll<Button>().First(b => b.gameObject.name == name);
    /// <summary>
    /// Reads the static Shown field of Jotunn's ModCompatibility from whichever loaded assembly
    /// defines it.
    /// </summary>
    static int JotunnShown() => (int)AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Jotunn.Utils.ModCompatibility")).First(t => t != null).GetField("Shown").GetValue(null);

    /// <summary>
    /// Sets the pending refusal and text the way a refused join would, then calls the patched
    /// method so the plug-in opens its window.
    /// </summary>
    static FejdStartup Refused(GateNet.Refusal r)
    {
        var menu = new FejdStartup();
        GateNet.PendingRefusal = r;
        GateNet.PendingText = "LORROLIN\n" + GateWindow.ListText(r, "");
        menu.ShowConnectError();
        return menu;
    }

    [Fact]
    public void Panel_shows_the_list_keeps_other_text_and_clears_pending()
    {
        _ = Host.Port;
        var menu = new FejdStartup();
        GateNet.PendingText = "LORROLIN list";
        menu.m_connectionFailedError.text = "Disconnected by another mod";
        // Only text is pending, with no refusal object, so this exercises the text-only path of
        // the postfix.
        RunPanelPostfix(menu);
        Assert.StartsWith("LORROLIN list\n\n<size=80%>", menu.m_connectionFailedError.text);
        Assert.Contains("Disconnected by another mod", menu.m_connectionFailedError.text);
        // The text box must be taller than the 60 units the menu gives it.
        Assert.True(menu.m_connectionFailedError.rectTransform.sizeDelta.y > 60f);
        Assert.Null(GateNet.PendingText);
        // The pending text was cleared, so a second call shows the menu's own message only.
        menu.ShowConnectError();
        Assert.DoesNotContain("LORROLIN", menu.m_connectionFailedError.text);
    }

    // GateUi's postfix alone, on text another mod set, with Gate's list pending but no refusal object
    static void RunPanelPostfix(FejdStartup menu)
    {
        typeof(GateUi).GetMethod("ShowConnectError", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, new object[] { menu });
    }

    [Fact]
    public void Window_rows_links_copy_close_and_Jotunn_skipped_once()
    {
        _ = Host.Port;
        var jotunn = System.Reflection.Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"));
        // Jotunn's Awake runs on an object whose constructor was skipped, and then Jotunn is
        // patched.
        jotunn.GetType("Jotunn.Main").GetMethod("Awake", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            .Invoke(System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(jotunn.GetType("Jotunn.Main")), null);
        GateUi.PatchJotunn(new HarmonyLib.Harmony(GatePlugin.Guid + ".jotunn"));
        // The refusal window must not raise Jotunn's count; the plain error after closing raises
        // it by exactly one.
        int shown = JotunnShown();
        var r = GateNet.Check(Host.Mods("com.gatedev.lorrolin@0.2.0"), "Steam_x");
        var menu = Refused(r);
        Assert.Equal(shown, JotunnShown());
        Assert.NotNull(Window());
        Assert.Equal("MISSING", Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().First(t => t.gameObject.name == "Tag").text);
        Assert.NotNull(Resources.FindObjectsOfTypeAll<Image>().First(i => i.gameObject.name == "Window").sprite);

        Button("GateRow0_Link1").onClick.Invoke();
        // Link buttons record their URL in the Application stub's list of opened URLs.
        Assert.Equal(r.Rows[0].Url1, Application.OpenedUrls.Last());
        // With log-only links, the URL is recorded in GateWindow.Opened instead of being opened.
        GatePlugin.LinksLogOnly.Value = true;
        Button("GateBtn_Discord").onClick.Invoke();
        GatePlugin.LinksLogOnly.Value = false;
        Assert.NotEqual("https://discord.gg/invite-code", Application.OpenedUrls.Last());
        Assert.Equal("https://discord.gg/invite-code", GateWindow.Opened.Last());

        Button copy = Button("GateBtn_Copy");
        copy.onClick.Invoke();
        // The copy button puts the same list text on the clipboard and relabels itself.
        Assert.Equal(GateWindow.ListText(r, ""), GUIUtility.systemCopyBuffer);
        Assert.Equal("Copied", copy.GetComponentInChildren<TMP_Text>().text);

        // Closing destroys the window and hides the menu's error panel too.
        Button("GateBtn_Close").onClick.Invoke();
        Assert.Null(Window());
        Assert.False(menu.m_connectionFailedPanel.activeSelf);
        menu.ShowConnectError();
        Assert.Equal(shown + 1, JotunnShown());
    }

    [Fact]
    public void A_refusal_without_links_has_only_copy_and_close()
    {
        _ = Host.Port;
        // A single row with no links, so no link buttons are built.
        var r = new GateNet.Refusal { Rows = { new GateNet.Row { Kind = 4, Title = "x", Detail = "y" } } };
        Refused(r);
        var names = Resources.FindObjectsOfTypeAll<Button>().Select(b => b.gameObject.name).ToList();
        // Counts every button present, so this depends on earlier windows having been closed.
        Assert.Equal(new[] { "GateBtn_Close", "GateBtn_Copy" }, names.OrderBy(n => n));
        GateWindow.Close(false);
    }
}
