/*
 * Puts a pending refusal from GateNet on Valheim's connect-error panel. A Harmony postfix replaces
 * the panel text with GateNet.PendingText, keeps any other reported text below it in a muted
 * style, enlarges the text box and its dialog, and hands the refusal to GateWindow. The pending
 * values are cleared after every attempt, and a flag set at the same time makes the optional
 * prefix on Jotunn's connect-error handler skip that handler once.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorroLin
{
    /// <summary>
    /// Shows the refusal inside things Valheim already has: the connect error panel and
    /// its ok button.
    /// </summary>
    [HarmonyPatch]
    internal static class GateUi
    {
        /// <summary>Last refusal shown, or null.</summary>
        internal static GateNet.Refusal LastRefusal;

        /// <summary>
        /// Priority.Last puts it after other postfixes, so their text is kept as "Also reported".
        /// HarmonyBefore places it ahead of Jotunn's patch, so the suppress flag is set before
        /// Jotunn runs.
        /// </summary>
        [HarmonyPatch(typeof(FejdStartup), "ShowConnectError")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyBefore("com.jotunn.jotunn")]
        private static void ShowConnectError(FejdStartup __instance)
        {
            string text = GateNet.PendingText;
            // Returns before the try, so the finally doesn't run and Jotunn is not suppressed for
            // errors Gate didn't produce.
            if (string.IsNullOrEmpty(text) || __instance == null || __instance.m_connectionFailedError == null) return;
            try
            {
                TMP_Text tmp = __instance.m_connectionFailedError;
                string original = (tmp.text ?? "").Trim();
                string vanilla = "";
                // If localising fails, vanilla stays empty and any non-empty existing text counts
                // as extra.
                try { vanilla = Localization.instance.Localize("$error_incompatibleversion").Trim(); }
                catch { }

                // Gate's list comes first; any other reported text goes at the bottom, smaller
                // and in a softer colour.
                string combined = text;
                // The vanilla incompatible-version text is dropped because Gate's list replaces
                // it; text that already contains "LORROLIN" is Gate's own and is not added twice.
                if (original.Length > 0 && original != vanilla && !original.Contains("LORROLIN"))
                    combined += "\n\n<size=80%><color=#b89452>Also reported:</color>\n<color=#a89c84>" + original + "</color></size>";

                __instance.m_connectionFailedPanel.SetActive(true);
                // Needed for the size and color tags in the combined text.
                tmp.richText = true;
                tmp.text = combined;
                Fit(tmp);
                LastShown = GateNet.Plain(combined);
                GatePlugin.Log.LogInfo("connect error panel shows the Gate list");

                // Gate's own window gets the refusal too.
                var info = GateNet.PendingRefusal;
                if (info != null)
                {
                    LastRefusal = info;
                    GateWindow.Show(info, combined);
                }
            }
            catch (Exception e) { GatePlugin.Log.LogWarning("panel: " + e.Message); }
            finally
            {
                // Cleared even after an exception, so a later unrelated error doesn't show a stale
                // list.
                GateNet.PendingText = null;
                GateNet.PendingRefusal = null;
                _suppressJotunn = true; // this connection is handled by Gate; Jotunn's window stays away
            }
        }

        /// <summary>
        /// Auto-sizes the text between 10 and max(current size, 18), then grows the box in height
        /// by up to 640.
        /// </summary>
        private static void Fit(TMP_Text tmp)
        {
            // The panel is made for one line; give the box room for the list.
            try
            {
                tmp.enableAutoSizing = true;
                tmp.fontSizeMax = Mathf.Max(tmp.fontSize, 18f);
                tmp.fontSizeMin = 10f;
                tmp.alignment = TextAlignmentOptions.Center;

                RectTransform rt = tmp.rectTransform;
                // Height the text needs at a width of at least 600, plus 30 for padding.
                float need = tmp.GetPreferredValues(tmp.text, Mathf.Max(rt.rect.width, 600f), 0f).y + 30f;
                // Never shrinks the box. With a height of 100: need 400 gives 400 (grow 300), and
                // need 900 gives 640 (grow 540).
                float h = Mathf.Clamp(need, rt.rect.height, 640f);
                float grow = h - rt.rect.height;
                if (grow <= 1f) return;
                // Makes the rect at least 600 wide, whatever the anchor-driven part of its width
                // is, and adds the extra height.
                rt.sizeDelta = new Vector2(Mathf.Max(rt.sizeDelta.x, 600f - (rt.rect.width - rt.sizeDelta.x)), rt.sizeDelta.y + grow);

                // Grow the dialog box behind it: the nearest parent with an image, up to the error panel.
                for (Transform p = rt.parent; p != null; p = p.parent)
                {
                    RectTransform panel = p as RectTransform;
                    if (panel != null && panel.GetComponent<Image>() != null)
                    {
                        // The first parent with an Image gets the same extra height and 100 more
                        // width.
                        panel.sizeDelta = new Vector2(Mathf.Max(panel.sizeDelta.x, panel.sizeDelta.x + 100f), panel.sizeDelta.y + grow);
                        break;
                    }
                    if (p.gameObject == FejdStartup.instance?.m_connectionFailedPanel) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Looks Jotunn up by type name; if the type or method is absent, nothing is patched.
        /// </summary>
        internal static void PatchJotunn(Harmony h)
        {
            // Optional soft hook; no Jotunn reference needed.
            try
            {
                var t = AccessTools.TypeByName("Jotunn.Utils.ModCompatibility");
                MethodInfo orig = t == null ? null
                    : AccessTools.Method(t, "FejdStartup_ShowConnectError");
                if (orig == null) return;
                // A prefix that returns false skips Jotunn's method.
                h.Patch(orig, prefix: new HarmonyMethod(typeof(GateUi).GetMethod(
                    "JotunnPrefix", BindingFlags.Static | BindingFlags.NonPublic)));
                GatePlugin.Log.LogInfo("Jotunn compatibility window: skipped when Gate refused the connection");
            }
            catch (Exception e) { GatePlugin.Log.LogWarning("Jotunn hook: " + e.Message); }
        }

        /// <summary>Skips Jotunn's connect-error handler for this one error.</summary>
        private static bool JotunnPrefix()
        {
            // One-shot: clears the flag, so the next connect error runs Jotunn's handler normally.
            if (!_suppressJotunn) return true;
            _suppressJotunn = false;
            return false;
        }

        /// <summary>
        /// Set in ShowConnectError's finally and consumed by JotunnPrefix.
        /// </summary>
        internal static bool _suppressJotunn;

        /// <summary>
        /// Empty until a refusal has been shown.
        /// </summary>
        internal static string LastShown = "";
    }
}
