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
        TopLeft, Top, Left, Center,
    }
    public enum TextOverflowModes { Overflow, Truncate }

    public class TMP_FontAsset : ScriptableObject { }

    public abstract class TMP_Text : MaskableGraphic
    {
        static readonly Regex tags = new("<[^>]*>");
        string value = "";
        public virtual string text { get => value; set => this.value = value ?? ""; }
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }

        public Vector2 GetPreferredValues(string text)
        {
            // With rich text on, every run from < to > is stripped before measuring. TextMesh Pro
            // draws tags it does not recognise as plain text.
            var lines = (richText ? tags.Replace(text ?? "", "") : text ?? "").Split('\n');
            float widest = lines.Max(line => line.Length) * (fontSize * 0.5f);
            return new Vector2(widest + margin.x + margin.z, lines.Length * fontSize * 1.2f + margin.y + margin.w);
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string value = "";
        public OnChangeEvent onValueChanged { get; set; } = new();
        public TMP_Text textComponent { get; set; }
        public bool isFocused => EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject;
        public string text { get => value; set => Set(value); }
        void Set(string input)
        {
            input ??= "";
            if (input == value) return;
            value = input;
            if (textComponent != null) textComponent.text = input;
            onValueChanged.Invoke(input);
        }
    }
}
