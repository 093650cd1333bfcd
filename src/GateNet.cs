/*
 * The join check. The client sends its mod list when its connection opens; the server checks
 * that list in front of Valheim's own PeerInfo step, answers every client with a Refusal (no rows
 * when it may join), and ends the connection of a refused client with the vanilla version error.
 * The client keeps a refusal in PendingText and PendingRefusal for GateUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using HarmonyLib;

namespace LorroLin
{
    [HarmonyPatch]
    internal static class GateNet
    {
        /// <summary>One problem: Kind is GateWindow's tag index (MISSING, UPDATE, REPLACE, REMOVE, NOT ALLOWED, FIX, ERROR).</summary>
        internal sealed class Row
        {
            public int Kind;
            public string Title = "", Detail = "", Label1 = "", Url1 = "", Label2 = "", Url2 = "";
        }

        internal sealed class Refusal
        {
            public List<Row> Rows = new List<Row>();
            public string PackName = "", PackVersion = "", Gale = "", TsPack = "", R2 = "", HexiumPack = "", Discord = "", Hint = "";
        }

        /// <summary>Client: the refusal for the connect-error panel, until GateUi shows it.</summary>
        internal static string PendingText;
        internal static Refusal PendingRefusal;

        const string ModsRpc = "LorroLin_Mods", AnswerRpc = "LorroLin_Answer";
        // server: each connection's list, from its LorroLin_Mods until its PeerInfo
        static readonly Dictionary<ZRpc, List<ModEntry>> Received = new Dictionary<ZRpc, List<ModEntry>>();
        // client: the list is sent and the server's answer is not here yet
        static volatile bool _waiting;

        [HarmonyPatch(typeof(ZNet), "OnNewConnection"), HarmonyPostfix]
        private static void OnNewConnection(ZNet __instance, ZNetPeer peer)
        {
            if (!GatePlugin.Enabled.Value) return;
            if (__instance.IsServer())
            {
                peer.m_rpc.Register<ZPackage>(ModsRpc, RPC_Mods);
                return;
            }
            peer.m_rpc.Register<ZPackage>(AnswerRpc, RPC_Answer);
            var pkg = new ZPackage();
            pkg.Write(GatePlugin.Version);
            var all = ModList.All().Values;
            pkg.Write(all.Count);
            foreach (ModEntry m in all) { pkg.Write(m.Guid); pkg.Write(m.Name); pkg.Write(m.Version); }
            _waiting = true;
            peer.m_rpc.Invoke(ModsRpc, pkg);
        }

        private static void RPC_Mods(ZRpc rpc, ZPackage pkg)
        {
            string version = pkg.ReadString();
            var mods = new List<ModEntry>();
            for (int n = pkg.ReadInt(); n > 0; n--)
                mods.Add(new ModEntry(pkg.ReadString(), pkg.ReadString(), pkg.ReadString(), true));
            GatePlugin.Log.LogInfo(string.Format("client {0} runs LorroLin {1} with {2} mods", rpc.GetSocket().GetHostName(), version, mods.Count));
            Received[rpc] = mods;
        }

        /// <summary>Server: runs before Valheim lets the peer in.</summary>
        [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPrefix]
        private static bool RPC_PeerInfo(ZNet __instance, ZRpc rpc)
        {
            if (!__instance.IsServer() || !GatePlugin.Enabled.Value) return true;
            ZNetPeer peer = __instance.GetPeer(rpc);
            string id = rpc.GetSocket().GetHostName();
            if (!Received.TryGetValue(rpc, out List<ModEntry> mods))
            {
                if (!GatePlugin.RequireGate.Value) return true;
                GatePlugin.Log.LogInfo("refused " + id + ": no LorroLin");
                End(__instance, peer);
                return false;
            }
            Received.Remove(rpc);
            Refusal r = Check(mods, id);
            var pkg = new ZPackage();
            Write(pkg, r);
            rpc.Invoke(AnswerRpc, pkg);
            if (r.Rows.Count == 0) return true;
            GatePlugin.Log.LogInfo("refused " + id + ": " + string.Join("; ", r.Rows.Select(x => x.Title + ": " + x.Detail)));
            End(__instance, peer);
            return false;
        }

        static void End(ZNet net, ZNetPeer peer)
        {
            peer.m_rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
            net.Disconnect(peer);
        }

        /// <summary>Client: if the connection ends before the answer, keep reading it for WaitForAnswerSeconds.</summary>
        [HarmonyPatch(typeof(ZNet), "Disconnect"), HarmonyPrefix]
        private static void Disconnect(ZNet __instance, ZNetPeer peer)
        {
            if (__instance.IsServer() || !_waiting || peer == null) return;
            GatePlugin.Log.LogInfo("connection ended before the Gate answer; waiting for it");
            DateTime until = DateTime.UtcNow.AddSeconds(GatePlugin.HoldSeconds.Value);
            while (_waiting && DateTime.UtcNow < until) { peer.m_rpc.Update(); Thread.Sleep(20); }
            _waiting = false;
        }

        private static void RPC_Answer(ZRpc rpc, ZPackage pkg)
        {
            _waiting = false;
            Refusal r = Read(pkg);
            if (r.Rows.Count == 0) return;
            PendingRefusal = r;
            PendingText = "<b><color=#f2d17f>LORROLIN</color></b>\n" + GateWindow.ListText(r, "") + r.Hint;
            GatePlugin.Log.LogInfo("the server refused this client: " + r.Rows.Count + " mod problems");
        }

        /// <summary>The joining client's mods against this server's: no rows means it may join.</summary>
        internal static Refusal Check(List<ModEntry> client, string id)
        {
            var have = new Dictionary<string, ModEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (ModEntry m in client) have[m.Guid] = m;
            var renamed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string[] kv in GatePlugin.Split(GatePlugin.Renamed.Value).Select(x => x.Split('=')).Where(x => x.Length == 2))
                renamed[kv[0].Trim()] = kv[1].Trim();
            Dictionary<string, ModEntry> local = ModList.Local(), all = ModList.All();
            var r = new Refusal();

            // version check: every Renvitro and AlsoCheck mod of the server, exact version
            foreach (ModEntry s in local.Values)
            {
                if (have.TryGetValue(s.Guid, out ModEntry c))
                {
                    if (ModList.Norm(c.Version) != ModList.Norm(s.Version))
                        r.Rows.Add(ModRow(1, s, "you have " + c.Version + ", the server runs " + s.Version));
                    continue;
                }
                string old = renamed.Where(kv => kv.Value.Equals(s.Guid, StringComparison.OrdinalIgnoreCase) && have.ContainsKey(kv.Key))
                    .Select(kv => kv.Key).FirstOrDefault();
                r.Rows.Add(old != null
                    ? ModRow(2, s, "replace " + have[old].Name + " [" + old + "] with this mod, version " + s.Version)
                    : ModRow(0, s, "install version " + s.Version));
            }

            bool bypass = GatePlugin.AdminsBypass.Value &&
                (ZNet.instance.m_adminList.Contains(id) || GatePlugin.Split(GatePlugin.BypassIds.Value).Contains(id));
            var blocked = GatePlugin.BlockedList();
            string[] allowed = GatePlugin.Split(GatePlugin.AllowedClient.Value), forbidden = GatePlugin.Split(GatePlugin.ClientForbidden.Value);
            foreach (ModEntry c in client)
            {
                bool onServer = all.ContainsKey(c.Guid);
                if (renamed.TryGetValue(c.Guid, out string now) && local.ContainsKey(now) && !onServer) continue;
                if (ModList.IsRenvitro(c.Guid) && !onServer)
                {
                    if (GatePlugin.RefuseExtra.Value) r.Rows.Add(ModRow(3, c, "this server does not run it"));
                    continue;
                }
                // the mod-list part, which admins skip
                if (bypass) continue;
                if (blocked.TryGetValue(c.Guid, out string reason) || blocked.TryGetValue(c.Name, out reason))
                    r.Rows.Add(ModRow(4, c, reason));
                else if (onServer && forbidden.Contains(c.Guid, StringComparer.OrdinalIgnoreCase))
                    r.Rows.Add(ModRow(3, c, "clients may not run it on this server"));
                else if (!onServer && GatePlugin.StrictList.Value && !allowed.Any(a =>
                    a.Equals(c.Guid, StringComparison.OrdinalIgnoreCase) || a.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                    r.Rows.Add(ModRow(4, c, "not on this server and not in AllowedClientMods"));
            }
            if (r.Rows.Count == 0) return r;

            r.PackName = GatePlugin.PackName.Value;
            r.PackVersion = GatePlugin.PackVersion.Value;
            r.Gale = GateLinks.Pack(GatePlugin.GaleUrl.Value);
            r.TsPack = GateLinks.Pack(GatePlugin.TsPackUrl.Value);
            r.R2 = GateLinks.Pack(GatePlugin.R2Url.Value);
            r.HexiumPack = GateLinks.Pack(GatePlugin.HexiumPackUrl.Value);
            r.Discord = GateLinks.Pack(GatePlugin.DiscordUrl.Value);
            r.Hint = GatePlugin.Hint.Value;
            return r;
        }

        /// <summary>A row for one mod; MISSING, UPDATE and REPLACE rows link its Thunderstore and Hexium pages.</summary>
        static Row ModRow(int kind, ModEntry m, string detail)
        {
            ModPage p = GateLinks.Find(m.Guid);
            var row = new Row { Kind = kind, Title = p?.Display ?? m.Name, Detail = detail + " [" + m.Guid + "]" };
            if (kind > 2) return row;
            if (!string.IsNullOrEmpty(p?.PackageVersion)) row.Detail += " (package " + p.PackageVersion + ")";
            row.Label1 = "Thunderstore";
            row.Url1 = GateLinks.ThunderstoreUrl(p);
            row.Label2 = "Hexium";
            row.Url2 = GateLinks.HexiumUrl(p);
            return row;
        }

        static void Write(ZPackage pkg, Refusal r)
        {
            foreach (string s in new[] { r.PackName, r.PackVersion, r.Gale, r.TsPack, r.R2, r.HexiumPack, r.Discord, r.Hint }) pkg.Write(s);
            pkg.Write(r.Rows.Count);
            foreach (Row x in r.Rows)
            {
                pkg.Write(x.Kind);
                foreach (string s in new[] { x.Title, x.Detail, x.Label1, x.Url1, x.Label2, x.Url2 }) pkg.Write(s);
            }
        }

        static Refusal Read(ZPackage pkg)
        {
            var r = new Refusal
            {
                PackName = pkg.ReadString(), PackVersion = pkg.ReadString(), Gale = pkg.ReadString(), TsPack = pkg.ReadString(),
                R2 = pkg.ReadString(), HexiumPack = pkg.ReadString(), Discord = pkg.ReadString(), Hint = pkg.ReadString(),
            };
            for (int n = pkg.ReadInt(); n > 0; n--)
                r.Rows.Add(new Row
                {
                    Kind = pkg.ReadInt(), Title = pkg.ReadString(), Detail = pkg.ReadString(),
                    Label1 = pkg.ReadString(), Url1 = pkg.ReadString(), Label2 = pkg.ReadString(), Url2 = pkg.ReadString(),
                });
            return r;
        }

        /// <summary>The text without its rich-text tags.</summary>
        internal static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]*>", "");
    }
}
