/*
 * Keeps a table of mod pages keyed by mod GUID and turns its entries into page addresses and pack
 * text. Pages merges the built-in array with entries parsed from the ExtraPages config string,
 * then caches the result until Reset clears it. Find looks entries up in that cached table.
 * ThunderstoreUrl and HexiumUrl split an entry's "owner/package" value and place the parts into
 * the configured URL templates. Pack fills the configured pack name and version into any template.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LorroLin
{
    /// Links to a mod's Thunderstore and Hexium pages.
    internal sealed class ModPage
    {
        public string Guid, Display, Thunderstore, Hexium, PackageVersion, What;   // package version "" = no pin
        public ModPage(string guid, string display, string ts, string hexium, string pkgVer, string what)
        { Guid = guid; Display = display; Thunderstore = ts; Hexium = hexium; PackageVersion = pkgVer; What = what; }
    }

    /// <summary>Maps a mod's GUID to its Thunderstore + Hexium page (each "owner/package") and what it does.
    /// Built-in table below; users add/override entries in the config (ExtraPages), e.g.
    /// "com.acme.cool=acmemods/CoolMod|Acme/CoolMod|1.0.2". Also backs the pack-link buttons.</summary>
    internal static class GateLinks
    {
        /// <summary>
        /// Owner names used by Ours on the two sites; the pack's own mods are assumed to share one
        /// package name across both.
        /// </summary>
        const string TsTeam = "TeamDrabelia", HxTeam = "Drabelia";
        /// <summary>
        /// Builds both site paths from one package name, e.g. "RenvitroCore" gives
        /// "TeamDrabelia/RenvitroCore" and "Drabelia/RenvitroCore"; What is left empty.
        /// </summary>
        static ModPage Ours(string guid, string display, string pkg, string pkgVer = "")
            => new ModPage(guid, display, TsTeam + "/" + pkg, HxTeam + "/" + pkg, pkgVer, "");

        /// <summary>
        /// Entries with an empty Thunderstore or Hexium value produce "" from the matching URL
        /// method. Pages assigns by key, so a later entry with the same GUID would replace an
        /// earlier one.
        /// </summary>
        internal static readonly ModPage[] BuiltIn = new ModPage[]
        {
            // ---- the Renvitro pack ----
            Ours("com.melsatix.renvitrocore", "Renvitro Core", "RenvitroCore"),
            Ours("com.melsatix.renvitroworldgen", "Renvitro Worldgen", "RenvitroWorldgen"),
            Ours("com.melsatix.renvitrorealms", "Renvitro Realms", "RenvitroRealms"),
            Ours("com.melsatix.renvitroworld", "Renvitro World", "RenvitroWorld"),
            Ours("com.melsatix.renvitrominions", "Renvitro Minions", "RenvitroMinions"),
            Ours("com.melsatix.renvitrosaga", "Renvitro Saga", "RenvitroSaga"),
            Ours("com.melsatix.renvitrobutcher", "Renvitro Butcher", "RenvitroButcher"),
            Ours("com.melsatix.renvitromenu", "Renvitro Menu", "RenvitroMenu"),
            Ours("com.melsatix.renvitrohallcraft", "Renvitro Hallcraft", "RenvitroHallcraft"),
            Ours("com.melsatix.renvitroarmory.assets", "Renvitro Armory Assets", "RenvitroArmoryAssets", "1.0.0"),
            Ours("com.melsatix.valheimarmory", "Renvitro Armory", "RenvitroArmory"),
            Ours("com.melsatix.renvitroarmory.tribal", "Renvitro Armory: Tribal", "RenvitroArmoryTribal"),
            Ours("com.melsatix.renvitroarmory.community1", "Renvitro Armory: Community Volume 1", "RenvitroArmoryCommunityVol1"),
            Ours("com.melsatix.renvitrocombat", "Renvitro Combat", "RenvitroCombat"),
            Ours("com.melsatix.renvitrocustomiser", "Renvitro Customiser", "RenvitroCustomiser"),
            Ours("com.melsatix.lorrolin", "LorroLin", "LorroLin"),

            // ---- mods the pack expects ----
            new ModPage("com.jotunn.jotunn", "Jotunn", "ValheimModding/Jotunn", "", "", "mod library"),
            new ModPage("randyknapp.mods.epicloot", "Epic Loot", "RandyKnapp/EpicLoot", "", "", ""),
            new ModPage("MidnightsFX.StarLevelSystem", "Star Level System", "MidnightMods/StarLevelSystem", "", "", ""),
            new ModPage("com.Skarif.shipbuildmod", "Build On Ship", "Skarif/BuildOnShip", "", "4.0.20", ""),
            new ModPage("blacks7ar.RenegadeVikings", "Renegade Vikings", "blacks7ar/RenegadeVikings", "", "", ""),
            new ModPage("blacks7ar.VikingsDoSwim", "Vikings Do Swim", "blacks7ar/VikingsDoSwim", "", "", ""),
            new ModPage("blacks7ar.WieldEquipmentWhileSwimming", "Wield Equipment While Swimming", "blacks7ar/WieldEquipmentWhileSwimming", "", "", ""),
            new ModPage("com.ValheimModding.NewtonsoftJsonDetector", "Newtonsoft.Json (JsonDotNET)", "ValheimModding/JsonDotNET", "", "13.0.4", "library for Epic Loot"),
            new ModPage("com.ValheimModding.YamlDotNetDetector", "YamlDotNet", "ValheimModding/YamlDotNet", "", "16.3.1", "library for Star Level System and VNEI"),
            new ModPage("com.maxsch.valheim.vnei", "VNEI", "MSchmoecker/VNEI", "", "", "item and recipe browser"),
            new ModPage("_shudnal.ConfigurationManager", "Valheim Configuration Manager", "shudnal/ConfigurationManager", "", "", "edit mod settings in game (F1)"),
            new ModPage("_shudnal.ConditionalConfigSync", "Conditional Config Sync", "shudnal/ConditionalConfigSync", "", "", "library for shudnal's mods"),
            new ModPage("captain.CaptainAudio", "Captain Audio", "korCaptain/CaptainAudio", "", "", "replaces music and sounds"),

            // ---- common extras ----
            new ModPage("LynxModFixes", "LynxModFixes", "", "", "", "small fixes (not on Thunderstore)"),
            new ModPage("server_devcommands", "Server Devcommands", "JereKuusela/Server_devcommands", "", "", "admin tool; commands only work for server admins"),
            new ModPage("world_edit_commands", "World Edit Commands", "JereKuusela/World_Edit_Commands", "", "", "admin tool; works with Server Devcommands"),
            new ModPage("infinity_hammer", "Infinity Hammer", "JereKuusela/Infinity_Hammer", "", "", "admin build tool"),
            new ModPage("evu.evuminimap", "EvuMinimap", "EvuMods/EvuMinimap", "", "", "resize and move the minimap"),
            new ModPage("j1ga.hudlayout", "HudLayout", "j1gA/HudLayout", "", "", "move and resize HUD elements"),
            new ModPage("aedenthorn.CustomGraphicsSettings", "Custom Graphics Settings", "barrett_50_cal/CustomGraphicsSettings", "", "", "extra Unity graphics/quality settings"),
            new ModPage("Azumatt.AzuExtendedPlayerInventory", "AzuExtendedPlayerInventory", "Azumatt/AzuExtendedPlayerInventory", "", "", ""),
            new ModPage("blacks7ar.WeaponHolsterOverhaul", "WeaponHolsterOverhaul", "blacks7ar/WeaponHolsterOverhaul", "", "", ""),
            new ModPage("Azumatt.AzuAutoStore", "AzuAutoStore", "Azumatt/AzuAutoStore", "", "", ""),
            new ModPage("Azumatt.AzuCraftyBoxes", "AzuCraftyBoxes", "Azumatt/AzuCraftyBoxes", "", "", ""),
            new ModPage("Azumatt.AzuAntiArthriticCrafting", "AzuAntiArthriticCrafting", "", "", "", ""),
            new ModPage("Azumatt.HearthBelow", "HearthBelow", "Azumatt/HearthBelow", "", "", ""),
        };

        /// <summary>
        /// Cached merge of BuiltIn and config entries; null means it is not built yet.
        /// </summary>
        static Dictionary<string, ModPage> _pages;
        /// <summary>
        /// Drops the cache so the next Pages call re-reads ExtraPages, which matters after the
        /// config value changes.
        /// </summary>
        internal static void Reset() => _pages = null;

        internal static Dictionary<string, ModPage> Pages()
        {
            if (_pages != null) return _pages;
            // GUID lookups ignore case, so config keys and Find arguments match regardless of
            // casing.
            var d = new Dictionary<string, ModPage>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in BuiltIn) d[p.Guid] = p;
            // Entries may be separated by ';' or newlines, and empty pieces are dropped; a missing
            // config entry or value parses as no entries.
            foreach (var line in (GatePlugin.ExtraPages?.Value ?? "").Split(new[] { ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = line.IndexOf('=');
                // Skips pieces with no '=' and pieces starting with '=', since both lack a GUID.
                if (eq <= 0) continue;
                var guid = line.Substring(0, eq).Trim();
                // Split always yields at least one element, so the Thunderstore part is always
                // taken from the config, even when it is empty. For example,
                // "com.jotunn.jotunn=|Owner/Jotunn" sets Thunderstore to "" and Hexium to
                // "Owner/Jotunn".
                var parts = line.Substring(eq + 1).Split('|').Select(x => x.Trim()).ToArray();
                // Looks for a built-in or earlier config entry to inherit the fields that the line
                // leaves out.
                d.TryGetValue(guid, out ModPage built);
                // Display and What cannot be set from config: they come from the existing entry,
                // or fall back to the GUID and "". Hexium and the version keep their old values
                // only when the line has too few '|' parts, e.g. "com.acme.cool=acmemods/CoolMod"
                // gives Hexium "" for a new GUID.
                d[guid] = new ModPage(guid, built?.Display ?? guid,
                    parts.Length > 0 ? parts[0] : (built?.Thunderstore ?? ""),
                    parts.Length > 1 ? parts[1] : (built?.Hexium ?? ""),
                    parts.Length > 2 ? parts[2] : (built?.PackageVersion ?? ""),
                    built?.What ?? "");
            }
            // The cache is stored only after every line is merged, so a partly built table is
            // never returned.
            return _pages = d;
        }

        /// <summary>
        /// Matches only dictionary keys, which are GUIDs compared without case; null or empty input
        /// returns null without building the table.
        /// </summary>
        internal static ModPage Find(string guidOrName)
            => string.IsNullOrEmpty(guidOrName) ? null : (Pages().TryGetValue(guidOrName, out var m) ? m : null);

        /// <summary>
        /// Splits at the first '/': "RandyKnapp/EpicLoot" fills {owner} with "RandyKnapp" and
        /// {name} with "EpicLoot". Anything after that, including further slashes, goes into
        /// {name}.
        /// </summary>
        static string Fill(string template, string ownerName)
        {
            if (string.IsNullOrEmpty(ownerName) || string.IsNullOrEmpty(template)) return "";
            int slash = ownerName.IndexOf('/');
            // A value with no '/' or a leading '/' has no owner, so no address is built.
            if (slash <= 0) return "";
            return template.Replace("{owner}", ownerName.Substring(0, slash)).Replace("{name}", ownerName.Substring(slash + 1));
        }

        /// <summary>
        /// A null page, or a page whose site path is empty or lacks an owner, gives "" instead of
        /// an address.
        /// </summary>
        internal static string ThunderstoreUrl(ModPage p) => p == null ? "" : Fill(GatePlugin.TsModUrl.Value, p.Thunderstore);
        internal static string HexiumUrl(ModPage p) => p == null ? "" : Fill(GatePlugin.HxModUrl.Value, p.Hexium);

        /// <summary>
        /// Replaces {version} first, then {name}, and trims the result, e.g. "{name} {version}"
        /// with name "X" and version "1.2" gives "X 1.2". A null template or null config values
        /// count as "".
        /// </summary>
        internal static string Pack(string template)
            => (template ?? "").Replace("{version}", GatePlugin.PackVersion.Value ?? "").Replace("{name}", GatePlugin.PackName.Value ?? "").Trim();
    }
}
