// Stand-in for Crucible's UI kit (the maker's framework): windows, dialogs and the virtual list.
// Windows and dialogs are panels under the kit's canvas root: open = active, close = inactive.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    public class KitWindow
    {
        static readonly List<KitWindow> live = new();
        /// <summary>The focus grid: (column, row) to control.</summary>
        readonly Dictionary<(int Column, int Row), Selectable> grid = new();

        public RectTransform Panel { get; private set; }
        public bool IsOpen => Panel != null && Panel.gameObject.activeSelf;
        public event Action Opened, Closed;

        /// <summary>A closed window named after its title; null while the UI plug-in is down.</summary>
        public static KitWindow Create(string title, Vector2 size)
        {
            if (KitCanvas.Font == null) return null;
            GameObject go = new(title, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(KitCanvas.Root, false);
            go.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.12f, 0.95f);
            KitWindow window = new() { Panel = (RectTransform)go.transform };
            window.Panel.sizeDelta = size;
            go.SetActive(false);
            live.Add(window);
            return window;
        }

        public void Open()
        {
            if (Panel == null || IsOpen) return;
            Panel.gameObject.SetActive(true);
            Panel.SetAsLastSibling();
            Opened?.Invoke();
        }

        public void Close()
        {
            if (!IsOpen) return;
            Panel.gameObject.SetActive(false);
            Closed?.Invoke();
        }

        public void Destroy()
        {
            live.Remove(this);
            grid.Clear();
            if (Panel != null) KitUnity.Retire(Panel.gameObject);
            Panel = null;
        }

        public void Focusable(Selectable selectable, int column, int row)
        {
            if (selectable == null) return;
            Unfocusable(selectable);
            grid[(column, row)] = selectable;
        }

        public void Unfocusable(Selectable selectable)
        {
            foreach (var cell in grid.Where(pair => pair.Value == selectable || pair.Value == null).Select(pair => pair.Key).ToArray())
                grid.Remove(cell);
        }

        /// <summary>
        /// One pad press while this window is on top: the triggers move the selection to the nearest
        /// usable control of the next or previous row of the focus grid.
        /// </summary>
        public void Pad(PadButton button)
        {
            int step = button == PadButton.TriggerRight ? 1 : button == PadButton.TriggerLeft ? -1 : 0;
            EventSystem events = EventSystem.current;
            if (step == 0 || !IsOpen || events == null) return;
            GameObject current = events.currentSelectedGameObject;
            var usable = grid.Where(pair => pair.Value != null && pair.Value.IsInteractable() && pair.Value.gameObject.activeInHierarchy).ToList();
            if (usable.Count == 0) return;
            var at = usable.FirstOrDefault(pair => pair.Value.gameObject == current).Key;
            var next = usable.Where(pair => step > 0 ? pair.Key.Row > at.Row : pair.Key.Row < at.Row)
                .OrderBy(pair => Math.Abs(pair.Key.Row - at.Row)).ThenBy(pair => Math.Abs(pair.Key.Column - at.Column)).ToList();
            if (next.Count == 0) return;
            CyribexInput.PadConsume(button);
            events.SetSelectedGameObject(next[0].Value.gameObject);
        }

        /// <summary>Hands this frame's pad presses to the open window drawn last under the canvas root.</summary>
        internal static void PadTopmost()
        {
            Transform root = KitCanvas.Root;
            live.RemoveAll(item => item.Panel == null);
            for (int index = root.childCount - 1; index >= 0; index--)
            {
                Transform child = root.GetChild(index);
                KitWindow window = child.gameObject.activeSelf ? live.FirstOrDefault(item => item.Panel == child) : null;
                if (window == null) continue;
                foreach (PadButton button in Enum.GetValues<PadButton>())
                    if (CyribexInput.PadDown(button)) window.Pad(button);
                return;
            }
        }
    }

    public sealed class KitVirtualList
    {
        readonly List<(KitVirtualRow Row, RectTransform Rect)> bound = new();
        Func<Transform, RectTransform> makeRow;
        long revision = long.MinValue;

        public RectTransform Root { get; private set; }
        public string FocusedKey { get; private set; }

        public static KitVirtualList Create(Transform parent, string name, Vector2 size, Func<Transform, RectTransform> makeRow)
        {
            if (parent == null || makeRow == null) return null;
            GameObject go = new(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            KitVirtualList list = new() { makeRow = makeRow, Root = (RectTransform)go.transform };
            KitAlmanacDialog.Place(list.Root, Vector2.zero, size);
            return list;
        }

        /// <summary>A new revision unbinds the rows held and binds each given row into a fresh rect named by its key.</summary>
        public void SetRows(List<KitVirtualRow> rows, long revision)
        {
            if (Root == null || revision == this.revision) return;
            this.revision = revision;
            Release();
            float top = 0f;
            foreach (KitVirtualRow row in rows)
            {
                RectTransform rect = makeRow(Root);
                rect.name = row.Key;
                KitAlmanacDialog.Place(rect, new(0f, -top), new(Root.sizeDelta.x, row.Height));
                top += row.Height;
                bound.Add((row, rect));
                row.Bind?.Invoke(rect);
            }
        }

        void Release()
        {
            var rows = bound.ToArray();
            bound.Clear();
            FocusedKey = null;
            foreach (var (row, rect) in rows)
            {
                if (rect == null) continue;
                row.Unbind?.Invoke(rect);
                KitUnity.Retire(rect.gameObject);
            }
        }

        /// <summary>Follows the selection: FocusedKey is the key of the row holding it, else null.</summary>
        public void Tick()
        {
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            FocusedKey = current == null ? null : bound.FirstOrDefault(item => item.Rect != null && current.transform.IsChildOf(item.Rect)).Row.Key;
        }

        /// <summary>Selects the first usable control of the row with that key.</summary>
        public void Focus(string key)
        {
            RectTransform rect = bound.FirstOrDefault(item => item.Row.Key == key).Rect;
            if (rect == null) return;
            Selectable[] controls = rect.GetComponentsInChildren<Selectable>(false);
            Selectable target = controls.FirstOrDefault(control => control.IsInteractable()) ?? controls.FirstOrDefault();
            if (target == null) return;
            FocusedKey = key;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target.gameObject);
        }

        public void Dispose()
        {
            Release();
            if (Root != null) KitUnity.Retire(Root.gameObject);
            Root = null;
        }
    }

    /// <summary>A dialog over a window: one at a time, with a title and a "Cancel" button.</summary>
    public sealed class KitAlmanacDialog
    {
        static KitAlmanacDialog active;
        readonly List<Action> owned = new();

        public static KitAlmanacDialog Active => active?.Panel != null ? active : null;
        public KitWindow Window { get; private set; }
        public KitWindow Parent { get; private set; }
        public RectTransform Panel => Window?.Panel;

        /// <summary>Opens over an open window, replacing any dialog still up; null when the window is not open.</summary>
        public static KitAlmanacDialog Create(KitWindow window, string title, Vector2 size)
        {
            if (window == null || !window.IsOpen) return null;
            Active?.Dispose();
            KitWindow own = KitWindow.Create("Dialog", size);
            if (own == null) return null;
            KitAlmanacDialog dialog = new() { Window = own, Parent = window };
            Label(own.Panel, "Title", title, new(20f, -12f), new(size.x - 40f, 32f), 20f);
            Button cancel = KitButton.Create(own.Panel, "Cancel", "Cancel", dialog.Dispose, new(20f, 52f - size.y), new(150f, 32f));
            own.Focusable(cancel, 0, 1000);
            own.Open();
            active = dialog;
            return dialog;
        }

        /// <summary>Runs the action when the dialog is disposed.</summary>
        public void Own(Action release) { if (release != null) owned.Add(release); }

        public void Dispose()
        {
            if (Window == null) return;
            if (active == this) active = null;
            KitWindow window = Window;
            Window = null;
            foreach (Action release in owned.ToArray()) release();
            owned.Clear();
            window.Close();
            window.Destroy();
        }

        public static TMP_Text Label(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
        {
            TMP_Text label = KitCanvas.Text(parent, name, text, fontSize, Color.white, TextAlignmentOptions.TopLeft);
            Place(label.rectTransform, position, size);
            return label;
        }

        /// <summary>Anchors at the parent's top left: position is the offset of the rect's top-left corner.</summary>
        public static void Place(RectTransform rect, Vector2 position, Vector2 size)
        {
            if (rect == null) return;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
        }
    }

    public static class KitAlmanacChoice
    {
        /// <summary>
        /// One Button per name (named by it). Single choice: a click closes and reports that name.
        /// Multiple: clicks mark names ("* ") and "Done" reports the marked ones.
        /// </summary>
        public static void Open(KitWindow window, string title, IReadOnlyList<string> names, IReadOnlyList<string> selected,
            bool multi, Action<IReadOnlyList<string>> done)
        {
            KitAlmanacDialog dialog = KitAlmanacDialog.Create(window, title, new(460f, 116f + names.Count * 40f));
            if (dialog == null) return;
            HashSet<string> marked = new(selected ?? Array.Empty<string>());
            string Mark(string name) => (marked.Contains(name) ? "* " : "") + name;
            for (int index = 0; index < names.Count; index++)
            {
                string name = names[index];
                Button button = null;
                button = KitButton.Create(dialog.Panel, name, Mark(name), () =>
                {
                    if (!multi) { dialog.Dispose(); done?.Invoke(new[] { name }); return; }
                    if (!marked.Remove(name)) marked.Add(name);
                    GameButtons.Caption(button.gameObject, Mark(name));
                }, new(20f, -52f - index * 40f), new(420f, 34f));
                dialog.Window.Focusable(button, 0, index);
            }
            if (!multi) return;
            Button finish = KitButton.Create(dialog.Panel, "Done", "Done", () =>
            {
                dialog.Dispose();
                done?.Invoke(names.Where(marked.Contains).ToArray());
            }, new(290f, -20f - names.Count * 40f - 44f), new(150f, 32f));
            dialog.Window.Focusable(finish, 1, 1000);
        }
    }

    public static class KitAlmanacTextEditor
    {
        /// <summary>A dialog showing the body with "Confirm" (closes, then runs the action) and "Cancel".</summary>
        public static void Confirm(KitWindow window, string title, string body, Action confirmed)
        {
            KitAlmanacDialog dialog = KitAlmanacDialog.Create(window, title, new(520f, 240f));
            if (dialog == null) return;
            KitAlmanacDialog.Label(dialog.Panel, "Body", body, new(20f, -52f), new(480f, 120f), 16f);
            Button confirm = KitButton.Create(dialog.Panel, "Confirm", "Confirm", () =>
            {
                dialog.Dispose();
                confirmed?.Invoke();
            }, new(350f, -188f), new(150f, 32f));
            dialog.Window.Focusable(confirm, 1, 1000);
        }
    }
}
