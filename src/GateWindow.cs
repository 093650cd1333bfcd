/*
 * Builds and runs a full-screen refusal window from a GateNet.Refusal, replacing the game's
 * connection-failed popup while the window is up. Show clears any earlier window and hides that
 * popup, then Build lays out the canvas, the header buttons, a scrolling list of rows made by
 * AddRow, and the footer. Every widget comes from the Img, Txt and Btn helpers, which use a font
 * found in the loaded game and PNG sprites embedded in the assembly, and fall back to flat colors
 * when these are missing. The static Root, the sprite and font caches and the Opened list are
 * shared by all calls. A failed build destroys the partial window and brings the vanilla popup
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorroLin
{
    // The in-game refusal screen, shown in place of the bare vanilla
    // connection-failed popup: a plaque title, one category tag and the
    // detail per row, header actions for the pack links the refusal
    // carries, link buttons per row and a copy button. Links open in the
    // platform browser, with LinksLogOnly as the kill switch. The vanilla
    // popup is hidden underneath and comes back when the window fails.
    // UI fonts are taken from the live game (the TMP asset preferring the
    // Norse/Averia faces); the bundled sprites are loaded through a
    // dynamically resolved ImageConversionModule. Everything that can fail
    // has a plainer fallback (flat colors, any font).
    internal static class GateWindow
    {
        /// <summary>
        /// Name of the root GameObject; Root holds the one open window, so a new Show always
        /// replaces the earlier one.
        /// </summary>
        internal const string RootName = "LorroLinWindow";
        internal static GameObject Root;
        static readonly Color Gold = new Color(0.95f, 0.82f, 0.5f);
        static readonly Color Light = new Color(0.91f, 0.86f, 0.75f);
        /// <summary>
        /// Muted gold used for the help line and the footer hint.
        /// </summary>
        static readonly Color DimC = new Color(0.72f, 0.58f, 0.32f);
        // one color per row kind: missing (green), update/replace (gold),
        // remove/not-allowed (red), fix (amber), error (red)
        static readonly Color[] KindColor =
        {
            new Color(0.55f, 0.80f, 0.45f), new Color(0.95f, 0.75f, 0.30f),
            new Color(0.95f, 0.75f, 0.30f), new Color(0.9f, 0.45f, 0.35f),
            new Color(0.9f, 0.40f, 0.32f), new Color(0.9f, 0.75f, 0.40f),
            new Color(0.9f, 0.40f, 0.32f),
        };
        /// <summary>
        /// Indexed by Row.Kind, in step with KindColor; both hold seven entries, and every lookup
        /// clamps the kind to 0..6 first.
        /// </summary>
        static readonly string[] KindTag =
            { "MISSING", "UPDATE", "REPLACE", "REMOVE", "NOT ALLOWED", "FIX", "ERROR" };

        /// <summary>
        /// Text placed on the clipboard by the last Copy click; stays empty until Copy runs.
        /// </summary>
        internal static string LastCopy = "";
        // urls the window opened (or logged) this session
        internal static readonly List<string> Opened = new List<string>();
        /// <summary>
        /// Sprite cache keyed "name|border", so one PNG loaded with two borders gives two separate
        /// sprites.
        /// </summary>
        static readonly Dictionary<string, Sprite> Sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// Font found by Font(); reflection lookup of LoadImage done once, with _resolved marking
        /// that it has been tried.
        /// </summary>
        static TMP_FontAsset _font;
        static MethodInfo _loadImage;
        static bool _resolved;

        /// <summary>
        /// Close(false) runs first, so any earlier window is destroyed and the vanilla popup is
        /// hidden before the new build starts.
        /// </summary>
        internal static void Show(GateNet.Refusal r, string plainFallback)
        {
            Close(false);
            try
            {
                // Build assigns Root early, so if it throws partway, the catch below can still
                // destroy the half-built tree.
                Build(r, plainFallback);
                GatePlugin.Log.LogInfo(string.Format(
                    "refusal screen open: {0} rows, pack {1} {2}",
                    r.Rows.Count, r.PackName, r.PackVersion));
            }
            catch (Exception e)
            {
                GatePlugin.Log.LogWarning("refusal screen: " + e);
                // Destroys the partial window and shows the vanilla popup again, so the player
                // still sees a failure message.
                Close(true);
            }
        }

        internal static void Close(bool showVanilla)
        {
            // Unity destroys the object at the end of the frame; Root is cleared at once so later
            // calls see no window.
            if (Root != null) UnityEngine.Object.Destroy(Root);
            Root = null;
            try
            {
                // The main-menu singleton may not exist in every scene; the null checks and the
                // empty catch make Close work anywhere.
                FejdStartup f = FejdStartup.instance;
                if (f != null && f.m_connectionFailedPanel != null)
                    f.m_connectionFailedPanel.SetActive(showVanilla);
            }
            catch { }
        }

        // ---------- the window ----------

        static void Build(GateNet.Refusal r, string plainFallback)
        {
            // stage: a root canvas over the main screen, a dark shade,
            // the sliced window panel
            Root = new GameObject(RootName, typeof(RectTransform));
            // Sorting order 5000 draws this overlay on top of screen-space canvases that use a
            // lower order.
            Canvas canvas = Root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 5000;
            CanvasScaler scaler = Root.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 layout; a match of 0.5 weights width and height equally, so
            // the fixed pixel sizes below keep their proportions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            Root.AddComponent<GraphicRaycaster>();

            // A full-screen, half-transparent black image that dims the menu and takes the clicks
            // meant for it.
            Stretch(Img("Shade", Root.transform, null, new Color(0f, 0f, 0f, 0.55f)).rectTransform);

            // A fixed 1240x860 window in the middle of the screen; all Place offsets below are
            // measured from its edges.
            Image win = Img("Window", Root.transform, Spr("panel", 32), new Color(0.10f, 0.07f, 0.05f, 0.97f));
            RectTransform wrt = win.rectTransform;
            wrt.anchorMin = wrt.anchorMax = new Vector2(0.5f, 0.5f);
            wrt.sizeDelta = new Vector2(1240f, 860f);
            wrt.anchoredPosition = Vector2.zero;
            Transform content = win.transform;

            // title plaque: gold bold caps
            Image plaque = Img("Plaque", content, Spr("plaque", 40), new Color(0.25f, 0.18f, 0.10f, 1f));
            // Place uses a top anchor, so -58 puts the plaque's center 58 units below the window's
            // top edge.
            Place(plaque.rectTransform, 0, -58, 560, 72);
            TextMeshProUGUI title = Txt("Title", plaque.transform, "LORROLIN", 34, Gold,
                TextAlignmentOptions.Center, FontStyles.Bold);
            Stretch(title.rectTransform);

            // intro line: which pack the server wants
            string want = (r.PackName + " " + r.PackVersion).Trim();
            // The row count also picks singular or plural: 1 gives "problem", 0 or 3 give
            // "problems".
            int n = r.Rows.Count;
            Place(Txt("Subtitle", content, string.Format(
                "You can't join yet: {0} mod problem{1} below. The server runs modpack <color=#f2d17f>{2}</color>.",
                n, n == 1 ? "" : "s", want),
                22, Light, TextAlignmentOptions.Center).rectTransform, 0, -122, 1120, 34);

            // header actions: Gale (full install), Thunderstore modpack,
            // r2modman, Discord, Copy list. Buttons the refusal has no
            // link for stay hidden; copy is always there
            var btns = new List<(string name, string label, Action open)>();
            // Each link button is added only when its URL is non-empty; the Hexium pack link
            // appears only in the copied list, not here.
            if (r.Gale.Length > 0) btns.Add(("GateBtn_Gale", "Install with Gale", delegate { Open(r.Gale); }));
            if (r.TsPack.Length > 0) btns.Add(("GateBtn_TsPack", "Thunderstore modpack", delegate { Open(r.TsPack); }));
            if (r.R2.Length > 0) btns.Add(("GateBtn_R2", "r2modman", delegate { Open(r.R2); }));
            if (r.Discord.Length > 0) btns.Add(("GateBtn_Discord", "Discord", delegate { Open(r.Discord); }));
            // The copy entry has no open action; it is wired separately in the loop.
            btns.Add(("GateBtn_Copy", "Copy list", null));
            const float bw = 214f, step = 14f;
            // Centers the button row on the window. With five buttons: total width 5*214 + 4*14 =
            // 1126, left = -563, and the centers run -456, -228, 0, 228, 456. With only Copy, left
            // = -107 and its center is 0.
            float left = -((btns.Count * bw) + ((btns.Count - 1) * step)) / 2f;
            for (int i = 0; i < btns.Count; i++)
            {
                var b = btns[i];
                Button ub = Btn(b.name, content, b.label, 20);
                Place((RectTransform)ub.transform, left + bw / 2f + i * (bw + step), -186, bw, 54);
                if (b.name == "GateBtn_Copy")
                {
                    // The label is read once here, so the click handler can switch it to "Copied";
                    // later clicks copy again without changing it further.
                    TMP_Text lbl = ub.GetComponentInChildren<TMP_Text>();
                    ub.onClick.AddListener(delegate
                    {
                        Copy(r, plainFallback);
                        if (lbl != null) lbl.text = "Copied";
                    });
                }
                else
                {
                    // Copied into a local so each listener calls its own button's action.
                    Action a = b.open;
                    ub.onClick.AddListener(delegate { a(); });
                }
            }
            // Help text sits at -238, between the buttons at -186 and the divider at -270.
            Place(Txt("Help", content,
                "Gale or r2modman: the button installs the whole pack into your active profile; then start Valheim from the mod manager and join again.\n"
                + "Or fix each row below (Hexium / Thunderstore pages). Gate never downloads anything by itself.",
                16, DimC, TextAlignmentOptions.Center).rectTransform, 0, -238, 1140, 44);

            // divider + missing-mod rows (clipped scroll area)
            Place(Img("Divider", content, Spr("divider"), new Color(0.55f, 0.42f, 0.22f, 1f)).rectTransform,
                0, -270, 1120, 20);

            // The rows frame stretches with the window: 48 units in from each side, 290 down from
            // the top, so it starts under the divider, and 118 up from the bottom, which leaves
            // room for the hint and the close button.
            Image frame = Img("RowsFrame", content, Spr("frame_wide", 14), new Color(0.06f, 0.04f, 0.03f, 0.85f));
            RectTransform frt = frame.rectTransform;
            frt.anchorMin = new Vector2(0f, 0f);
            frt.anchorMax = new Vector2(1f, 1f);
            frt.offsetMin = new Vector2(48f, 118f);
            // Content is laid out in this order: frame, scroll view, viewport, content, then the
            // scrollbar.
            frt.offsetMax = new Vector2(-48f, -290f);

            // scroll: viewport + vertical scrollbar (kit track/handle),
            // mouse wheel and drag included
            GameObject scrollGo = new GameObject("Scroll", typeof(RectTransform));
            scrollGo.transform.SetParent(frame.transform, false);
            RectTransform srt = (RectTransform)scrollGo.transform;
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            srt.offsetMin = new Vector2(12f, 10f);
            // The right inset of 34 keeps the rows clear of the 22-wide scrollbar placed 8 units
            // from the frame's right edge.
            srt.offsetMax = new Vector2(-34f, -10f);
            ScrollRect scroll = scrollGo.AddComponent<ScrollRect>();
            scroll.horizontal = false;
            // Clamped movement stops the content at its ends instead of letting it bounce past
            // them.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 30f;

            GameObject vp = new GameObject("Viewport", typeof(RectTransform));
            vp.transform.SetParent(scrollGo.transform, false);
            Stretch((RectTransform)vp.transform);
            // RectMask2D clips rows that scroll outside the viewport.
            vp.AddComponent<RectMask2D>();
            vp.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.01f); // raycast target so the wheel works

            GameObject cnt = new GameObject("Content", typeof(RectTransform));
            cnt.transform.SetParent(vp.transform, false);
            RectTransform crt = (RectTransform)cnt.transform;
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            // Pinned to the top with a top pivot, so the list grows downward as rows are added and
            // scrolling starts at the first row.
            crt.pivot = new Vector2(0.5f, 1f);
            crt.offsetMin = crt.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = cnt.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 6f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            // The layout group sets each row's height from its LayoutElement (64) and stretches
            // rows to the full width.
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            // The fitter sizes the content to the sum of row heights, which is what the ScrollRect
            // measures against the viewport.
            cnt.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll.viewport = (RectTransform)vp.transform;
            scroll.content = crt;

            GameObject bar = new GameObject("Scrollbar", typeof(RectTransform));
            bar.transform.SetParent(frame.transform, false);
            RectTransform brt = (RectTransform)bar.transform;
            brt.anchorMin = new Vector2(1f, 0f);
            brt.anchorMax = new Vector2(1f, 1f);
            brt.pivot = new Vector2(1f, 0.5f);
            brt.sizeDelta = new Vector2(22f, -24f);
            brt.anchoredPosition = new Vector2(-8f, 0f);
            Image track = bar.AddComponent<Image>();
            track.sprite = Spr("scroll_track", 10);
            track.type = Image.Type.Sliced;
            // A bright white tint only when the track sprite loaded; otherwise a flat dark brown
            // bar.
            track.color = track.sprite ? Color.white : new Color(0.2f, 0.15f, 0.1f, 1f);
            GameObject area = new GameObject("Area", typeof(RectTransform));
            area.transform.SetParent(bar.transform, false);
            Stretch((RectTransform)area.transform);
            Image handle = Img("Handle", area.transform, Spr("scroll_handle", 8), new Color(0.72f, 0.58f, 0.32f, 1f));
            Stretch(handle.rectTransform);
            Scrollbar sb = bar.AddComponent<Scrollbar>();
            // Bottom-to-top makes value 1 the top of the list, matching the top-pivoted content.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle.rectTransform;
            sb.targetGraphic = handle;
            scroll.verticalScrollbar = sb;
            // AutoHide hides the bar while all rows fit inside the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The index gives each row a unique object name and alternates its background shade.
            int rowIndex = 0;
            foreach (GateNet.Row row in r.Rows)
                AddRow(cnt.transform, row, rowIndex++);

            // footer: hint line over the close button
            TextMeshProUGUI hint = Txt("Hint", content, r.Hint, 17, DimC, TextAlignmentOptions.Center);
            // Bottom-anchored: the hint's bottom edge sits 66 units above the window's bottom,
            // above the close button.
            Place(hint.rectTransform, 0, 0, 900, 40, true, 66);
            Button close = Btn("GateBtn_Close", content, "Close", 20);
            // x2 replaces x in bottom mode, so the close button sits 470 units right of center, 24
            // units above the bottom edge.
            Place((RectTransform)close.transform, 0, 0, 180, 50, true, 24, 470);
            // Closing hides the vanilla popup as well, so the player goes straight back to the
            // menu.
            close.onClick.AddListener(delegate { Close(false); });
        }

        // one missing-mod row: colored category tag, title, the exact
        // detail, link buttons (second link first)
        static void AddRow(Transform parent, GateNet.Row row, int idx)
        {
            // Even rows get the lighter brown and odd rows the darker one, which gives the list
            // its stripes.
            Image item = Img("GateRowItem" + idx, parent, null,
                idx % 2 == 0 ? new Color(0.17f, 0.12f, 0.08f, 0.85f) : new Color(0.13f, 0.09f, 0.06f, 0.85f));
            item.gameObject.AddComponent<LayoutElement>().preferredHeight = 64f;
            Transform it = item.transform;

            // An out-of-range kind is clamped: 9 shows as ERROR and -1 as MISSING, so the array
            // lookups cannot overrun.
            int k = Mathf.Clamp(row.Kind, 0, KindTag.Length - 1);
            Anchor(Txt("Tag", it, KindTag[k], 16, KindColor[k],
                TextAlignmentOptions.Center, FontStyles.Bold).rectTransform,
                0f, 0.5f, 10, 0, 130, 50, new Vector2(0f, 0.5f));
            // The title is anchored to the row's top-left and the detail to its bottom-left, so
            // each takes one half of the 64-unit row.
            Anchor(Txt("Name", it, row.Title, 21, Gold, TextAlignmentOptions.Left, FontStyles.Bold).rectTransform,
                0f, 1f, 150, -4, 720, 30, new Vector2(0f, 1f));
            TextMeshProUGUI detail = Txt("Detail", it, row.Detail, 16, Light, TextAlignmentOptions.Left);
            Anchor(detail.rectTransform, 0f, 0f, 150, 4, 720, 28, new Vector2(0f, 0f));
            // The detail stays on one line and is cut with an ellipsis; the full text is in the
            // copied list.
            detail.textWrappingMode = TextWrappingModes.NoWrap;
            detail.overflowMode = TextOverflowModes.Ellipsis;

            // link buttons, right side: label2/url2 first, then label1/url1
            float bx = -10f;
            // Url2 is placed first so it takes the rightmost slot; when Url2 is empty, Url1 moves
            // into that slot.
            var links = new[] { (label: row.Label2, url: row.Url2, num: 2), (label: row.Label1, url: row.Url1, num: 1) };
            foreach (var ln in links)
            {
                if (string.IsNullOrEmpty(ln.url)) continue;
                Button btn = Btn(string.Format("GateRow{0}_Link{1}", idx, ln.num),
                    it, ln.label, 17);
                // Right-anchored with a right pivot: the first button ends 10 units from the row
                // edge, and the second ends at -170, leaving a 10-unit gap after the 150 width.
                Anchor((RectTransform)btn.transform, 1f, 0.5f, bx, 0, 150, 44, new Vector2(1f, 0.5f));
                // Copied into a local so each listener captures its own URL and not the loop
                // variable.
                string url = ln.url;
                btn.onClick.AddListener(delegate { Open(url); });
                bx -= 160f;
            }
        }

        // ---------- behavior ----------

        internal static void Open(string url)
        {
            // Empty or null URLs are ignored and not recorded.
            if (string.IsNullOrEmpty(url)) return;
            // Recorded before the log-only check, so Opened lists every link clicked, opened or
            // not; the lock guards the list while it is being changed.
            lock (Opened) Opened.Add(url);
            // The LinksLogOnly setting only logs the URL and never opens the browser.
            if (GatePlugin.LinksLogOnly.Value)
            {
                GatePlugin.Log.LogInfo("link (log only): " + url);
                return;
            }
            GatePlugin.Log.LogInfo("opening link: " + url);
            // Opening failures are logged and not thrown, so a bad URL does not break the click
            // handler.
            try { Application.OpenURL(url); }
            catch (Exception e) { GatePlugin.Log.LogWarning("open link: " + e.Message); }
        }

        // the refusal as the text the clipboard gets
        internal static string ListText(GateNet.Refusal r, string plainFallback)
        {
            // With no parsed refusal, the clipboard gets the plain fallback message as
            // GateNet.Plain formats it.
            if (r == null) return GateNet.Plain(plainFallback);
            var s = new StringBuilder();
            s.AppendLine("LorroLin: mods to fix for " + r.PackName + " (modpack " + r.PackVersion + ")");
            foreach (GateNet.Row row in r.Rows)
            {
                // One line per row, using the same clamped kind tag as the window, then the row's
                // URLs separated by two spaces.
                s.Append("- " + KindTag[Mathf.Clamp(row.Kind, 0, KindTag.Length - 1)] + ": " + row.Title + ": " + row.Detail);
                if (!string.IsNullOrEmpty(row.Url1)) s.Append("  " + row.Url1);
                if (!string.IsNullOrEmpty(row.Url2)) s.Append("  " + row.Url2);
                s.AppendLine();
            }
            // The pack links follow the rows, including the Hexium pack link, which has no header
            // button.
            if (r.Gale.Length > 0) s.AppendLine("Install with Gale: " + r.Gale);
            if (r.TsPack.Length > 0) s.AppendLine("Thunderstore modpack: " + r.TsPack);
            if (r.R2.Length > 0) s.AppendLine("r2modman: " + r.R2);
            if (r.HexiumPack.Length > 0) s.AppendLine("Hexium modpack: " + r.HexiumPack);
            if (r.Discord.Length > 0) s.AppendLine("Discord: " + r.Discord);
            return s.ToString();
        }

        static void Copy(GateNet.Refusal r, string plainFallback)
        {
            // Kept in LastCopy even if the clipboard write below fails.
            LastCopy = ListText(r, plainFallback);
            // Clipboard access can throw on some platforms; failures are ignored and the log line
            // still reports the length.
            try { GUIUtility.systemCopyBuffer = LastCopy; } catch { }
            GatePlugin.Log.LogInfo(string.Format("list copied to the clipboard ({0} chars)", LastCopy.Length));
        }

        // ---------- UI atoms (fonts and sprites from the live game;
        // everything degrades to a plain look) ----------

        static TMP_FontAsset Font()
        {
            // Only a found font is cached; when none is found, _font stays null and the search
            // runs again on the next call.
            if (_font != null) return _font;
            // The first non-null font is kept as a fallback in case no name contains "norse" or
            // "averia".
            TMP_FontAsset any = null;
            TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset f = all[i];
                if (f == null) continue;
                if (any == null) any = f;
                string nm = f.name.ToLowerInvariant();
                // The name is matched after converting to lowercase, so any casing of these names
                // is found.
                if (nm.Contains("norse") || nm.Contains("averia"))
                {
                    _font = f;
                    break;
                }
            }
            if (_font == null) _font = any;
            return _font;
        }

        static Image Img(string name, Transform parent, Sprite s, Color fallback)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            Image img = go.AddComponent<Image>();
            if (s != null)
            {
                img.sprite = s;
                // Sliced when the sprite was built with a border, so corners keep their size while
                // the middle stretches; a white tint shows the sprite in its own colors.
                img.type = s.border.sqrMagnitude > 0f ? Image.Type.Sliced : Image.Type.Simple;
                img.color = Color.white;
            }
            else
            {
                // With no sprite, the image is a plain rectangle in the fallback color.
                img.color = fallback;
            }
            return img;
        }

        static TextMeshProUGUI Txt(string name, Transform parent, string text, float size, Color c,
            TextAlignmentOptions al, FontStyles st = FontStyles.Normal)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset f = Font();
            // With no font found, TextMeshPro keeps its default font asset.
            if (f != null) t.font = f;
            t.text = text ?? "";
            t.fontSize = size;
            t.color = c;
            t.alignment = al;
            t.fontStyle = st;
            t.richText = true;
            // Labels do not take raycasts, so clicks reach the buttons and the scroll viewport
            // under them.
            t.raycastTarget = false;
            return t;
        }

        static Button Btn(string name, Transform parent, string label, float size)
        {
            // The button's own image is its hit area and target graphic; it is a flat brown box
            // when the button sprite is missing.
            Image img = Img(name, parent, Spr("button", 12), new Color(0.30f, 0.22f, 0.13f, 1f));
            Button b = img.gameObject.AddComponent<Button>();
            b.targetGraphic = img;
            Sprite hover = Spr("button_hover", 12), press = Spr("button_pressed", 12);
            // Sprite swapping is turned on only when all three sprites loaded; otherwise the
            // button keeps Unity's default color-tint transition.
            if (img.sprite != null && hover != null && press != null)
            {
                b.transition = Selectable.Transition.SpriteSwap;
                b.spriteState = new SpriteState { highlightedSprite = hover, selectedSprite = img.sprite, pressedSprite = press };
            }
            TextMeshProUGUI t = Txt("Label", b.transform, label, size, Gold, TextAlignmentOptions.Center, FontStyles.Bold);
            Stretch(t.rectTransform);
            t.margin = new Vector4(8, 2, 8, 2);
            // Auto sizing shrinks long labels from the given size down to 12 to fit the 8-unit
            // side margins.
            t.enableAutoSizing = true;
            t.fontSizeMin = 12;
            t.fontSizeMax = size;
            return b;
        }

        static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        // top-anchored placement, or bottom-anchored when bottom is set
        static void Place(RectTransform rt, float x, float yTop, float w, float h, bool bottom = false,
            float y = 0f, float? x2 = null)
        {
            // Bottom mode anchors and pivots at the bottom center and uses x2 over x when given;
            // top mode anchors at the top center with a centered pivot, so yTop is the center's
            // distance below the top.
            if (bottom)
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0f);
                rt.pivot = new Vector2(0.5f, 0f);
                rt.anchoredPosition = new Vector2(x2 ?? x, y);
            }
            else
            {
                rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchoredPosition = new Vector2(x, yTop);
            }
            rt.sizeDelta = new Vector2(w, h);
        }

        static void Anchor(RectTransform rt, float ax, float ay, float x, float y, float w, float h, Vector2 pivot)
        {
            // Sets anchor, pivot, offset and size in one call, so the pivot decides which edge the
            // x/y offset measures from.
            rt.anchorMin = rt.anchorMax = new Vector2(ax, ay);
            rt.pivot = pivot;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        // ---------- bundled kit sprites ----------

        // sliced where a border is given, plain image otherwise
        static Sprite Spr(string name, int border = 0)
        {
            // The border is part of the key because it is built into the sprite.
            string key = name + "|" + border;
            Sprite s;
            // A cached null does not count as a hit, so a sprite that failed to load is tried
            // again on each request.
            if (Sprites.TryGetValue(key, out s) && s != null) return s;
            s = null;
            try
            {
                // Embedded resources are named "LorroLin.ui.<name>.png"; a missing one returns a
                // null stream and gives a null sprite.
                using (Stream d = typeof(GateWindow).Assembly.GetManifestResourceStream("LorroLin.ui." + name + ".png"))
                {
                    if (d != null)
                    {
                        MemoryStream mem = new MemoryStream();
                        d.CopyTo(mem);
                        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the
                        // PNG's real dimensions.
                        Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "VGGate_" + name };
                        if (LoadPng(tex, mem.ToArray()))
                        {
                            tex.wrapMode = TextureWrapMode.Clamp;
                            // Point filtering keeps the kit's pixel edges sharp when scaled.
                            tex.filterMode = FilterMode.Point;
                            // The border is capped at just under half the texture, so slices
                            // cannot overlap: a border of 32 on a 64-pixel side becomes 31. On a
                            // 1-pixel side the cap is -1, which the Max below raises to 0.
                            int bx = Mathf.Min(border, tex.width / 2 - 1);
                            int by = Mathf.Min(border, tex.height / 2 - 1);
                            s = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height),
                                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect,
                                new Vector4(Mathf.Max(0, bx), Mathf.Max(0, by), Mathf.Max(0, bx), Mathf.Max(0, by)));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                GatePlugin.Log.LogWarning("ui sprite " + name + ": " + e.Message);
            }
            // The result is cached even when null; see the lookup above.
            Sprites[key] = s;
            return s;
        }

        // dynamic dispatch, no hard reference to any overload; returns
        // false when no overload or no module is available
        static bool LoadPng(Texture2D tex, byte[] data)
        {
            // The lookup runs at most once; _resolved is set first, so a failed lookup is not
            // repeated.
            if (!_resolved)
            {
                _resolved = true;
                // Found by assembly-qualified name, so a missing image module gives null here
                // instead of a load error.
                Type t = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                _loadImage = t == null ? null
                    : t.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
            }
            if (_loadImage == null) return false;
            // LoadImage is static, hence the null target; a result that is not a boxed true counts
            // as failure.
            object r = _loadImage.Invoke(null, new object[] { tex, data });
            return r is bool && (bool)r;
        }
    }
}
