// Stand-in for Crucible's UI kit (the maker's framework): buttons, toggles, text fields, number
// fields and tabs as plain GameObjects; captions sit in a "Label" TMP_Text child.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public static class KitButton
    {
        /// <summary>A Button named <paramref name="name"/>; a click runs the action while the button is usable.</summary>
        public static Button Create(Transform parent, string name, string caption, Action click, Vector2 position, Vector2 size)
        {
            GameObject go = new(name, typeof(RectTransform), typeof(Image), typeof(Button)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            Button button = go.GetComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            KitAlmanacDialog.Place((RectTransform)go.transform, position, size);
            RectTransform label = KitCanvas.Text(go.transform, "Label", caption, 16f, Color.white, TextAlignmentOptions.Center).rectTransform;
            label.anchorMin = Vector2.zero;
            label.anchorMax = Vector2.one;
            label.sizeDelta = Vector2.zero;
            button.onClick.AddListener(() => { if (button.IsInteractable()) click?.Invoke(); });
            return button;
        }

        /// <summary>Usable when the policy allows and the caller's conditions hold; the tooltip is the refusal.</summary>
        public static KitControlDecision Block(Button button, BlockedOption option, bool usable)
        {
            KitControlDecision decision = new(option.Allowed && usable,
                option.Allowed ? "" : CyribexBlockedOptions.Reason(option.Reason));
            if (button != null) button.interactable = decision.Interactable;
            return decision;
        }
    }

    public sealed class KitToggle
    {
        Action<bool> changed;
        bool value;
        string on, off, title, text, reason = "";

        public Button Button { get; private set; }

        public static KitToggle Create(Transform parent, string name, bool value, Action<bool> changed,
            Vector2 position, Vector2 size, string onLabel, string offLabel)
        {
            KitToggle toggle = new() { changed = changed, value = value, on = onLabel, off = offLabel };
            toggle.Button = KitButton.Create(parent, name, "", toggle.Flip, position, size);
            toggle.Show();
            return toggle;
        }

        void Flip()
        {
            if (changed == null) return;
            value = !value;
            Show();
            changed(value);
        }

        void Show()
        {
            if (Button != null) GameButtons.Caption(Button.gameObject, value ? on : off);
        }

        public void SetValue(bool value) { this.value = value; Show(); }
        public void SetLabels(string onLabel, string offLabel) { on = onLabel; off = offLabel; Show(); }

        public void SetUsable(bool usable, string reason = "")
        {
            if (Button != null) Button.interactable = usable;
            this.reason = usable ? "" : reason ?? "";
            if (title != null) Tooltip(title, text);
        }

        public void Tooltip(string title, string text)
        {
            this.title = title ?? "";
            this.text = text ?? "";
            if (Button != null) KitTooltip.Set(Button.gameObject, this.title, this.text + (reason.Length > 0 ? "\n\n" + reason : ""));
        }

        /// <summary>Stops the callback; the caller retires the Button.</summary>
        public void Dispose()
        {
            changed = null;
            if (Button != null) Button.onClick.RemoveAllListeners();
        }
    }

    public sealed class KitTextField
    {
        KitFieldMode mode;
        TMP_Text shown, placeholder;
        bool filtering;

        public TMP_InputField Input { get; private set; }
        public Func<string, bool> Validator;
        public event Action<string> Changed;

        public string Text
        {
            get => Input != null ? Input.text : "";
            set { if (Input != null) Input.text = value ?? ""; }
        }

        public static KitTextField Create(Transform parent, string name, KitFieldMode mode, Vector2 position, Vector2 size,
            string placeholder = "")
        {
            if (parent == null || KitCanvas.Font == null) return null;
            GameObject go = new(name, typeof(RectTransform), typeof(Image), typeof(TMP_InputField)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            KitAlmanacDialog.Place((RectTransform)go.transform, position, size);
            KitTextField field = new() { mode = mode, Input = go.GetComponent<TMP_InputField>() };
            field.Input.targetGraphic = go.GetComponent<Image>();
            field.shown = KitCanvas.Text(go.transform, "Text", "", 16f, Color.white, TextAlignmentOptions.Left);
            field.placeholder = KitCanvas.Text(go.transform, "Placeholder", placeholder, 16f, Color.gray, TextAlignmentOptions.Left);
            field.Input.textComponent = field.shown;
            field.Input.onValueChanged.AddListener(field.Typed);
            return field;
        }

        /// <summary>Filters the text by mode, shows it, marks it when the validator refuses, then reports it.</summary>
        void Typed(string value)
        {
            if (filtering) return;
            string kept = mode switch
            {
                KitFieldMode.Integer => new string(value.Where((c, i) => char.IsDigit(c) || c == '-' && i == 0).ToArray()),
                KitFieldMode.PresetName => new string(value.Where(c => !char.IsControl(c)).Take(64).ToArray()),
                _ => value,
            };
            if (kept != value) { filtering = true; Input.text = kept; filtering = false; }
            shown.text = kept;
            placeholder.gameObject.SetActive(kept.Length == 0);
            shown.color = Validator == null || Validator(kept) ? Color.white : KitAppearanceRules.Color(KitColorRole.Warning);
            Changed?.Invoke(kept);
        }

        public void Destroy()
        {
            Changed = null;
            if (Input == null) return;
            Input.onValueChanged.RemoveAllListeners();
            KitUnity.Retire(Input.gameObject);
            Input = null;
        }
    }

    /// <summary>An integer with a typed field, step buttons and a slider, kept within minimum..maximum.</summary>
    public sealed class KitAlmanacNumber
    {
        Action<int> changed;
        int value, minimum, maximum;
        bool showing;
        GameObject root;

        public KitTextField Field { get; private set; }
        public Button Less { get; private set; }
        public Button More { get; private set; }
        public Slider Slider { get; private set; }

        public static KitAlmanacNumber Create(Transform parent, string name, int value, int minimum, int maximum,
            Action<int> changed, Vector2 position, Vector2 size)
        {
            if (parent == null || KitCanvas.Font == null) return null;
            GameObject go = new(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            KitAlmanacDialog.Place((RectTransform)go.transform, position, size);
            KitAlmanacNumber number = new() { root = go, changed = changed, minimum = Math.Min(minimum, maximum), maximum = Math.Max(minimum, maximum) };
            number.value = number.Clamp(value);
            float side = Math.Min(40f, size.x / 4f), field = Math.Min(120f, size.x / 4f);
            number.Less = KitButton.Create(go.transform, "Less", "-", () => number.Commit(number.value - 1, true), Vector2.zero, new(side, size.y));
            number.Field = KitTextField.Create(go.transform, "Field", KitFieldMode.Integer, new(side + 4f, 0f), new(field, size.y));
            number.More = KitButton.Create(go.transform, "More", "+", () => number.Commit(number.value + 1, true), new(side + field + 8f, 0f), new(side, size.y));
            GameObject slider = new("Slider", typeof(RectTransform), typeof(Image), typeof(Slider)) { layer = go.layer };
            slider.transform.SetParent(go.transform, false);
            KitAlmanacDialog.Place((RectTransform)slider.transform, new(2f * side + field + 16f, 0f),
                new(Math.Max(0f, size.x - 2f * side - field - 16f), size.y));
            number.Slider = slider.GetComponent<Slider>();
            number.Slider.targetGraphic = slider.GetComponent<Image>();
            number.Slider.wholeNumbers = true;
            number.Slider.minValue = number.minimum;
            number.Slider.maxValue = number.maximum;
            number.Show(true);
            number.Field.Changed += text =>
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int typed))
                    number.Commit(typed, !number.Field.Input.isFocused);
            };
            number.Slider.onValueChanged.AddListener(moved => number.Commit((int)Math.Round(moved), true));
            return number;
        }

        int Clamp(int candidate) => Math.Clamp(candidate, minimum, maximum);

        void Commit(int candidate, bool showText)
        {
            if (showing || changed == null) return;
            candidate = Clamp(candidate);
            if (candidate != value) { value = candidate; changed(value); }
            Show(showText);
        }

        void Show(bool showText)
        {
            showing = true;
            if (Slider != null) Slider.value = value;
            if (showText && Field != null) Field.Text = value.ToString(CultureInfo.InvariantCulture);
            showing = false;
        }

        /// <summary>Shows a value without reporting it; the text stays while the field holds the selection.</summary>
        public void SetValue(int value)
        {
            this.value = Clamp(value);
            Show(Field?.Input == null || !Field.Input.isFocused);
        }

        public void Dispose()
        {
            changed = null;
            Field?.Destroy();
            KitUnity.Retire(root);
            root = null;
        }
    }

    public static class KitTabs
    {
        /// <summary>One Button per tab, named by its id, stacked down from (x, -y); the selected one is tinted.</summary>
        public static List<Button> Place(Transform parent, KitTab[] tabs, string selected, float x, float y, float width)
        {
            List<Button> made = new();
            for (int index = 0; index < tabs.Length; index++)
            {
                Button button = KitButton.Create(parent, tabs[index].Id, tabs[index].Caption, tabs[index].Click,
                    new(x, -y - index * 48f), new(width, 40f));
                if (tabs[index].Id == selected) button.GetComponent<Image>().color = KitAppearanceRules.Color(KitColorRole.Informational);
                made.Add(button);
            }
            return made;
        }
    }
}
