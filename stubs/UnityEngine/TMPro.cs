// Stand-in for TextMesh Pro (TMPro): text components that keep their text and settings and measure it
// roughly (half the font size per character, 1.2 times the font size per line); nothing is drawn.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft, Top, TopRight, TopJustified, Left, Center, Right, Justified, BottomLeft, Bottom, BottomRight,
        BottomJustified, MidlineLeft, Midline, MidlineRight, CaplineLeft, Capline, CaplineRight,
    }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex tags = new("<[^>]*>");
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public Vector4 margin { get; set; }
        public void SetText(string text) => this.text = text;

        // What is shown: the text without rich-text tags.
        public string GetParsedText() => richText ? tags.Replace(value, "") : value;
        public float preferredWidth => GetPreferredValues().x;
        public float preferredHeight => GetPreferredValues(value, rectTransform.rect.width, 0f).y;
        public Vector2 GetPreferredValues() => GetPreferredValues(value);
        public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues(value, width, height);
        public Vector2 GetPreferredValues(string text, float width, float height)
        {
            var lines = (richText ? tags.Replace(text ?? "", "") : text ?? "").Split('\n');
            float charWidth = fontSize * 0.5f, widest = 0f; int count = 0;
            foreach (var line in lines)
            {
                float w = line.Length * charWidth;
                widest = Math.Max(widest, w);
                count += enableWordWrapping && width > 0f && w > width && !float.IsInfinity(width) ? (int)Math.Ceiling(w / width) : 1;
            }
            if (enableWordWrapping && width > 0f && !float.IsInfinity(width)) widest = Math.Min(widest, width);
            return new Vector2(widest + margin.x + margin.z, count * fontSize * 1.2f + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new();
        public SubmitEvent onEndEdit { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public string text { get => value; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        void Set(string input, bool notify)
        {
            input ??= "";
            if (input == value) return;
            value = input;
            if (textComponent != null) textComponent.text = input;
            if (notify) onValueChanged.Invoke(input);
        }
    }
}
