/*
 * Manages the mod's application-launcher button. It adds the button when the launcher becomes
 * ready, removes it when the launcher is torn down, swaps among three icons for the mod state and
 * draws its own hover tooltip. Start subscribes to the launcher events and Destroy unsubscribes
 * and removes the button, so the two calls belong together. Clicks go to the actions passed to the
 * constructor. DrawTooltip runs from OnGUI and reads the hover state that the launcher callbacks
 * set. Icons load lazily into a shared static array, with generated squares for files that cannot
 * be read.
 */
using System;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;

namespace SlowMoImpacts
{
    /// <summary>
    /// The mod's button in the application launcher, with three icons: off, on and predicting
    /// impacts, and on and reacting at contact.
    /// </summary>
    internal sealed class LauncherButton
    {
        // flight and map view
        const ApplicationLauncher.AppScenes Scenes =
            ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW;

        /// <summary>
        /// File names without ".png", looked up by LoadPng; the order must match the index SetState
        /// computes.
        /// </summary>
        static readonly string[] IconNames = {
            "slowmo-off",           // 0: mod off
            "slowmo-on-predict",    // 1: mod on, predicts impacts
            "slowmo-on-contact",    // 2: mod on, reacts on contact
        };

        /// <summary>
        /// Once filled, a fallback square stays in use for that slot even if the PNG appears later.
        /// </summary>
        static Texture2D[] icons;  // loaded once, shared by all instances

        const string TooltipText =
            "<color=#ffd24a><b>Slow-motion Impacts</b></color>\n" +
            "Left-click to Toggle\n" +
            "Right-click for Settings";

        const float HoverRadius = 60f; // px, leaving this circle closes the tooltip

        readonly Action onLeftClick;
        readonly Action onRightClick;

        ApplicationLauncherButton button;
        /// <summary>
        /// -1 means no button or unknown texture, so the next SetState always sets one.
        /// </summary>
        int shownIcon = -1;
        /// <summary>
        /// Set by OnHover and cleared by OnHoverOut, RemoveButton or leaving the hover circle.
        /// </summary>
        bool hovering;
        /// <summary>
        /// Mouse position in screen pixels with the origin at bottom-left, as Input.mousePosition
        /// reports it.
        /// </summary>
        Vector2 hoverStart;
        /// <summary>
        /// Limits the tooltip log line to the first showing for this instance.
        /// </summary>
        bool tooltipLogged;
        /// <summary>
        /// Built on the first draw from the game skin's box style and reused after that.
        /// </summary>
        GUIStyle tooltipStyle;

        internal LauncherButton(Action leftClick, Action rightClick)
        {
            onLeftClick = leftClick;
            onRightClick = rightClick;
        }

        /// <summary>
        /// Subscribes first, then adds the button directly if the launcher is already ready. The
        /// button check in OnLauncherReady keeps a later ready event from adding a second button.
        /// </summary>
        internal void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Add(OnLauncherUnreadifying);
            if (ApplicationLauncher.Ready)
            {
                OnLauncherReady();  // in case the event was missed
            }
        }

        /// <summary>
        /// Unsubscribes before removing, so no ready event can add a new button after this.
        /// </summary>
        internal void Destroy()
        {
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            GameEvents.onGUIApplicationLauncherUnreadifying.Remove(OnLauncherUnreadifying);
            RemoveButton();
        }

        /// <summary>Icon for the current mod state; safe to call every frame.</summary>
        internal void SetState(bool enabled, bool predict)
        {
            try
            {
                if (button == null) { return; }
                // A disabled mod gives 0 whatever predict is; enabled gives 1 when predicting and
                // 2 on contact.
                var index = !enabled ? 0 : (predict ? 1 : 2);
                // Only changes the texture when the index differs, so a call every frame costs
                // just a comparison.
                if (index == shownIcon) { return; }
                button.SetTexture(Icon(index));
                shownIcon = index;
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.SetState", e);
            }
        }

