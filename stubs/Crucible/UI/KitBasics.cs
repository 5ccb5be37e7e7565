// Stand-in for Crucible's UI kit (the maker's framework): the kit's value types, canvas, fonts,
// glyphs, colours, tooltips and notices, on the Unity stand-in.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ZalraRia.Cyribex.Crucible
{
    public enum KitGlyph { Check, Lock, Combat, Commerce, Frontier }
    public enum KitFieldMode { Ordinary, PresetName, Integer }
    public enum KitNoticeKind { Information }

    public readonly record struct KitControlDecision(bool Interactable, string Tooltip);
    public readonly record struct KitVirtualRow(string Key, float Height, Action<RectTransform> Bind, Action<RectTransform> Unbind);
    public struct KitTab { public string Id; public string Caption; public Action Click; }
    public readonly record struct KitNotice(string Text, KitNoticeKind Kind, string Title, int Amount, Sprite Icon,
        bool Centre, bool SkipQueue, bool Replace);

    public static class KitMapLayout
    {
        public static readonly Color Selection = new(1f, 0.38f, 0.3f, 1f);
        public static readonly Color Label = new(1f, 0.86f, 0.45f, 1f);
    }
}

namespace ZalraRia.Cyribex.Crucible.UI
{
    public enum KitColorRole { Informational, Warning }

    public static class KitAppearanceRules
    {
        public static UnityEngine.Color Color(KitColorRole role) => role == KitColorRole.Warning
            ? new UnityEngine.Color(1f, 0.62f, 0.2f, 1f) : new UnityEngine.Color(0.55f, 0.8f, 1f, 1f);
    }

    public static class KitAppearance
    {
        public static UnityEngine.Color Color(KitColorRole role) => KitAppearanceRules.Color(role);
    }

    /// <summary>Drives the kit each frame: pad presses go to the topmost open window.</summary>
    public sealed class KitDriver : MonoBehaviour
    {
        void Update() => KitWindow.PadTopmost();
    }

    /// <summary>The one canvas root that holds every window and dialog; fonts exist while the UI plug-in is up.</summary>
    public static class KitCanvas
    {
        static GameObject root;
        static TMP_FontAsset font, heading;

        public static TMP_FontAsset Font => CrucibleUiPlugin.Active ? font = Asset(font, "CrucibleBody") : null;
        public static TMP_FontAsset Heading => CrucibleUiPlugin.Active ? heading = Asset(heading, "CrucibleHeading") : null;

        static TMP_FontAsset Asset(TMP_FontAsset asset, string name)
        {
            if (asset != null) return asset;
            asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = name;
            return asset;
        }

        internal static Transform Root
        {
            get
            {
                if (root != null) return root.transform;
                root = new GameObject("CrucibleCanvas", typeof(RectTransform), typeof(KitDriver));
                if (EventSystem.current == null) root.AddComponent<EventSystem>();
                return root.transform;
            }
        }

        public static TMP_Text Text(Transform parent, string name, string text, float size, Color color,
            TextAlignmentOptions alignment)
        {
            GameObject go = new(name, typeof(RectTransform), typeof(TextMeshProUGUI)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            TMP_Text label = go.GetComponent<TextMeshProUGUI>();
            label.font = Font;
            label.text = text ?? "";
            label.fontSize = size;
            label.color = color;
            label.alignment = alignment;
            return label;
        }
    }

    public static class KitUnity
    {
        /// <summary>Hides and renames at once, so nothing finds the object before its deferred destruction.</summary>
        public static void Retire(GameObject target)
        {
            if (target == null) return;
            target.SetActive(false);
            target.name = "retired";
            UnityEngine.Object.Destroy(target);
        }

        public static Color Colour(Color colour) => colour;
    }

    public static class KitGlyphSprites
    {
        static readonly Dictionary<KitGlyph, Sprite> sprites = new();

        public static Sprite Of(KitGlyph glyph)
        {
            if (sprites.TryGetValue(glyph, out Sprite sprite) && sprite != null) return sprite;
            sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
            sprite.name = "Glyph" + glyph;
            return sprites[glyph] = sprite;
        }
    }

    /// <summary>The title and text a control shows on hover, kept on the game's UITooltip of the control.</summary>
    public static class KitTooltip
    {
        public static void Set(GameObject target, string title, string text)
        {
            if (target == null) return;
            UITooltip tip = target.GetComponent<UITooltip>();
            if (tip == null) tip = target.AddComponent<UITooltip>();
            tip.m_topic = title ?? "";
            tip.m_text = text ?? "";
        }
    }

    public static class GameButtons
    {
        public static void Caption(GameObject button, string text)
        {
            TMP_Text label = button == null ? null : button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = text ?? "";
        }
    }

    public static class KitNotices
    {
        /// <summary>Shows the notice on the game's message HUD for an active registration.</summary>
        public static void Show(ProductRegistration source, KitNotice notice)
        {
            if (source == null || !source.IsActive || MessageHud.instance == null) return;
            string text = string.IsNullOrEmpty(notice.Title) ? notice.Text : notice.Title + ": " + notice.Text;
            MessageHud.instance.ShowMessage(notice.Centre ? MessageHud.MessageType.Center : MessageHud.MessageType.TopLeft,
                text, notice.Amount, notice.Icon, notice.SkipQueue, notice.Replace);
        }
    }
}
