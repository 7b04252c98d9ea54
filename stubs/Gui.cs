/*
 * Stand-in of the engine's textures and immediate-mode GUI for this plug-in. Nothing is rendered:
 * each GUI call adds a line to GUI.Drawn, and a caller playing the player clicks a button or
 * toggle by its label (GUI.Click) or types into the text field that follows a label (GUI.Type);
 * the next pass that draws that control answers it. PNG files are decoded with StbImageSharp.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat { ARGB32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum ImagePosition { ImageLeft }
    public enum EventType { Repaint }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
    }

    public sealed class Texture2D : Texture
    {
        Color[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            // The format and mipChain arguments are ignored; the texture keeps only its size and a
            // pixel array.
            Resize(width, height);
        }

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[w * h];
        }

        public void SetPixel(int x, int y, Color color)
        {
            // Coordinates outside the texture are dropped, while Unity clamps or repeats them
            // according to the wrap mode.
            if (x >= 0 && y >= 0 && x < width && y < height) { pixels[y * width + x] = color; }
        }

        // Nothing to upload without a renderer.
        public void Apply()
        {
        }
    }

    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Resize(image.Width, image.Height);
            for (var i = 0; i < image.Width * image.Height; i++)
            {
                var p = i * 4;
                // Image rows run top down, texture rows bottom up.
                tex.SetPixel(i % image.Width, image.Height - 1 - i / image.Width, new Color(
                    image.Data[p] / 255f, image.Data[p + 1] / 255f, image.Data[p + 2] / 255f, image.Data[p + 3] / 255f));
            }
            return true;
        }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public RectOffset padding = new RectOffset();
        public bool richText;
        public bool wordWrap;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public ImagePosition imagePosition;
        public int fontSize = 14;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal.textColor = other.normal.textColor;
            hover.textColor = other.hover.textColor;
            active.textColor = other.active.textColor;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            richText = other.richText;
            wordWrap = other.wordWrap;
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            imagePosition = other.imagePosition;
            fontSize = other.fontSize;
        }

        // Half the font size a character and 1.2 font sizes a line, rich-text tags left out.
        public Vector2 CalcSize(GUIContent content)
        {
            var text = richText ? Regex.Replace(content.text, "<[^>]*>", "") : content.text;
            var lines = text.Split('\n');
            var longest = 0;
            foreach (var line in lines) { longest = Math.Max(longest, line.Length); }
            return new Vector2(longest * fontSize * 0.5f + padding.left + padding.right,
                lines.Length * fontSize * 1.2f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle box = new GUIStyle();
    }

    public class GUIContent
    {
        public string text;
        public Texture image;

        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
    }

    public sealed class GUILayoutOption
    {
    }

    public class Event
    {
        public static Event current = new Event();
        /// <summary>
        /// The event type is always Repaint, so code that branches on it only ever sees the repaint
        /// pass; Unity also sends layout and input events.
        /// </summary>
        public EventType type = EventType.Repaint;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();

        /// <summary>What the GUI passes of the last frame drew, one line a control.</summary>
        public static readonly List<string> Drawn = new List<string>();

        static string click;
        static string typeAfter;
        static string typed;
        static string lastLabel = "";

        /// <summary>The next button or toggle drawn with this label (spaces trimmed) is clicked.</summary>
        public static void Click(string label) { click = label; }

        /// <summary>The next text field drawn after this label gets the text.</summary>
        public static void Type(string label, string text)
        {
            typeAfter = label;
            typed = text;
        }

        internal static void Label(string text)
        {
            lastLabel = text;
            Drawn.Add("label: " + text);
        }

        internal static bool Pressed(string kind, string text)
        {
            Drawn.Add(kind + ": " + text);
            if (click == null || click != text.Trim()) { return false; }
            click = null;
            return true;
        }

        internal static string Field(string text, int maxLength)
        {
            if (typeAfter != null && typeAfter == lastLabel)
            {
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
                typeAfter = null;
            }
            Drawn.Add("field: " + lastLabel + " = " + text);
            return text;
        }

        public static bool Button(Rect position, string text, GUIStyle style) { return Pressed("button", text); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Drawn.Add("box: " + content.text); }
        /// <summary>
        /// Unlike Unity, this draws and records nothing, so an image adds no line to Drawn and no
        /// height to the window.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        /// <summary>
        /// This is empty, so the window cannot be dragged, while in Unity the window follows the
        /// mouse.
        /// </summary>
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Sizes are ignored: every option is an empty object, so layout widths and heights have no
        /// effect.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption(); }

        // The window grows to fit its rows, at 24 px a row.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUI.Drawn.Add("window: " + text);
            var before = GUI.Drawn.Count;
            func(id);
            screenRect.height = Math.Max(screenRect.height, (GUI.Drawn.Count - before) * 24f);
            return screenRect;
        }

        /// <summary>
        /// The layout groups do nothing, so controls are not arranged and an unbalanced Begin and
        /// End goes unnoticed, where Unity reports a layout error.
        /// </summary>
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void FlexibleSpace() { }
        public static void Space(float pixels) { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Label(text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(text); }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return GUI.Pressed("toggle " + (value ? "on" : "off"), text) ? !value : value;
        }

        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Pressed("button", text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressed("button", text); }
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return GUI.Pressed("button", content.text); }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.Field(text, maxLength); }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// The rectangle is always placed at the origin with the asked size, while Unity reserves
        /// the space in the current layout and returns where it lies.
        /// </summary>
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return new Rect(0f, 0f, width, height); }
    }
}