        void OnLauncherReady()
        {
            try
            {
                // Skips when a button already exists, so repeated ready events add only one
                // button.
                if (button != null || ApplicationLauncher.Instance == null) { return; }
                button = ApplicationLauncher.Instance.AddModApplication(
                    OnTrue, // left-click toggle
                    OnFalse,
                    OnHover,
                    OnHoverOut,                     // the tooltip is drawn by DrawTooltip
                    Nothing,
                    Nothing,
                    Scenes,
                    Icon(0));
                if (button == null) { Log.Info("button: not added (launcher returned null)"); return; }
                // Right click has its own callback, separate from the toggle pair.
                button.onRightClick = OnRightClick;
                // The button was created with Icon(0), so the shown index is 0.
                shownIcon = 0;
                Log.Info("button: added scene=" + HighLogic.LoadedScene);
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.OnLauncherReady", e);
            }
        }

        void OnLauncherUnreadifying(GameScenes scene)
        {
            try { RemoveButton(); }
            catch (Exception e) { Log.Error("LauncherButton.OnLauncherUnreadifying", e); }
        }

        /// <summary>
        /// The fields are reset even if removal throws, so a later ready event can add a fresh
        /// button.
        /// </summary>
        void RemoveButton()
        {
            try
            {
                if (button != null && ApplicationLauncher.Instance != null)
                {
                    ApplicationLauncher.Instance.RemoveModApplication(button);
                    Log.Info("button: removed scene=" + HighLogic.LoadedScene);
                }
            }
            catch (Exception e) { Log.Error("LauncherButton.RemoveButton", e); }
            button = null;
            shownIcon = -1;
            hovering = false;
        }

        // A left click turns the button's toggle on and calls OnTrue, which turns it off again
        // right away, so the button never stays highlighted.

        void OnTrue()
        {
            try
            {
                if (button != null) { button.SetFalse(false); }
                if (onLeftClick != null) { onLeftClick(); }
            }
            catch (Exception e) { Log.Error("LauncherButton.OnTrue", e); }
        }

        /// <summary>
        /// Nothing to do: OnTrue resets the toggle itself.
        /// </summary>
        void OnFalse()
        {
        }

        void OnRightClick()
        {
            try
            {
                if (onRightClick != null) { onRightClick(); }
            }
            catch (Exception e) { Log.Error("LauncherButton.OnRightClick", e); }
        }

        void OnHover()
        {
            try
            {
                hovering = true;
                // The centre of the circle that DrawTooltip checks.
                hoverStart = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
            }
            catch (Exception e) { Log.Error("LauncherButton.OnHover", e); }
        }

        void OnHoverOut()
        {
            try { hovering = false; }
            catch (Exception e) { Log.Error("LauncherButton.OnHoverOut", e); }
        }

