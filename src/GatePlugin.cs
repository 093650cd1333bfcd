using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace LorroLin
{
    [BepInPlugin(Guid, ModName, Version)]
    public class GatePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake; the optional Jotunn hook uses this id
        /// plus ".jotunn".
        /// </summary>
        public const string Guid = "com.gatedev.lorrolin";
        public const string ModName = "LorroLin";
        public const string Version = "0.2.0";

        /// <summary>
        /// Set first thing in Awake; it stays null before that, which is why ModList's scan logs
        /// through a null-conditional call.
        /// </summary>
        internal static ManualLogSource Log;

        // -------------------------------------------------------- settings
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Static so the other classes read the current values directly; they stay null until Awake
        /// binds them, so readers in ModList use ?. with fallbacks.
        /// </summary>
        internal static ConfigEntry<bool> RequireGate;
        internal static ConfigEntry<bool> RefuseExtra;
        internal static ConfigEntry<string> Prefixes;
        internal static ConfigEntry<string> AlsoCheck;
        internal static ConfigEntry<string> Ignore;
        internal static ConfigEntry<string> Renamed;
        internal static ConfigEntry<string> Hint;
        internal static ConfigEntry<float> HoldSeconds;
        internal static ConfigEntry<bool> StrictList;
        internal static ConfigEntry<string> AllowedClient;
        internal static ConfigEntry<string> ClientForbidden;
        internal static ConfigEntry<bool> AdminsBypass;
        internal static ConfigEntry<string> BypassIds;

        // [Blocked] is a plain "GUID or name: reason; GUID or name: reason" string.
        internal static ConfigEntry<string> Blocked;

        // pack
        internal static ConfigEntry<string> PackName;
        internal static ConfigEntry<string> PackVersion;
        internal static ConfigEntry<string> GaleUrl;
        internal static ConfigEntry<string> TsPackUrl;
        internal static ConfigEntry<string> R2Url;
        internal static ConfigEntry<string> HexiumPackUrl;
        internal static ConfigEntry<string> DiscordUrl;

        // link templates: {owner} {name} {version} {guid}
        internal static ConfigEntry<string> TsModUrl;
        internal static ConfigEntry<string> HxModUrl;
        internal static ConfigEntry<string> ExtraPages;

        internal static ConfigEntry<bool> LinksLogOnly;

        /// <summary>
        /// Split by GatePlugin.Split and matched as whole GUIDs, ignoring case, in IsAlsoChecked;
        /// Prefixes and Ignore match by prefix instead.
        /// </summary>
        internal const string DefaultAlsoCheck =
            "com.jotunn.jotunn, randyknapp.mods.epicloot, MidnightsFX.StarLevelSystem, " +
            "com.Skarif.shipbuildmod, blacks7ar.RenegadeVikings, blacks7ar.VikingsDoSwim, " +
            "blacks7ar.WieldEquipmentWhileSwimming";

        /// <summary>
        /// Order matters: bind everything, save once, then add the read-me, then patch, so the
        /// patches only run with all settings bound.
        /// </summary>
        void Awake()
        {
            // Assigned before anything else so the later steps, including WriteReadMe's warning,
            // can log.
            Log = Logger;

            // Bind all config first, save ONCE, THEN write the read-me on top of the file.
            Config.SaveOnConfigSet = false;

            Enabled = Config.Bind("General", "Enabled", true,
                "Server: check every joining client's mods. " +
                "Client: send the list and show the server's answer.");
            RequireGate = Config.Bind("Server", "RequireGate", true,
                "Refuse clients that do not have LorroLin (they get the plain vanilla " +
                "'incompatible version' text, because only Gate can show the list).");
            // The key written to the file is RefuseExtraRenvitroMods; the field name differs, so
            // search the file by key.
            RefuseExtra = Config.Bind("Server", "RefuseExtraRenvitroMods", true,
                "Refuse clients that run a Renvitro mod this server does not run " +
                "(for example Forge or Sheaths when the server has none).");
            // IsRenvitro falls back to the same "com.gatedev." default when this entry is
            // unbound; an empty value means no GUID counts as a prefix match.
            Prefixes = Config.Bind("Server", "GuidPrefixes", "com.gatedev.",
                "Plugin GUID prefixes that count as Renvitro mods (comma separated). " +
                "Their exact version must match the server's.");
            AlsoCheck = Config.Bind("Server", "AlsoCheck", DefaultAlsoCheck,
                "Other plugin GUIDs whose exact version must match the server's (comma separated): " +
                "the partner mods of the pack. Only checked when the server runs them (or has their DLL).");
            // Applied before both the prefix and the partner test, so an ignored GUID never
            // reaches Local(). Split drops empty entries, so an empty value ignores nothing rather
            // than matching every GUID as an empty prefix.
            Ignore = Config.Bind("Server", "Ignore", "",
                "GUIDs or GUID prefixes that are never checked (comma separated).");
            Renamed = Config.Bind("Server", "Renamed",
                "com.gatedev.renvitromasonry=com.gatedev.renvitrohallcraft",
                "Old GUID = new GUID pairs (comma separated), so a client with the old mod is told " +
                "to replace it with the new one.");
            Hint = Config.Bind("Server", "Hint",
                "Easiest: install the Graevenheim modpack with Gale or r2modman (buttons above), " +
                "start Valheim from the mod manager, join again.",
                "Last line of the refusal (where players get the mods).");
            // Key in the file is OnlyAllowedMods under [ModList].
            StrictList = Config.Bind("ModList", "OnlyAllowedMods", false,
                "Server: refuse clients that run ANY plugin (or BepInEx patcher) that is not on this " +
                "server and not in AllowedClientMods. The refusal lists each extra mod with its GUID, " +
                "so you can copy it into AllowedClientMods.");
            // Each entry is listed in the read-me through Describe, so GUIDs known to GateLinks
            // show their display name there.
            AllowedClient = Config.Bind("ModList", "AllowedClientMods", "",
                "Client-side extras players may run (comma separated plugin GUIDs or plugin names; " +
                "patchers as patcher:<File.dll>). " +
                "Find a GUID in the client's BepInEx/LogOutput.log line 'Loading [Name 1.2.3]', " +
                "or in Gate's refusal ([brackets]). What each default entry is: see the read-me " +
                "at the top of this file.");
            // Parsed by BlockedList, which splits only on semicolons and newlines, so a reason may
            // contain commas.
            Blocked = Config.Bind("ModList", "BlockedClientMods", "",
                "Mods that are always refused, with the reason players see: 'GUID or name: reason' " +
                "entries separated by ; (semicolon). Checked even when OnlyAllowedMods is off. " +
                "Admins in BypassIds/adminlist skip it.");
            ClientForbidden = Config.Bind("ModList", "ClientMayNotHave", "",
                "Plugin GUIDs that clients may not run even though this server runs them. " +
                "Admins are exempt. Example: server_devcommands");
            AdminsBypass = Config.Bind("ModList", "AdminsBypass", true,
                "Players in the server's adminlist.txt (or in BypassIds) skip the mod-list checks " +
                "(OnlyAllowedMods, BlockedClientMods, ClientMayNotHave), never the version check.");
            BypassIds = Config.Bind("ModList", "BypassIds", "",
                "Player IDs that skip the mod-list checks like admins, even without adminlist.txt " +
                "(comma separated, e.g. Steam_76561190000000000).");
            PackName = Config.Bind("Pack", "PackName", "Graevenheim", "Modpack name (shown on the refusal screen).");
            PackVersion = Config.Bind("Pack", "PackVersion", "1.1.5",
                "Modpack version that matches this server. {version} in the URLs below.");
            GaleUrl = Config.Bind("Pack", "GaleUrl", "gale://install/hexium/Drabelia/Graevenheim/{version}",
                "'Install with Gale' button (Gale installs the whole pack). Empty = no button.");
            TsPackUrl = Config.Bind("Pack", "ThunderstorePackUrl",
                "https://thunderstore.io/c/valheim/p/TeamDrabelia/Graevenheim/",
                "'Thunderstore modpack' button (the pack page). Empty = no button.");
            R2Url = Config.Bind("Pack", "R2modmanUrl",
                "ror2mm://v1/install/thunderstore.io/TeamDrabelia/Graevenheim/{version}/",
                "'r2modman' button (r2modman's install link for the Thunderstore pack). " +
                "Empty = no button.");
            HexiumPackUrl = Config.Bind("Pack", "HexiumPackUrl",
                "https://valheim.hexium.gg/mods/Drabelia/Graevenheim",
                "Hexium pack page (listed in the text and the copied list).");
            DiscordUrl = Config.Bind("Pack", "DiscordUrl", "https://discord.gg/invite-code",
                "'Discord' button. Empty = no button.");
            TsModUrl = Config.Bind("Links", "ThunderstoreModUrl",
                "https://thunderstore.io/c/valheim/p/{owner}/{name}/",
                "Thunderstore page of one mod.");
            HxModUrl = Config.Bind("Links", "HexiumModUrl",
                "https://valheim.hexium.gg/mods/{owner}/{name}",
                "Hexium page of one mod.");
            ExtraPages = Config.Bind("Links", "ExtraModPages", "",
                "More or changed mod pages: 'GUID = ThunderstoreOwner/Name | HexiumOwner/Name | " +
                "package version' entries separated by ; (every Renvitro mod and the pack's " +
                "partner mods are built in).");
            // Key in the file is WaitForAnswerSeconds under [Client].
            HoldSeconds = Config.Bind("Client", "WaitForAnswerSeconds", 6f,
                "If another mod ends the connection first, wait this long for the Gate answer " +
                "so its list can be shown.");
            LinksLogOnly = Config.Bind("Client", "LinksLogOnly", false,
                "Test setting: the refusal screen's links are only written to the log, not opened.");

            // One save for all the binds above, then the read-me header.
            Config.Save();
            // Switched back on so later runtime changes to any entry are written to the file
            // again.
            Config.SaveOnConfigSet = true;
            // Must follow Save: WriteReadMe only edits a file that already exists, and it keeps
            // everything from the generator's first line down.
            WriteReadMe();

            // Applies every [HarmonyPatch] class in this assembly, including GateUi's
            // connect-error postfix.
            new Harmony(Guid).PatchAll(typeof(GatePlugin).Assembly);
            // A separate Harmony id for the optional Jotunn hook, which does nothing when Jotunn's
            // method isn't found.
            GateUi.PatchJotunn(new Harmony(Guid + ".jotunn"));
            // IsDedicated only changes the wording of this log line here.
            Log.LogInfo(ModName + " " + Version + " loaded (" + (IsDedicated() ? "dedicated server" : "game") + ").");
        }

        /// <summary>
        /// Puts the read-me (what each cfg entry means, filled with the current lists) at the top of
        /// the file.
        /// </summary>
        private void WriteReadMe()
        {
            // All file work sits in one try; any IO error is logged as a warning and the file
            // stays as the save left it.
            try
            {
                string path = Config.ConfigFilePath;
                // Nothing to put a header on if the save produced no file.
                if (!File.Exists(path)) return;
                var rest = File.ReadAllLines(path).ToList();
                // drop an old read-me above the generator's first line
                int start = rest.FindIndex(l => l.StartsWith("## Settings file was created by plugin"));
                // Only an index above 0 means old header lines sit above the marker. At 0 nothing
                // is there, and at -1 (no marker) the whole file is kept, so an older header would
                // stay below the new one.
                if (start > 0) rest = rest.Skip(start).ToList();

                // Every line starts with "##" so the config parser reads the header as comments.
                var head = new List<string>
                {
                    "## ======================= LORROLIN: READ ME =======================",
                    "## Who may join: every client must run the server's Renvitro mods (com.gatedev.*) and the AlsoCheck mods at the",
                    "## SAME version. With OnlyAllowedMods = true any other client mod is refused unless the server runs it too or it",
                    "## is in AllowedClientMods. BlockedClientMods are always refused (reason shown to the player).",
                    "## Admins (adminlist.txt or BypassIds) skip the mod-list part, never the version check.",
                    "## The refusal screen gets its links and the pack version from [Pack] and [Links] here: after a pack update",
                    "## change PackVersion (the Gale/r2modman install links use it). Edit, save, restart the server.",
                    "##",
                    "## AllowedClientMods (client-side extras players may add):",
                };
                // Uses Split, so commas, semicolons and newlines all separate entries, as they do
                // for the checks.
                foreach (string g in Split(AllowedClient.Value))
                    head.Add("##   " + Describe(g));
                head.Add("## BlockedClientMods (always refused):");
                // Keys with their player-facing reasons, as BlockedList parses them; the default
                // reason shows for entries without one.
                foreach (var kv in BlockedList())
                    head.Add("##   " + Describe(kv.Key) + "  -> " + kv.Value);
                head.Add("## AlsoCheck (partner mods, exact version):");
                foreach (string g in Split(AlsoCheck.Value))
                    head.Add("##   " + Describe(g));
                head.Add("## ==========================================================================");
                head.Add("");

                // Rewrites the whole file with the header first and the generated settings below.
                File.WriteAllLines(path, head.Concat(rest).ToArray());
            }
            catch (Exception e) { Log.LogWarning("cfg read-me: " + e.Message); }
        }

        /// <summary>
        /// Unknown GUIDs come back unchanged. For a GateLinks entry the result is "guid = Display
        /// (Owner-Name): What": the Thunderstore path's slash is turned into a dash, and the
        /// parenthesis or the ": What" part is left out when that field is empty.
        /// </summary>
        private static string Describe(string guid)
        {
            var p = GateLinks.Find(guid);
            if (p == null) return guid;
            string t = string.IsNullOrEmpty(p.Thunderstore) ? "" : " (" + p.Thunderstore.Replace('/', '-') + ")";
            return guid + " = " + p.Display + t + (string.IsNullOrEmpty(p.What) ? "" : ": " + p.What);
        }

        /// <summary>Parses the [Blocked] string: "GUID or name: reason; GUID or name: reason".</summary>
        internal static Dictionary<string, string> BlockedList()
        {
            // Keys compare without case; a repeated key keeps the last reason.
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null or unbound Blocked yields an empty dictionary; commas are not separators here.
            foreach (string entry in (Blocked?.Value ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string line = entry.Trim();
                if (line.Length == 0) continue;
                // For patcher entries the search starts past "patcher:" so its own colon is not
                // taken as the separator: "patcher:Foo.dll: loads cheats" gives key
                // "patcher:Foo.dll" and reason "loads cheats".
                int c = line.IndexOf(':', line.StartsWith("patcher:", StringComparison.OrdinalIgnoreCase) ? 8 : 0);
                // No colon, or a colon at index 0 (": x"), makes the whole line the key with the
                // default reason. For example "patcher:Foo.dll" on its own becomes a key with that
                // default reason.
                if (c <= 0) { d[line] = "not allowed on this server"; continue; }
                // Key and reason are trimmed, so "mod.guid :  reason" gives "mod.guid" → "reason".
                d[line.Substring(0, c).Trim()] = line.Substring(c + 1).Trim();
            }
            return d;
        }

        internal static bool IsDedicated()
        {
            // A dedicated server is recognised only by "server" in the process name, ignoring
            // case; any exception counts as the game client.
            try { return Paths.ProcessName.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0; }
            catch { return false; }
        }

        internal static string[] Split(string s)
        {
            // Null becomes empty; splits on comma, semicolon and newline, trims, and drops blanks:
            // " a, ;b\n" gives ["a","b"].
            return (s ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
        }
    }

    // --------------------------------------------------------------- local mod list

    internal sealed class ModEntry
    {
        public string Guid;
        public string Name;
        public string Version;
        public bool Loaded; // loaded by BepInEx (vs only present as a DLL on disk)

        public ModEntry(string guid, string name, string version, bool loaded)
        {
            Guid = guid;
            // Falls back to the GUID so display text never shows an empty name.
            Name = string.IsNullOrEmpty(name) ? guid : name;
            // "?" marks an unknown version; patcher entries pass "-" instead.
            Version = version ?? "?";
            Loaded = loaded;
        }
    }

    /// <summary>
    /// Builds and caches the local mod inventory and answers which GUIDs the version check covers.
    /// </summary>
    internal static class ModList
    {
        /// <summary>
        /// Both caches are filled lazily on first use, and nothing in ModList clears them, so
        /// settings changed later don't alter what Local() or All() return.
        /// </summary>
        private static Dictionary<string, ModEntry> _all;   // every mod (loaded + on disk)
        private static Dictionary<string, ModEntry> _local; // the subset Gate looks at

        /// <summary>Renvitro mod (com.gatedev.* by default).</summary>
        internal static bool IsRenvitro(string guid)
        {
            // Ignore wins over the prefix list; null or empty GUIDs are never counted.
            if (string.IsNullOrEmpty(guid) || IsIgnored(guid)) return false;
            // The ?? fallback only covers an unbound or null setting; an empty value gives no
            // prefixes, so this returns false.
            foreach (string p in GatePlugin.Split(GatePlugin.Prefixes?.Value ?? "com.gatedev."))
                if (guid.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Partner mod whose exact version the pack pins (Jotunn, Epic Loot, Star Level).</summary>
        internal static bool IsAlsoChecked(string guid)
        {
            // Exact GUID match, ignoring case; an unbound AlsoCheck splits to nothing and gives
            // false.
            if (string.IsNullOrEmpty(guid) || IsIgnored(guid)) return false;
            return GatePlugin.Split(GatePlugin.AlsoCheck?.Value)
                .Any(a => a.Equals(guid, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool IsIgnored(string guid)
        {
            // Prefix match, so "com.x" also ignores "com.xyz"; callers check the GUID for null or
            // empty before calling.
            return GatePlugin.Split(GatePlugin.Ignore?.Value)
                .Any(p => guid.StartsWith(p, StringComparison.OrdinalIgnoreCase));
        }

        internal static bool Wanted(string guid)
        {
            // Union of the two version-checked groups; Local() keeps only GUIDs for which this is
            // true.
            return IsRenvitro(guid) || IsAlsoChecked(guid);
        }

        /// <summary>"3.3.0" and "003.003.000" are the same version to Gate.</summary>
        internal static string Norm(string v)
        {
            // System.Version needs two to four numeric parts, so "003.003.000" gives "3.3.0".
            // Strings it can't parse, such as "3" or "1.0-beta", come back unchanged and are
            // compared as they are.
            try { return new Version(v).ToString(); } catch { return v; }
        }

        /// <summary>Gate mods and their versions. Everything the pack cares about: loaded or on disk.</summary>
        internal static Dictionary<string, ModEntry> Local()
        {
            // Returns the same dictionary on every call after the first.
            if (_local != null) return _local;
            var d = new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
            // Filters the full inventory, so DLLs on disk that were not loaded are included too.
            foreach (var m in All().Values)
            {
                if (!Wanted(m.Guid)) continue;
                d[m.Guid] = m;
            }
            _local = d;
            return d;
        }

        /// <summary>All mods the client could run: loaded (runtime name/version) plus DLL files on disk.</summary>
        internal static Dictionary<string, ModEntry> All()
        {
            // Cached like Local(); the first call does the disk scan.
            if (_all != null) return _all;
            var d = new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
            // Loaded plugins first; their runtime metadata sets name and version, and Loaded is
            // true.
            foreach (var kv in Chainloader.PluginInfos)
            {
                var md = kv.Value?.Metadata;
                // Entries without metadata or GUID can't be keyed and are skipped.
                if (md == null || string.IsNullOrEmpty(md.GUID)) continue;
                d[md.GUID] = new ModEntry(md.GUID, md.Name, md.Version.ToString(), true);
            }
            // The scanned entries have Loaded false and cover plugins present on disk that BepInEx
            // did not load.
            foreach (var m in ScanDlls())
                if (!d.ContainsKey(m.Guid)) d[m.Guid] = m; // anything actually loaded wins
            // A failing patcher scan is swallowed, leaving the plugin entries in place.
            try
            {
                if (Directory.Exists(Paths.PatcherPluginPath))
                    foreach (string f in Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories))
                    {
                        // Same "patcher:<File.dll>" form that AllowedClientMods and
                        // BlockedClientMods use. Only the file name counts, so equal names in
                        // different subfolders become one entry.
                        string key = "patcher:" + Path.GetFileName(f);
                        d[key] = new ModEntry(key, Path.GetFileName(f), "-", true);
                    }
            }
            catch { }
            // Patcher entries are in _all but never pass Wanted unless a prefix or partner entry
            // matches their key.
            _all = d;
            return d;
        }

        /// <summary>
        /// Reads plugin metadata from DLL headers with cecil instead of Assembly.Load.
        /// </summary>
        private static List<ModEntry> ScanDlls()
        {
            // One entry per GUID across all DLLs under the plugin folder.
            var found = new List<ModEntry>();
            try
            {
                // Recursive, so plugins in per-mod subfolders are found.
                foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Cecil reads the metadata without loading the assembly into the game; the
                        // using block closes the file after each DLL, and only top-level types are
                        // enumerated.
                        using (var asm = Mono.Cecil.AssemblyDefinition.ReadAssembly(dll))
                        foreach (var t in asm.MainModule.Types)
                        {
                            foreach (var a in t.CustomAttributes)
                            {
                                // Compared by full name, so no BepInEx type has to be resolved
                                // from the scanned DLL.
                                if (a.AttributeType.FullName != "BepInEx.BepInPlugin") continue;
                                // The GUID, name and version arguments are taken by position and
                                // need all three.
                                if (a.ConstructorArguments.Count < 3) continue;
                                string guid = a.ConstructorArguments[0].Value as string;
                                string name = a.ConstructorArguments[1].Value as string;
                                string ver = a.ConstructorArguments[2].Value as string;
                                // A missing GUID or a non-string version skips this attribute.
                                if (string.IsNullOrEmpty(guid) || ver == null) continue;
                                // A GUID found in several DLLs keeps the highest version: "1.10.0"
                                // beats "1.2.0" because Newer compares numerically.
                                var exist = found.FirstOrDefault(x => x.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase));
                                string v = Norm(ver);
                                if (exist == null) found.Add(new ModEntry(guid, name, v, false));
                                else if (Newer(v, exist.Version)) { exist.Version = v; exist.Name = name ?? exist.Name; }
                            }
                        }
                    }
                    catch { /* not a plugin, skip */ }
                }
            }
            catch (Exception e) { GatePlugin.Log?.LogWarning("plugin scan: " + e.Message); }
            // On a folder error the warning is logged and whatever was found so far is returned.
            return found;
        }

        private static bool Newer(string a, string b)
        {
            // If either side doesn't parse this gives false, so the entry found first stays.
            try { return new Version(a) > new Version(b); } catch { return false; }
        }
    }
}
