using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Palette, text styles and the plain drawing the menu pages are made of. Everything is
    /// drawn with GUI.Label and GUI.DrawTexture, so it runs only inside OnGUI.
    /// </summary>
    public static class MM2MenuArt
    {
        public static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);
        public static readonly Color Ink = new Color(0.025f, 0.13f, 0.15f);
        public static readonly Color Orange = new Color(1f, 0.43f, 0.18f);
        public static readonly Color OrangeDeep = new Color(0.72f, 0.22f, 0.05f);
        public static readonly Color TealDeep = new Color(0.05f, 0.3f, 0.32f);
        public static readonly Color Yellow = new Color(1f, 0.84f, 0.24f);

        static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
        static Font font;
        static bool fontLoaded;
        static Texture2D ring;

        /// <summary>
        /// The menu font from Resources "MM2/UiFont"; null when none ships, which keeps the skin's
        /// font.
        /// </summary>
        public static Font UiFont
        {
            get
            {
                if (!fontLoaded) { font = Resources.Load<Font>("MM2/UiFont"); fontLoaded = true; }
                return font;
            }
        }

        /// <summary>
        /// Styles are cached and shared, so callers copy one before changing it.
        /// </summary>
        public static GUIStyle Text(int fontSize, TextAnchor anchor, bool wordWrap)
        {
            int key = (fontSize * 16 + (int)anchor) * 2 + (wordWrap ? 1 : 0);
            GUIStyle style;
            if (styles.TryGetValue(key, out style)) return style;
            style = new GUIStyle(GUI.skin.label)
            {
                font = UiFont, fontSize = fontSize, alignment = anchor, wordWrap = wordWrap,
                clipping = TextClipping.Overflow, padding = new RectOffset(), margin = new RectOffset()
            };
            style.normal.textColor = Cream;
            styles[key] = style;
            return style;
        }

        /// <summary>
        /// Draws text in the given colour and leaves the shared style as it was.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style, Color color)
        {
            Color prior = style.normal.textColor;
            style.normal.textColor = Paint(color);
            GUI.Label(r, text, style);
            style.normal.textColor = prior;
        }

        /// <summary>
        /// The value a palette colour takes in a GUIStyle. The menu works in gamma space, so it is
        /// the colour itself.
        /// </summary>
        public static Color Paint(Color c) { return c; }

        public static void Fill(Rect r, Color c) { MM2Menu.Fill(r, c); }

        /// <summary>
        /// A rounded rect; a border above zero draws only a ring of that width. Rings (focus,
        /// selection, filled slots) use a white texture of their own named "ring", so the screen
        /// record shows where they are.
        /// </summary>
        public static void Round(Rect r, Color c, float radius, float border = 0f)
        {
            if (border > 0f && ring == null)
            {
                ring = new Texture2D(1, 1, TextureFormat.RGBA32, false) { name = "ring" };
                ring.SetPixel(0, 0, Color.white);
                ring.Apply();
            }
            GUI.DrawTexture(r, border > 0f ? ring : Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, border, radius);
        }

        public static void Image(Rect r, Texture tex, ScaleMode mode, float alpha = 1f)
        {
            if (tex == null) return;
            GUI.DrawTexture(r, tex, mode, true, 0f, new Color(1f, 1f, 1f, alpha), 0f, 0f);
        }

        /// <summary>
        /// Shrinks the rect by amount on every side; a negative amount grows it.
        /// </summary>
        public static Rect Inset(Rect r, float amount)
            => new Rect(r.x + amount, r.y + amount, r.width - 2f * amount, r.height - 2f * amount);

        /// <summary>
        /// Destroys the ring texture. The cached styles and font are dropped with it, so the next
        /// menu builds them afresh.
        /// </summary>
        public static void ReleaseTextures()
        {
            if (ring != null) UnityEngine.Object.Destroy(ring);
            ring = null;
            styles.Clear();
            font = null;
            fontLoaded = false;
        }
    }

    /// <summary>
    /// The menu widgets: buttons, icon buttons, chips, surfaces and the logo.
    /// </summary>
    public static class MM2MenuWidgets
    {
        public enum Tone { Cream, Quiet, Orange }

        static Texture2D gear, close, back;

        // No icon art ships: each icon is a blank placeholder that carries its name.
        public static Texture2D Gear => Icon(ref gear, "gear");
        public static Texture2D Close => Icon(ref close, "close");
        public static Texture2D Back => Icon(ref back, "back");

        static Texture2D Icon(ref Texture2D slot, string name)
        {
            if (slot == null) slot = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
            return slot;
        }

        /// <summary>
        /// A rounded button. Focus draws a yellow ring, selected a cream face with an orange ring,
        /// and a disabled button is faded and never returns true.
        /// </summary>
        public static bool Button(Rect r, string label, int fontSize, Tone tone, bool focused,
            bool enabled = true, bool selected = false)
        {
            float radius = Mathf.Min(24f, r.height * 0.5f);
            if (focused)
                MM2MenuArt.Round(MM2MenuArt.Inset(r, -6f), MM2MenuArt.Yellow, radius + 6f, 4f);
            Color face = tone == Tone.Orange ? MM2MenuArt.Orange
                : tone == Tone.Cream || selected ? MM2MenuArt.Cream : new Color(1f, 1f, 1f, 0.14f);
            Color ink = tone == Tone.Quiet && !selected ? MM2MenuArt.Cream : MM2MenuArt.Ink;
            if (!enabled) { face.a *= 0.45f; ink.a *= 0.55f; }
            MM2MenuArt.Round(r, face, radius);
            if (selected) MM2MenuArt.Round(r, MM2MenuArt.Orange, radius, 4f);
            GUIStyle style = MM2MenuArt.Text(fontSize, TextAnchor.MiddleCenter, false);
            Color priorInk = style.normal.textColor;
            bool priorEnabled = GUI.enabled;
            style.normal.textColor = MM2MenuArt.Paint(ink);
            GUI.enabled = priorEnabled && enabled;
            bool clicked = GUI.Button(r, label, style);
            GUI.enabled = priorEnabled;
            style.normal.textColor = priorInk;
            return clicked && enabled;
        }

        /// <summary>
        /// A round icon with its label beside it. The click area covers both and grows by
        /// touchOutset on every side, so the painted art stays compact.
        /// </summary>
        public static bool IconButton(Rect r, Texture2D icon, string label, int fontSize, bool focused, float touchOutset)
        {
            Rect hit = r;
            if (focused)
                MM2MenuArt.Round(MM2MenuArt.Inset(r, -6f), MM2MenuArt.Yellow, r.height * 0.5f + 6f, 4f);
            MM2MenuArt.Round(r, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, 0.72f), r.height * 0.5f);
            if (icon != null)
                GUI.DrawTexture(MM2MenuArt.Inset(r, r.width * 0.17f), icon, ScaleMode.ScaleToFit, true, 0f, MM2MenuArt.Cream, 0f, 0f);
            if (!string.IsNullOrEmpty(label))
            {
                GUIStyle style = MM2MenuArt.Text(fontSize, TextAnchor.MiddleLeft, false);
                Rect text = new Rect(r.xMax + 16f, r.y, style.CalcSize(new GUIContent(label)).x, r.height);
                MM2MenuArt.Label(text, label, style, MM2MenuArt.Cream);
                hit.xMax = text.xMax;
            }
            return GUI.Button(MM2MenuArt.Inset(hit, -touchOutset), GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// No logo art ships, so the name is set in cream type the logo's height.
        /// </summary>
        public static void Logo(float x, float y, float height)
        {
            MM2MenuArt.Label(new Rect(x, y, height * 6f, height), "Moon Mail 2",
                MM2MenuArt.Text(Mathf.RoundToInt(height * 0.7f), TextAnchor.MiddleLeft, false), MM2MenuArt.Cream);
        }

        public static void Surface(Rect r, float radius, float alpha)
        {
            MM2MenuArt.Round(r, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, alpha), radius);
        }

        /// <summary>
        /// A pill label 13 wider than its text on each side, with its top-left at (x, y).
        /// </summary>
        public static void Chip(float x, float y, string text, Color fill, Color ink, int fontSize)
        {
            GUIStyle style = MM2MenuArt.Text(fontSize, TextAnchor.MiddleCenter, false);
            Rect r = new Rect(x, y, style.CalcSize(new GUIContent(text)).x + 26f, fontSize + 16f);
            MM2MenuArt.Round(r, fill, r.height * 0.5f);
            MM2MenuArt.Label(r, text, style, ink);
        }

        public static void ReleaseTextures()
        {
            foreach (Texture2D icon in new[] { gear, close, back })
                if (icon != null) UnityEngine.Object.Destroy(icon);
            gear = close = back = null;
        }
    }

    /// <summary>
    /// The live carrier on the crew page: the kind's model on a stage of its own, seen by a
    /// preview camera that renders into a RenderTexture.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class MM2MenuCarrierPreview : MonoBehaviour
    {
        const int TextureSize = 512;

        GameObject stage;
        Camera view;
        RenderTexture texture;
        GameObject model;

        public CarrierKind Kind { get; private set; }
        public bool Showing { get; private set; }
        public Texture PreviewTexture => Showing ? texture : null;

        /// <summary>
        /// Throws when the kind has no model. Kind is set first, so the menu does not retry a
        /// failed kind every frame; Showing stays false and the static card is shown.
        /// </summary>
        public void Show(CarrierKind kind)
        {
            Kind = kind;
            Showing = false;
            ClearModel();
            GameObject prefab = Resources.Load<GameObject>("Carriers/" + kind + "/model");
            if (prefab == null) throw new InvalidOperationException(kind + " has no model.");
            if (stage == null) Build();
            model = Instantiate(prefab, stage.transform);
            model.SetActive(true);
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.Euler(0f, MM2Roster.Yaw(kind, false), 0f);
            // The camera frames the carrier's height with a little room above and below.
            float height = MM2Roster.Height(kind);
            view.orthographicSize = height * 0.65f;
            view.transform.localPosition = new Vector3(0f, height * 0.5f, -10f);
            view.enabled = true;
            texture.name = kind + " preview";
            Showing = true;
        }

        void Build()
        {
            // The stage sits far below the arena, out of the arena camera's view.
            stage = new GameObject("Carrier preview stage");
            stage.transform.SetParent(transform, false);
            stage.transform.localPosition = new Vector3(0f, -500f, 0f);
            var eye = new GameObject("Carrier preview camera");
            eye.transform.SetParent(stage.transform, false);
            view = eye.AddComponent<Camera>();
            view.orthographic = true;
            texture = new RenderTexture(TextureSize, TextureSize, 16);
            view.targetTexture = texture;
        }

        public void Hide()
        {
            Showing = false;
            ClearModel();
            if (view != null) view.enabled = false;
        }

        public void Draw(Rect stageRect)
        {
            if (Showing && texture != null) GUI.DrawTexture(stageRect, texture, ScaleMode.ScaleToFit);
        }

        /// <summary>
        /// Frees the texture and the stage. Safe to call more than once.
        /// </summary>
        public void Dispose()
        {
            Hide();
            if (view != null) view.targetTexture = null;
            if (texture != null) { texture.Release(); Destroy(texture); }
            if (stage != null) Destroy(stage);
            texture = null; stage = null; view = null;
        }

        void ClearModel()
        {
            if (model != null) Destroy(model);
            model = null;
        }
    }

    /// <summary>
    /// The touch-device profile: phones and tablets get the system keyboard, larger hit areas
    /// and no keyboard focus ring.
    /// </summary>
    public static class MM2TouchProfile
    {
        public static bool Active => Application.platform == RuntimePlatform.IPhonePlayer
            || Application.platform == RuntimePlatform.Android;

        /// <summary>
        /// Fits the 1440×900 canvas into the screen, centred. The bleed is the whole screen in
        /// canvas units, so its origin is negative where bars are left. At 2436×1125, s = 1.25,
        /// the canvas is 1800×1125 pixels, origin (318, 0), bleed (-254.4, 0, 1948.8, 900).
        /// </summary>
        public static void MenuFrame(out float scale, out Vector2 origin, out float width, out float height, out Rect bleed)
        {
            width = 1440f; height = 900f;
            scale = Mathf.Min(Screen.width / width, Screen.height / height);
            origin = new Vector2((Screen.width - width * scale) * 0.5f, (Screen.height - height * scale) * 0.5f);
            bleed = new Rect(-origin.x / scale, -origin.y / scale, Screen.width / scale, Screen.height / scale);
        }
    }
}
