/*
 * Stand-in of the host game's toolbar and message list for this plug-in. A caller playing the
 * player clicks and hovers a toolbar button through its Click, RightClick, Hover and HoverOut
 * methods; a posted message is printed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace KSP.UI.Screens
{
    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { FLIGHT = 1, MAPVIEW = 2 }

        public static ApplicationLauncher Instance { get; internal set; }
        public static bool Ready { get; internal set; }

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            // onEnable, onDisable and visibleInScenes are dropped in this stub, so the button
            // shows in every scene, unlike the game, which shows it only in the given scenes.
            var button = new ApplicationLauncherButton(onTrue, onFalse, onHover, onHoverOut) { texture = texture };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { Buttons.Remove(button); }
    }

    /// <summary>A toggle button: a left click turns it on or off and calls onTrue or onFalse.</summary>
    public class ApplicationLauncherButton
    {
        readonly Callback onTrue, onFalse, onHover, onHoverOut;
        bool on;

        public Callback onRightClick;
        public Texture texture;

        internal ApplicationLauncherButton(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut)
        {
            this.onTrue = onTrue;
            this.onFalse = onFalse;
            this.onHover = onHover;
            this.onHoverOut = onHoverOut;
        }

        public void SetTexture(Texture tex) { texture = tex; }

        public void SetFalse(bool makeCall)
        {
            if (!on) { return; }
            on = false;
            if (makeCall) { onFalse(); }
        }

        public void Click()
        {
            on = !on;
            if (on) { onTrue(); } else { onFalse(); }
        }

        public void RightClick() { onRightClick?.Invoke(); }
        public void Hover() { onHover(); }
        public void HoverOut() { onHoverOut(); }
    }

    public class MessageSystemButton
    {
        public enum MessageButtonColor { ORANGE }
        public enum ButtonIcons { FAIL }
    }

    public class MessageSystem
    {
        public static MessageSystem Instance { get; internal set; }

        public class Message
        {
            public readonly string title;
            public readonly string message;

            public Message(string title, string message, MessageSystemButton.MessageButtonColor color, MessageSystemButton.ButtonIcons icon)
            {
                this.title = title;
                this.message = message;
            }
        }

        public void AddMessage(Message message, bool animate)
        {
            // The message is only printed in this stub, where the game adds it to its message
            // list.
            Console.WriteLine("[MESSAGE] " + message.title + "\n" + message.message);
        }
    }
}
