/*
 * A settings window drawn each frame with Unity IMGUI: Draw shows a draggable window whose
 * contents edit the static Settings values, save them on each change and report the change key
 * through the switchChanged callback. The caller decides when the window opens and closes and must
 * call Draw every GUI pass. Step and timing fields are edited as text buffers that Open loads from
 * Settings, and ApplySteps parses and checks all of them before anything is stored. A flag-guarded
 * input lock is taken while the mouse is over the window, and Unlock, Close and Destroy release
 * it.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace SlowMoImpacts
{
    // The settings window. It opens from the launcher button, and clicking the button while it is open
    // closes it again. While the mouse is over it, it locks the flight controls through
    // InputLockManager, so typing in its fields and clicking its buttons do not also drive the craft.
    //
    // Inside the window every slow-motion setting is changeable in one place, and the trigger pair
    // (at contact / before impact) carries its badge icons.
    internal sealed class SettingsWindow
    {
        internal const string Title = "Slow-motion Impacts";

        // A stable window id.
        private const int WindowId = 1397573937;

        // Identifies this window's input lock.
        private const string LockId = "SlowMoImpacts_window";

        private const float Width = 340f;

        private const string ToggleLabel = " Slow-motion Impacts ON";
        private const string ReportLabel = " Impact report in messages";
        private const string AutoEndLabel = " End slow motion by itself";

        // Shown when a watch switch would turn off the last one left.
        private const string LastWatchNote = "At least one must stay on.";

        /// <summary>
        /// How long, in real seconds, a status note replaces the status line.
        /// </summary>
        private const float NoteSeconds = 3f;

        // The badge image names, loaded through the launcher button's loader.
        private static readonly string[] BadgeNames = new[] { "slowmo-on-predict-24", "slowmo-on-contact-24" };
        /// <summary>
        /// Shared by every instance and loaded once; a null entry stays null, and that trigger
        /// button shows text only.
        /// </summary>
        private static Texture2D[] badges;

        /// <summary>
        /// Called each pass for the status line while no note is showing; a null callback shows an
        /// empty line.
        /// </summary>
        private readonly Func<string> describeStatus;
        /// <summary>
        /// Told a short key ("enabled", "report", "autoend", "mode", "watch") after a switch change
        /// has been saved.
        /// </summary>
        private readonly Action<string> onSwitchChanged;
        private Rect rect;
        private bool open;
        private bool locked;
        /// <summary>
        /// Set when a drawn pass moves the window, so Close knows whether to store the new
        /// position.
        /// </summary>
        private bool moved;
        /// <summary>
        /// Set by the close button inside the window callback and acted on in Draw after the window
        /// call returns.
        /// </summary>
        private bool closeRequested;
        /// <summary>
        /// Text buffers for the editable values, kept across frames because IMGUI text fields hold
        /// no state of their own.
        /// </summary>
        private string step1Text = "";
        private string step2Text = "";
        private string step3Text = "";
        private string lookText = "";
        private string afterText = "";
        private string stepNote = "";
        private Color stepNoteColor = SavedColor;
        private string statusNote = "";
        /// <summary>
        /// Real-time deadline for statusNote; -1 means no note is showing at the start.
        /// </summary>
        private float statusNoteUntil = -1f;
        private GUIStyle noteStyle;
        private GUIStyle hintStyle;
        private GUIStyle closeStyle;
        private GUIStyle selectedStyle;
        private GUIStyle otherStyle;
        private GUIStyle watchOnStyle;
        private GUIStyle watchOffStyle;

        // Text and note colours.
        private static readonly Color SelectedText = new Color(1f, 0.824f, 0.29f, 1f);
        private static readonly Color OtherText = new Color(0.62f, 0.62f, 0.62f, 1f);
        private static readonly Color SavedColor = new Color(0.45f, 0.9f, 0.45f, 1f);
        private static readonly Color DefaultsColor = new Color(0.78f, 0.9f, 0.3f, 1f);
        private static readonly Color NotSavedColor = new Color(1f, 0.47f, 0.25f, 1f);

        // One-pixel separator texture; IMGUI has no built-in ruler.
        private static Texture2D lineTexture;

        internal SettingsWindow(Func<string> stateText, Action<string> switchChanged)
        {
            describeStatus = stateText;
            onSwitchChanged = switchChanged;
        }

        internal bool IsOpen { get { return open; } }

        // Clicking the button opens the window, and clicking it again closes it.
        internal void Toggle()
        {
            if (open)
            {
                Close("button");
                return;
            }
            Open();
        }

        internal void Open()
        {
            // The saved position is used only if it lies within the screen, with 50 pixels of
            // margin at the right and bottom edges.
            float x = Settings.WindowX;
            float y = Settings.WindowY;

            // Never reuse a place that is off screen; reset rather than guess.
            if (x < 0 || y < 0 || x > Screen.width - 50 || y > Screen.height - 50)
            {
                // Example: on a 1920x1080 screen a saved x of 1900 is past 1870, so the window
                // centres at x = (1920 - 340) / 2 = 790 and y = 1080 / 4 = 270.
                x = (Screen.width - Width) / 2f;
                y = Screen.height / 4f;
            }

            // A height of 10 is only a start; GUILayout.Window grows the rect to fit the laid-out
            // contents.
            rect = new Rect(x, y, Width, 10);
            open = true;
            moved = false;
            closeRequested = false;
            // Reloading the buffers on each open drops any edits that were not applied before the
            // last close.
            step1Text = Settings.FormatRate(Settings.Rate1);
            step2Text = Settings.FormatRate(Settings.Rate2);
            step3Text = Settings.FormatRate(Settings.Rate3);
            lookText = Settings.FormatRate(Settings.LookAheadSeconds);
            afterText = Settings.FormatRate(Settings.AutoEndSeconds);
            stepNote = "";
            Log.Info("window: open");
        }

        internal void Close(string reason)
        {
            // Repeated closes do nothing, so Destroy and the button can both call it.
            if (!open) return;
            open = false;
            closeRequested = false;
            Unlock();

            // Save the position on close rather than per frame of dragging.
            if (moved)
            {
                Settings.WindowX = rect.x;
                Settings.WindowY = rect.y;
                Settings.Save("window moved");
                moved = false;
            }
            Log.Info("window: closed reason=" + reason);
        }

        internal void Draw()
        {
            if (!open)
            {
                // Drops a lock that may still be held once the window is shut.
                Unlock();
                return;
            }

            // Take the game's skin so the window matches it, and restore the previous one afterwards
            // so we never leave someone else's skin active.
            GUISkin previous = GUI.skin;
            GUI.skin = HighLogic.Skin;
            // Runs after the skin swap, so new styles copy the game's skin rather than the default
            // one.
            EnsureStyles();

            Rect before = rect;
            // The returned rect carries any drag made this pass and the height the layout needed.
            rect = GUILayout.Window(WindowId, rect, DrawContents, Title,
                GUILayout.Width(Width));
            GUI.skin = previous;

            // Only the position counts as a move; a change of height from layout does not mark a
            // save.
            if (rect.x != before.x || rect.y != before.y)
            {
                moved = true;
            }
            if (closeRequested)
            {
                // Closing here, rather than inside DrawContents, keeps state changes out of the
                // window callback.
                Close("x");
                return;
            }

            // Lock the controls while the mouse is over the window, so clicks and typing do not
            // reach the craft behind it.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (rect.Contains(mouse)) Lock(); else Unlock();
        }

        internal void Destroy()
        {
            Close("scene");
            // Still needed when the window was already shut, because Close returns early and does
            // not unlock then.
            Unlock();
        }

        private void EnsureStyles()
        {
            if (hintStyle == null)
            {
                hintStyle = new GUIStyle(GUI.skin.label);
                hintStyle.wordWrap = true;
                hintStyle.normal.textColor = new Color(0.72f, 0.72f, 0.72f, 1f);
            }
            if (noteStyle == null)
            {
                noteStyle = new GUIStyle(GUI.skin.label);
                noteStyle.wordWrap = true;
                noteStyle.fontStyle = FontStyle.Bold;
            }
            if (closeStyle == null)
            {
                closeStyle = new GUIStyle(GUI.skin.button);
                closeStyle.padding = new RectOffset(0, 0, 0, 0);
                closeStyle.alignment = TextAnchor.MiddleCenter;
            }
            if (selectedStyle == null)
            {
                // The selected and other styles are made together under one check, and the watch
                // styles below copy them, so this block must run first.
                selectedStyle = new GUIStyle(GUI.skin.button);
                selectedStyle.imagePosition = ImagePosition.ImageLeft;
                selectedStyle.fontStyle = FontStyle.Bold;
                selectedStyle.normal.textColor = SelectedText;
                selectedStyle.hover.textColor = SelectedText;
                selectedStyle.active.textColor = SelectedText;
                otherStyle = new GUIStyle(GUI.skin.button);
                otherStyle.imagePosition = ImagePosition.ImageLeft;
                otherStyle.normal.textColor = OtherText;
            }
            if (watchOnStyle == null)
            {
                watchOnStyle = new GUIStyle(selectedStyle);
                watchOnStyle.fontSize = 11;
                watchOnStyle.padding = new RectOffset(2, 2, 3, 3);
                watchOffStyle = new GUIStyle(otherStyle);
                watchOffStyle.fontSize = 11;
                watchOffStyle.padding = new RectOffset(2, 2, 3, 3);
            }
            // LoadPng reports the path it tried through its out value, which goes only into the
            // log when a badge is missing.
            if (badges == null)
            {
                badges = new Texture2D[BadgeNames.Length];
                for (int i = 0; i < BadgeNames.Length; i++)
                {
                    string used;
                    badges[i] = LauncherButton.LoadPng(BadgeNames[i], out used);
                    if (badges[i] == null)
                    {
                        Log.Info("window: badge " + BadgeNames[i] + ".png missing or unreadable at "
                            + used + ", using text only");
                    }
                }
            }
            if (lineTexture == null)
            {
                // A single half-transparent grey pixel, stretched over the separator rect when
                // drawn.
                lineTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false);
                lineTexture.SetPixel(0, 0, new Color(0.6f, 0.6f, 0.6f, 0.45f));
                lineTexture.Apply();
            }
        }

        private void DrawContents(int id)
        {
            // Exceptions thrown while drawing are logged here, so a fault inside the window
            // callback only logs and does not leave the pass.
            try
            {
                // Placed by absolute coordinates in the window's top-right corner, outside the
                // layout; it only sets a flag.
                if (GUI.Button(new Rect(rect.width - 25, 3, 20, 18), "x", closeStyle))
                {
                    closeRequested = true;
                }

                GUILayout.BeginVertical();
                // realtimeSinceStartup is not slowed by Time.timeScale, so a note lasts three real
                // seconds even during slow motion.
                GUILayout.Label(statusNote.Length > 0 && Time.realtimeSinceStartup < statusNoteUntil
                    ? statusNote : (describeStatus == null ? "" : describeStatus()));
                Separator();
                bool enabled = GUILayout.Toggle(Settings.Enabled, ToggleLabel);
                // Each switch saves and notifies only when the value differs from Settings, so
                // passes without a click write nothing.
                if (enabled != Settings.Enabled)
                {
                    Settings.Enabled = enabled;
                    Settings.Save("enabled from window");
                    if (onSwitchChanged != null) onSwitchChanged("enabled");
                }

                GUILayout.BeginHorizontal();
                GUILayout.Label("Trigger:", GUILayout.Width(58));
                // Badge 1 is the contact image and badge 0 the predict image, matching the order
                // of BadgeNames.
                ModeButton(false, " At contact", 1);
                ModeButton(true, " Before impact", 0);
                GUILayout.EndHorizontal();

                GUILayout.Label("Watch:");
                GUILayout.BeginHorizontal();
                WatchButton(0, "Ground");
                WatchButton(1, "Water");
                WatchButton(2, "Craft");
                WatchButton(3, "Kerbals");
                WatchButton(4, "Part loss");
                GUILayout.EndHorizontal();

                bool report = GUILayout.Toggle(Settings.ReportMessages, ReportLabel);
                if (report != Settings.ReportMessages)
                {
                    Settings.ReportMessages = report;
                    Settings.Save("report from window");
                    if (onSwitchChanged != null) onSwitchChanged("report");
                }

                bool autoEnd = GUILayout.Toggle(Settings.AutoEnd, AutoEndLabel);
                if (autoEnd != Settings.AutoEnd)
                {
                    Settings.AutoEnd = autoEnd;
                    Settings.Save("auto-end from window");
                    if (onSwitchChanged != null) onSwitchChanged("autoend");
                }
                Separator();

                // The speeds and the look-ahead, all changeable on the fly. Edit, then Apply; the
                // saved values are used from the next start. Out-of-range values are refused by
                // Apply rather than saved.
                GUILayout.Label("Slow-motion steps");
                step1Text = StepRow("Step 1", step1Text, "x");
                step2Text = StepRow("Step 2", step2Text, "x");
                step3Text = StepRow("Step 3 (impact)", step3Text, "x");
                lookText = StepRow("Look-ahead", lookText, "game s");
                afterText = StepRow("Auto-end after", afterText, "game s");
                GUILayout.Space(2);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Apply")) ApplySteps();
                if (GUILayout.Button("Defaults")) ResetSteps();
                GUILayout.EndHorizontal();
                // One note style serves all three outcomes, so its colour is set each pass just
                // before the label is drawn.
                noteStyle.normal.textColor = stepNoteColor;
                GUILayout.Label(stepNote, noteStyle);
                Separator();

                GUILayout.Label("Keep mouse on window while typing.", hintStyle);
                // Formatted through the same FormatRate as the fields, so the hint matches their
                // number format.
                GUILayout.Label("Min " + Settings.FormatRate(Settings.MinRate)
                    + "x. Below 0.1x, weak joints may snap.", hintStyle);
                GUILayout.Label("Back to 1x ends slow motion.", hintStyle);
                GUILayout.EndVertical();

                // Called last, so the buttons and fields above take their clicks before the rest
                // of the window becomes a drag handle.
                GUI.DragWindow();
            }
            catch (Exception ex)
            {
                Log.Error("SettingsWindow.DrawContents", ex);
            }
        }

        private void ModeButton(bool predict, string text, int badge)
        {
            // The button for the current mode gets the selected style, whether or not the feature
            // is on.
            bool on = Settings.TriggerBeforeImpact == predict;
            Texture2D icon = badges != null ? badges[badge] : null;
            // With an icon the leading space separates text from image; without one the text is
            // trimmed.
            GUIContent content = icon != null ? new GUIContent(text, icon) : new GUIContent(text.Trim());
            if (!GUILayout.Button(content, on ? selectedStyle : otherStyle, GUILayout.Height(30)))
            {
                return;
            }
            bool changed = false;
            string reason = "";
            if (Settings.TriggerBeforeImpact != predict)
            {
                Settings.TriggerBeforeImpact = predict;
                changed = true;
                reason = "mode from window";
            }
            // Choosing a trigger also switches the feature on. Example: before-impact mode while
            // off, click "At contact": both change and the reason is "mode and enabled from
            // window".
            if (!Settings.Enabled)
            {
                Settings.Enabled = true;
                reason = changed ? "mode and enabled from window" : "enabled from window";
                changed = true;
            }
            // Clicking the already selected mode while enabled saves nothing and sends no notice.
            if (!changed) return;
            Settings.Save(reason);
            // The key is "mode" even when only Enabled changed.
            if (onSwitchChanged != null) onSwitchChanged("mode");
        }

        private static bool WatchValue(int which)
        {
            // Indices 0 to 3 pick a target; any other index, including 4, means part loss.
            // SetWatch uses the same mapping.
            switch (which)
            {
                case 0: return Settings.WatchGround;
                case 1: return Settings.WatchWater;
                case 2: return Settings.WatchCraft;
                case 3: return Settings.WatchKerbals;
                default: return Settings.WatchPartLoss;
            }
        }

        private static void SetWatch(int which, bool value)
        {
            switch (which)
            {
                case 0: Settings.WatchGround = value; break;
                case 1: Settings.WatchWater = value; break;
                case 2: Settings.WatchCraft = value; break;
                case 3: Settings.WatchKerbals = value; break;
                default: Settings.WatchPartLoss = value; break;
            }
        }

        private void WatchButton(int which, string text)
        {
            bool on = WatchValue(which);
            if (!GUILayout.Button(text, on ? watchOnStyle : watchOffStyle,
                GUILayout.Height(24), GUILayout.ExpandWidth(true))) return;

            // Turning off is tried first and undone if it left nothing watched, using AnyWatch on
            // the real settings rather than counting here.
            if (on)
            {
                SetWatch(which, false);
                if (!Settings.AnyWatch)
                {
                    // Refuse to end with nothing watched. Put it back and say so.
                    SetWatch(which, true);
                    statusNote = LastWatchNote;
                    statusNoteUntil = Time.realtimeSinceStartup + NoteSeconds;
                    Log.Info("watch: kept " + text + " on (at least one must stay on)");
                    return;
                }
            }
            else
            {
                SetWatch(which, true);
            }
            Settings.Save("watch from window");
            if (onSwitchChanged != null) onSwitchChanged("watch");
        }

        // One row of the steps: a fixed label, a small text box of its own width, and the unit to
        // the right. FlexibleSpace then keeps the text box and the unit together on the left.
        private string StepRow(string label, string text, string unit)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(120));
            // The field takes at most 8 characters; the caller stores the returned text back into
            // its buffer so the edit lasts to the next pass.
            string next = GUILayout.TextField(text ?? "", 8, GUILayout.Width(70));
            GUILayout.Label(unit);
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            return next;
        }

        private void ApplySteps()
        {
            float rate1, rate2, rate3, lookAhead, after;
            // All five fields must parse before any range check; one bad field rejects the whole
            // Apply.
            if (!ParseStep(step1Text, out rate1) || !ParseStep(step2Text, out rate2) || !ParseStep(step3Text, out rate3)
                || !ParseStep(lookText, out lookAhead) || !ParseStep(afterText, out after))
            {
                stepNote = "Not saved: every field must be a number such as 0.25.";
                stepNoteColor = NotSavedColor;
                Log.Info("steps: rejected not a number");
                return;
            }

            string problem;
            // The three rates are checked by ValidSteps, and its problem text goes into the note.
            if (!Settings.ValidSteps(rate1, rate2, rate3, out problem))
            {
                stepNote = "Not saved: " + problem + ".";
                stepNoteColor = NotSavedColor;
                Log.Info("steps: rejected " + problem);
                return;
            }
            // Both bounds are inclusive: 0.2 and 10 pass, 0.1 is refused.
            if (lookAhead < Settings.MinLookAhead || lookAhead > Settings.MaxLookAhead)
            {
                problem = "look-ahead must be " + Settings.FormatRate(Settings.MinLookAhead) + " to "
                    + Settings.FormatRate(Settings.MaxLookAhead) + " s";
                stepNote = "Not saved: " + problem + ".";
                stepNoteColor = NotSavedColor;
                Log.Info("steps: rejected " + problem);
                return;
            }
            if (after < Settings.MinAutoEndSeconds || after > Settings.MaxAutoEndSeconds)
            {
                problem = "auto-end must be " + Settings.FormatRate(Settings.MinAutoEndSeconds) + " to "
                    + Settings.FormatRate(Settings.MaxAutoEndSeconds) + " s";
                stepNote = "Not saved: " + problem + ".";
                stepNoteColor = NotSavedColor;
                Log.Info("steps: rejected " + problem);
                return;
            }

            // Settings change only after every check has passed, so a refused Apply leaves all
            // five values as they were.
            Settings.Rate1 = rate1;
            Settings.Rate2 = rate2;
            Settings.Rate3 = rate3;
            Settings.LookAheadSeconds = lookAhead;
            Settings.AutoEndSeconds = after;

            // Re-format so the fields show exactly what was saved.
            step1Text = Settings.FormatRate(rate1);
            step2Text = Settings.FormatRate(rate2);
            step3Text = Settings.FormatRate(rate3);
            lookText = Settings.FormatRate(lookAhead);
            afterText = Settings.FormatRate(after);
            stepNote = "Saved. Used from the next slow-motion start.";
            stepNoteColor = SavedColor;
            Log.Info("steps: applied " + Settings.StepsText);
            Settings.Save("steps");
        }

        private void ResetSteps()
        {
            // Defaults are written straight in without ValidSteps, replace any unapplied edits in
            // the fields and are saved at once, with no Apply needed.
            Settings.Rate1 = Settings.DefaultRate1;
            Settings.Rate2 = Settings.DefaultRate2;
            Settings.Rate3 = Settings.DefaultRate3;
            Settings.LookAheadSeconds = Settings.DefaultLookAhead;
            Settings.AutoEndSeconds = Settings.DefaultAutoEndSeconds;
            step1Text = Settings.FormatRate(Settings.Rate1);
            step2Text = Settings.FormatRate(Settings.Rate2);
            step3Text = Settings.FormatRate(Settings.Rate3);
            lookText = Settings.FormatRate(Settings.LookAheadSeconds);
            afterText = Settings.FormatRate(Settings.AutoEndSeconds);
            stepNote = "Defaults restored and saved.";
            stepNoteColor = DefaultsColor;
            Log.Info("steps: reset to defaults");
            Settings.Save("steps defaults");
        }

        // A decimal number typed by the player. A comma is read as a decimal point, and
        // InvariantCulture is used so the result does not depend on the system locale.
        private static bool ParseStep(string text, out float value)
        {
            value = 0f;
            if (string.IsNullOrEmpty(text)) return false;
            // Example: " 0,25 " becomes "0.25" and parses to 0.25; "1,5" becomes "1.5".
            // NumberStyles.Float allows a sign and an exponent but no thousands separator.
            string trimmed = text.Trim().Replace(',', '.');
            return float.TryParse(trimmed, NumberStyles.Float,
                CultureInfo.InvariantCulture, out value) && !float.IsNaN(value);
        }

        private static void Separator()
        {
            GUILayout.Space(6);
            // The 1-pixel rect is reserved on every event so layout stays the same between passes;
            // it is painted only on Repaint.
            Rect rule = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
            if (Event.current.type == EventType.Repaint && lineTexture != null)
            {
                GUI.DrawTexture(rule, lineTexture);
            }
            GUILayout.Space(6);
        }

        private void Lock()
        {
            // The flag makes repeated calls each frame cheap and keeps the lock from being set
            // twice under the same id.
            if (!locked)
            {
                InputLockManager.SetControlLock(WindowController.LockMask, LockId);
                locked = true;
            }
        }

        private void Unlock()
        {
            // Removing by LockId touches only this window's lock.
            if (locked)
            {
                InputLockManager.RemoveControlLock(LockId);
                locked = false;
            }
        }
    }
}
