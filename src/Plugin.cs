/*
 * Hosts the calculator in the game. Each frame, Update decides whether the window may be open,
 * reads the hotkey and keys with its own reads let through the filter, feeds them to the shared
 * Calculator, and repaints the readout. Build runs on the first open and makes the window by
 * cloning the game's power generator window, keeping its frame and cloning one of its buttons for
 * every key. Blocking, PassThrough and OtherFieldFocused are shared with Patches, which filters
 * the game's key reads while Blocking is set. A key that closes the window stays blocked until it
 * is released.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PocketCalc
{
    [BepInPlugin("bug.dsp.pocketcalc", "PocketCalc", "1.3.4")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Three keypad rows, top down; the fourth character of each row is its operator key, which
        /// Build paints with the Operator palette.
        /// </summary>
        static readonly string[] DigitRows = {
            "789*",
            "456-",
            "123+",
        };

        // The palette: pale blues for the keys, orange for =.
        static readonly Color Ink = new Color32(232, 246, 252, 255);        // for text on brighter fills
        static readonly Color Soft = new Color32(176, 208, 220, 255);
        static readonly Color Accent = new Color32(253, 150, 94, 255);
        static readonly Color AccentInk = new Color32(28, 14, 6, 255);
        static readonly Color Scrim = new Color32(4, 22, 30, 168);
        static readonly Color Well = new Color32(0, 10, 16, 120);
        static readonly Color Line = new Color32(167, 233, 255, 40);

        // Order: normal, mouseover, pressed, label.
        static readonly Color[] Glass = {
            new Color32(167, 233, 255, 56), new Color32(167, 233, 255, 92),
            new Color32(167, 233, 255, 32), Ink,
        };
        // The operator keys, a shade brighter than the digits.
        static readonly Color[] Operator = {
            new Color32(167, 233, 255, 104), new Color32(167, 233, 255, 140),
            new Color32(167, 233, 255, 72), Ink,
        };
        /// <summary>
        /// Same order as Glass: normal, mouseover, pressed, label.
        /// </summary>
        static readonly Color[] EqualsKey = { Accent, new Color32(255, 174, 128, 255),
            new Color32(226, 128, 76, 255), AccentInk };
        static readonly Color[] ClearKey = { new Color32(253, 110, 80, 70), new Color32(253, 110, 80, 108),
            new Color32(253, 110, 80, 46), new Color32(255, 222, 210, 255) };

        const int ShownChars = 30;      // the card is 264 wide: that is where the result stops fitting
        const float Width = 304, Height = 372;

        // Keypad layout. Y counts down from the title bar.
        const float Left = 20;
        /// <summary>
        /// Four keys of 60 with 8 between span 60 + 3*68 = 264, so with Left = 20 on each side the
        /// window is 304 wide.
        /// </summary>
        const float Key = 60, KeyStep = 68;
        const float RowHeight = 38, RowStep = 46;
        /// <summary>
        /// Rows sit at -130, -176, -222, -268 and -314; the last ends at -352, leaving 20 to the
        /// 372 height.
        /// </summary>
        const float FirstRow = -130;

        /// <summary>
        /// Static, so the sum survives closing and reopening, and the on-screen keys and the
        /// keyboard edit the same state.
        /// </summary>
        private static readonly Calculator calc = new Calculator();

        private static ConfigEntry<KeyboardShortcut> hotkey;
        public static bool Blocking;     // whether the game's key reads are filtered
        public static bool PassThrough;  // while we read keys for ourselves
        /// <summary>
        /// Copied from VFInput.inputing by Patches; while set, the calculator reads no keys and
        /// nothing is filtered.
        /// </summary>
        public static bool OtherFieldFocused;
        /// <summary>
        /// The key that closed the window; Blocking stays on until it is let go, so the game does
        /// not catch the held key once the window is gone.
        /// </summary>
        private static KeyCode waitRelease;
        private static GameObject win;   // ours, built from the power generator's window by instantiating it - see Build()
        private static Text topText, mainText;
        private static string lastTop, lastShown;   // what the card currently says, so ShowState only rewrites on change
        private static bool lastHasError;
        private static bool Open { get { return win != null && win.activeInHierarchy; } }

        // Keyboard keys are blocked; modifiers, mouse buttons and joystick buttons stay live.
        public static bool IsBlocked(KeyCode key)
        {
            // RightShift through AltGr are the modifier keys and everything from Mouse0 up is
            // mouse and joystick, so LeftAlt and Mouse0 pass while C and Escape are blocked.
            return key < KeyCode.Mouse0 && (key < KeyCode.RightShift || key > KeyCode.AltGr);
        }

        private void Awake()
        {
            hotkey = Config.Bind("General", "Hotkey", new KeyboardShortcut(KeyCode.C, KeyCode.LeftAlt),
                "Opens and closes the calculator.");
            harmony = new Harmony("bug.dsp.pocketcalc");
            harmony.PatchAll(typeof(Patches));
        }

        // Undo the patches and drop the window, so nothing outlives the plugin.
        private void OnDestroy()
        {
            // Cleared before unpatching, so the key filter stops acting even if unpatching fails.
            Blocking = PassThrough = OtherFieldFocused = false;
            waitRelease = KeyCode.None;
            if (harmony != null) { try { harmony.UnpatchSelf(); } catch { } harmony = null; }
            if (win != null) { Destroy(win); win = null; }
            mainText = topText = null;
            lastShown = lastTop = null;
        }

        /// <summary>
        /// The window is hidden, not destroyed, so reopening keeps the built keys and the readout.
        /// </summary>
        static void Close(KeyCode pressed)
        {
            win.SetActive(false);
            waitRelease = pressed;
        }

        private Harmony harmony;

        private void Update()
        {
            UIGame ui = UIRoot.instance != null ? UIRoot.instance.uiGame : null;

            // Outside a running, unpaused game with its UI up, the calculator stays
            // shut and blocks nothing.
            if (!GameMain.isRunning || DSPGame.IsMenuDemo || GameMain.isPaused
                || ui == null || !ui.active)
            {
                // waitRelease is dropped too, so no key stays blocked once play resumes.
                if (win != null) win.SetActive(false);
                Blocking = false; waitRelease = KeyCode.None;
                return;
            }

            // Our own reads must see the keyboard, so the filter is lifted until finally, which
            // restores it even if a read throws.
            PassThrough = true;
            try
            {
                if (waitRelease != KeyCode.None && !Input.GetKey(waitRelease)) { waitRelease = KeyCode.None; }

                if (!OtherFieldFocused)
                {
                    if (hotkey.Value.IsDown())
                    {
                        // Closing by hotkey holds its main key in waitRelease.
                        if (Open) Close(hotkey.Value.MainKey);
                        else
                        {
                            if (win == null) Build();
                            // SetAsLastSibling draws it above the game's other windows.
                            if (win != null) { win.SetActive(true); win.transform.SetAsLastSibling(); }
                        }
                    }
                    else if (Open)
                    {
                        // One of these keys takes the frame: when Escape, Return or Delete fires,
                        // inputString is not read. Backspace reaches Press as '\b' through
                        // inputString.
                        if (Input.GetKeyDown(KeyCode.Escape)) Close(KeyCode.Escape);
                        else if (Input.GetKeyDown(KeyCode.Return)) calc.Enter();
                        else if (Input.GetKeyDown(KeyCode.KeypadEnter)) calc.Enter();
                        else if (Input.GetKeyDown(KeyCode.Delete)) calc.Clear();
                        // Digits and operators come off the text, not off a key list: only Input.inputString knows what the keyboard layout turned a keypress into.
                        else foreach (char c in Input.inputString) calc.Press(c);
                    }
                }
            }
            finally { PassThrough = false; }

            // Settled after our reads, so it covers the rest of this frame; after Escape closes
            // the window, waitRelease keeps it true until Escape is up.
            Blocking = (!OtherFieldFocused && Open) || waitRelease != KeyCode.None;
            if (Open) { ShowState(); }
        }

        static string Tail(string s)
        {
            // A 35-character string shows as "…" plus its last 30, keeping the newest digits
            // visible.
            return s.Length <= ShownChars ? s : "…" + s.Substring(s.Length - ShownChars);
        }

        private static void ShowState()
        {
            string top = calc.Top, shown = calc.Shown;
            bool err = calc.Error != null;
            if (top == lastTop && shown == lastShown && err == lastHasError) { return; }   // only a key changes any of these three
            lastTop = top; lastShown = shown; lastHasError = err;

            topText.text = Tail(top);
            // Error text is drawn in a reddish tint, otherwise in Soft.
            topText.color = err ? new Color32(255, 150, 130, 255) : Soft;
            mainText.text = shown.Length == 0 ? "0" : Tail(shown);

            int n = mainText.text.Length;
            // A truncated 31-character readout gets 16; "12345" gets 28.
            mainText.fontSize = n <= 14 ? 28 : n <= 20 ? 20 : 16;
        }

        private static void Build()
        {
            // Without the generator window there is nothing to clone; win stays null and the next
            // hotkey press tries again.
            UIPowerGeneratorWindow src = UIRoot.instance?.uiGame?.generatorWindow;
            if (src == null) { return; }
            Transform st = src.transform;

            // The power network label and value: one for the running sum, one for the entry.
            Transform net = st.Find("power-network-desc");
            // Templates are taken from the source window, because the clone's copies of these
            // children are destroyed below.
            Text labelTpl = net.Find("desc-group/label-1").GetComponent<Text>();
            Text valueTpl = net.Find("desc-group/value-1").GetComponent<Text>();

            // The keypad keys are clones of one of the window's own buttons.
            Transform receiver = st.Find("ray-receiver");
            GameObject template = receiver.Find("switch-button-1").gameObject;

            // Cloned beside the source, under the same parent, so it sits on the same canvas.
            win = Instantiate(st.gameObject, st.parent, false);
            win.name = "Calculator";
            // Removed at once so the game's window logic does not run on the clone.
            DestroyImmediate(win.GetComponent<UIPowerGeneratorWindow>());

            // Keep only the panel background, with its title and close button.
            foreach (Transform child in win.transform)
                if (child.name != "panel-bg") Destroy(child.gameObject);

            RectTransform box = (RectTransform)win.transform.Find("panel-bg/btn-box");   // bring the close button to the right edge
            // With the menu button gone, the box narrows to 48 for the close button alone.
            DestroyImmediate(box.Find("menu-wnd-btn").gameObject);
            box.sizeDelta = new Vector2(48, box.sizeDelta.y);
            box.anchoredPosition += new Vector2(8, 0);
            ((RectTransform)box.Find("close-wnd-btn")).anchoredPosition = new Vector2(8, 0);

            StripLocalizers(win);
            Backdrop(win.transform.Find("panel-bg"));
            Button close = win.transform.Find("panel-bg/btn-box/close-wnd-btn").GetComponent<Button>();
            // A fresh event replaces the listeners cloned from the generator window, so this
            // button only hides ours.
            close.onClick = new Button.ButtonClickedEvent();
            close.onClick.AddListener(() => win.SetActive(false));

            Text title = win.transform.Find("panel-bg/title-text").GetComponent<Text>();
            title.text = "Calculator";
            title.rectTransform.sizeDelta = new Vector2(200, title.rectTransform.sizeDelta.y);

            RectTransform rect = (RectTransform)win.transform;
            rect.anchoredPosition = new Vector2(400, 250);
            rect.sizeDelta = new Vector2(Width, Height);

            // The readout: the running sum above, the current entry below.
            Image card = Card(rect, new Vector2(Left, -50), new Vector2(264, KeyStep), Well);
            card.gameObject.AddComponent<RectMask2D>();   // so the result clips instead of running past the keys

            // Positions are inside the card: x 10 with width 244 ends at 254, 10 short of the
            // card's 264 edge.
            topText = NewText(labelTpl, card.transform, new Vector2(Left - 10, -4), new Vector2(244, 18));
            topText.fontSize = 13;
            mainText = NewText(valueTpl, card.transform, new Vector2(Left - 10, -24), new Vector2(244, 38));
            mainText.color = Ink;
            // Forces ShowState to write both texts on the first open.
            lastShown = lastTop = null;

            // 128 is two keys of 60 plus the 8 gap, so Clear and 0 each span two columns.
            float wideW = 128;
            NewButton(template, rect, new Vector2(Left, FirstRow), new Vector2(wideW, RowHeight), "Clear (Del)", 14, ClearKey, calc.Clear);
            NewButton(template, rect, new Vector2(Left + 2 * KeyStep, FirstRow), new Vector2(Key, RowHeight), "Back", 14, Glass, () => calc.Press('\b'));
            NewButton(template, rect, new Vector2(Left + 3 * KeyStep, FirstRow), new Vector2(Key, RowHeight), "/", 20, Operator, () => calc.Press('/'));

            for (int r = 0; r < DigitRows.Length; r++)
            {
                for (int i = 0; i < 4; i++)
                {
                    // c is declared inside the loop, so each delegate keeps its own key rather
                    // than the last one.
                    char c = DigitRows[r][i];
                    NewButton(template, rect, new Vector2(Left + i * KeyStep, FirstRow - (r + 1) * RowStep), new Vector2(Key, RowHeight),
                        c.ToString(), 20, i == 3 ? Operator : Glass,
                        delegate() { calc.Press(c); });
                }
            }
            // Four rows below the first: -130 - 4*46 = -314.
            float bottom = FirstRow - 4 * RowStep;

            NewButton(template, rect, new Vector2(Left, bottom), new Vector2(wideW, RowHeight), "0", 20, Glass, () => calc.Press('0'));
            NewButton(template, rect, new Vector2(Left + 2 * KeyStep, bottom), new Vector2(Key, RowHeight), ".", 20, Glass, () => calc.Press('.'));
            NewButton(template, rect, new Vector2(Left + 3 * KeyStep, bottom), new Vector2(Key, RowHeight), "=", 22, EqualsKey, calc.Enter);

            // Built hidden; Update shows it.
            win.SetActive(false);
        }

        private static Text NewText(Text tpl, Transform parent, Vector2 pos, Vector2 size)
        {
            // Cloned from the game's label so the font matches, then right-aligned like a
            // calculator display.
            Text t = Instantiate(tpl, parent, false);
            StripLocalizers(t.gameObject);
            Place(t.rectTransform, pos, size);
            t.material = null; t.alignment = TextAnchor.MiddleRight;
            t.horizontalOverflow = HorizontalWrapMode.Overflow; t.raycastTarget = false;
            return t;
        }

        // Clone one of the game's buttons and give it a label, an action and a palette.
        private static void NewButton(GameObject tpl, Transform parent, Vector2 pos, Vector2 size,
            string label, int fontSize, Color[] palette, UnityEngine.Events.UnityAction onClick)
        {
            GameObject go = Instantiate(tpl, parent, false);
            StripLocalizers(go);
            // Switched on explicitly, whatever state the template was in.
            go.SetActive(true);
            Place((RectTransform)go.transform, pos, size);
            go.GetComponentInChildren<Text>().text = label;

            Button b = go.GetComponent<Button>();
            // A fresh event drops the template's cloned listeners, leaving only this key's action.
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(onClick);
            UIButton u = go.GetComponent<UIButton>();
            // Tips are emptied so nothing of the template's tooltip carries over.
            u.tips.tipTitle = "";
            u.tips.tipText = "";

            Style(go, palette, fontSize);
        }

        // Repaint a cloned button as a flat plate in the given palette.
        private static void Style(GameObject go, Color[] palette, int fontSize)
        {
            Text label = go.GetComponentInChildren<Text>();

            foreach (UIButton.Transition t in go.GetComponent<UIButton>().transitions)
            {
                if (t.target == null) continue;

                bool onText = t.target is Text;
                // Transitions that tint text keep the label at palette[3] in every state; the
                // others take normal, mouseover and pressed from palette[0] to palette[2].
                t.normalColor = t.disabledColor = onText ? palette[3] : palette[0];
                t.mouseoverColor = onText ? palette[3] : palette[1];
                t.pressedColor = onText ? palette[3] : palette[2];
                t.highlightColorOverride = onText ? AccentInk : Accent;
                t.alphaOnly = false;
                // Multipliers of 1 keep keys from changing size on hover or press.
                t.mouseoverSize = t.pressedSize = t.highlightSizeMultiplier = 1f;
            }

            go.GetComponent<UIButton>().highlighted = false;
            // Unity's own tint is turned off, so only UIButton's transitions color the key.
            go.GetComponent<Button>().transition = Selectable.Transition.None;

            Image plate = go.GetComponent<Image>();
            plate.material = null;
            plate.color = palette[0];

            label.color = palette[3];
            label.fontSize = fontSize;
            label.alignment = TextAnchor.MiddleCenter;
            RectTransform text = label.rectTransform;
            // The label stretches over the whole plate, so centered text sits in the middle at any
            // key size.
            text.anchorMin = Vector2.zero; text.anchorMax = Vector2.one;
            text.pivot = new Vector2(0.5f, 0.5f);
            text.anchoredPosition = text.sizeDelta = Vector2.zero;
        }

        // A dark copy of the panel's own sprite behind its contents, so the game
        // does not show through the window.
        private static void Backdrop(Transform panel)
        {
            Image src = panel.GetComponent<Image>();
            Image scrim = new GameObject("scrim", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            scrim.transform.SetParent(panel, false);
            // First sibling draws behind everything else in the panel.
            scrim.transform.SetAsFirstSibling();
            scrim.rectTransform.anchorMin = Vector2.zero; scrim.rectTransform.anchorMax = Vector2.one;
            scrim.rectTransform.anchoredPosition = scrim.rectTransform.sizeDelta = Vector2.zero;
            // The same sprite and type give the scrim the panel's shape.
            scrim.sprite = src.sprite; scrim.type = src.type;
            scrim.color = Scrim;
            scrim.raycastTarget = false;
        }

        // A flat panel of our own, placed and tinted.
        private static Image Card(Transform parent, Vector2 pos, Vector2 size, Color color)
        {
            Image card = new GameObject("card", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            card.transform.SetParent(parent, false);
            Place(card.rectTransform, pos, size);
            card.color = color;
            // Not a raycast target, so it takes no clicks.
            card.raycastTarget = false;
            return card;
        }

        // Anchor and pivot top left, then position and size.
        private static void Place(RectTransform rt, Vector2 pos, Vector2 size)
        {
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            // Scale reset to 1 so the given size is the drawn size.
            rt.localScale = Vector3.one;
        }

        // Localizers on cloned objects would overwrite the texts we set.
        private static void StripLocalizers(GameObject go)
        {
            // Inactive children are included, so hidden parts of a clone lose theirs too.
            foreach (Localizer l in go.GetComponentsInChildren<Localizer>(true)) DestroyImmediate(l);
        }
    }
}