        /// <summary>
        /// Called every OnGUI: draws the tooltip while the button is hovered and the mouse
        /// stays inside a small circle around where the hover began.
        /// </summary>
        internal void DrawTooltip()
        {
            try
            {
                // Nothing is drawn without a hover or without a button.
                if (!hovering || button == null) { return; }

                var now = new Vector2(Input.mousePosition.x, Input.mousePosition.y);
                // Hovering at (100, 40) and moving to (170, 40) is 70 px from the start, past the
                // 60 px radius, so the tooltip stays hidden until the launcher reports a new
                // hover.
                if ((now - hoverStart).magnitude > HoverRadius)
                {
                    hovering = false;
                    return;
                }

                if (tooltipStyle == null)
                {
                    tooltipStyle = new GUIStyle(HighLogic.Skin.box);
                    tooltipStyle.richText = true;
                    tooltipStyle.wordWrap = false;
                    tooltipStyle.alignment = TextAnchor.UpperLeft;
                    tooltipStyle.normal.textColor = new Color(0.85f, 0.85f, 0.85f, 1f);
                }

                var content = new GUIContent(TooltipText);
                var size = tooltipStyle.CalcSize(content);

                // Input y runs up from the bottom and GUI y runs down from the top, hence
                // Screen.height minus now.y.
                var y = Screen.height - now.y;
                // Centres the box on the mouse and keeps it 4 px from the side edges; Mathf.Max
                // keeps the upper bound at least 4 when the box is wider than the screen.
                var x = Mathf.Clamp(now.x - size.x / 2f, 4f, Mathf.Max(4f, Screen.width - size.x - 4f));

                // above the mouse in the lower half of the screen, below it otherwise
                y = y > Screen.height / 2f
                    ? y - size.y - 16f
                    : y + 24f;
                // On a 1080 px screen, a mouse near the bottom (GUI y 1050) puts the box above it
                // at 1050 minus its height minus 16, then the clamp keeps it 4 px inside the
                // screen.
                y = Mathf.Clamp(y, 4f, Mathf.Max(4f, Screen.height - size.y - 4f));

                GUI.Box(new Rect(x, y, size.x, size.y), content, tooltipStyle);
                if (!tooltipLogged)
                {
                    tooltipLogged = true;
                    Log.Info("button: tooltip shown scene=" + HighLogic.LoadedScene);
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.DrawTooltip", e);
            }
        }

        static void Nothing() { }

        /// <summary>
        /// Loads all three icons on the first call, so each missing file gets its own fallback.
        /// index must be 0 to 2.
        /// </summary>
        static Texture2D Icon(int index)
        {
            if (icons == null)
            {
                icons = new Texture2D[IconNames.Length];
                for (var i = 0; i < IconNames.Length; i++)
                {
                    icons[i] = LoadIcon(IconNames[i], i);
                }
            }
            return icons[index];
        }

        /// <summary>
        /// The PNG from GameData/SlowMoImpacts/Icons/<paramref name="name"/>.png,
        /// or a plain square if the file is missing or unreadable.
        /// </summary>
        static Texture2D LoadIcon(string name, int index)
        {
            string path;
            var texture = LoadPng(name, out path);
            if (texture != null)
            {
                return texture;
            }

            Log.Info("button: icon " + name + ".png missing or unreadable at " + path + ", using a plain square");
            return Fallback(index);
        }

        /// <summary>
        /// The PNG at GameData/SlowMoImpacts/Icons/<paramref name="name"/>.png, or null when the
        /// file is missing or unreadable; <paramref name="path"/> is set either way so the
        /// fallback can say where it looked.
        /// </summary>
        internal static Texture2D LoadPng(string name, out string path)
        {
            // Resolved from the game root, the same folder tree Settings uses for its file.
            path = Path.Combine(
                Path.Combine(
                    Path.Combine(Path.Combine(KSPUtil.ApplicationRootPath, "GameData"), "SlowMoImpacts"),
                    "Icons"),
                name + ".png");

            try
            {
                if (File.Exists(path))
                {
                    // A 2x2 placeholder: Unity's LoadImage resizes it to the PNG's dimensions.
                    var texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
                    // A false return (bytes not a valid image) falls through to null, like a
                    // missing file.
                    if (ImageConversion.LoadImage(texture, File.ReadAllBytes(path)))
                    {
                        texture.filterMode = FilterMode.Bilinear;
                        texture.wrapMode = TextureWrapMode.Clamp;
                        return texture;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Error("LauncherButton.LoadPng", e);
            }
            return null;
        }

        /// <summary>
        /// A 38x38 square with a 4 px frame in the state colour around a 30x30 fill. Index 2 gives
        /// a light fill with a red frame.
        /// </summary>
        static Texture2D Fallback(int index)
        {
            Color background = index == 0
                ? new Color(0.18f, 0.2f, 0.21f, 1f)   // off: dark
                : new Color(0.85f, 0.85f, 0.85f, 1f); // on: light
            Color frame;
            switch (index)
            {
                case 1: frame = new Color(1f, 0.82f, 0.12f, 1f); break;   // predict: yellow
                case 0: frame = new Color(0.5f, 0.5f, 0.5f, 1f); break;   // off: neutral grey
                default: frame = new Color(0.88f, 0.13f, 0.13f, 1f); break; // contact: red
            }

            var texture = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            for (var y = 0; y < 38; y++)
            {
                for (var x = 0; x < 38; x++)
                {
                    // True within 4 px of any edge: x or y below 4, or 34 and above.
                    var border = x < 4 || y < 4 || x >= 38 - 4 || y >= 38 - 4;
                    texture.SetPixel(x, y, border ? frame : background);
                }
            }
            // Apply uploads the SetPixel changes; without it the pixels set here would not show.
            texture.Apply();
            return texture;
        }
    }
}
