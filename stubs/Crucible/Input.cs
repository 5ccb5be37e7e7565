// Stand-in for Crucible (the maker's framework): input gating over the game's ZInput, key chords, the
// headless check and pause-menu entries (Buttons under the game's Menu while it is visible).
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible;

public enum InputContext { Gameplay, Authoring, WindowOpen }

public enum PadButton { TriggerLeft, TriggerRight, BumperLeft, BumperRight }

public static class CyribexInput
{
    private static readonly Dictionary<PadButton, int> consumed = new();

    /// <summary>Text is being typed: the console is open or an input field is selected.</summary>
    public static bool Typing
    {
        get
        {
            if (global::Console.IsVisible()) return true;
            var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return selected != null && selected.activeInHierarchy && selected.GetComponent<TMP_InputField>() != null;
        }
    }

    /// <summary>Gameplay and authoring input wait while typing or while the pause menu is up; an open window only while typing.</summary>
    public static bool Allows(InputContext context) => !Typing && (context == InputContext.WindowOpen || !Menu.IsVisible());

    /// <summary>The main key went down this frame with every modifier held.</summary>
    public static bool Pressed(ConfigEntry<KeyboardShortcut> entry, InputContext context)
    {
        if (entry == null || !Allows(context)) return false;
        var shortcut = entry.Value;
        return shortcut.MainKey != KeyCode.None && ZInput.GetKeyDown(shortcut.MainKey, true) &&
            shortcut.Modifiers.All(key => ZInput.GetKey(key, true));
    }

    /// <summary>Pad buttons read as joystick buttons 4..7; a consumed press reads as up for the rest of the frame.</summary>
    public static bool PadDown(PadButton button) =>
        !(consumed.TryGetValue(button, out var frame) && frame == Time.frameCount) && ZInput.GetKeyDown(Key(button), true);

    public static void PadConsume(PadButton button) => consumed[button] = Time.frameCount;

    public static HotkeyChord Chord(KeyboardShortcut shortcut) => new(shortcut.MainKey, shortcut.Modifiers);

    private static KeyCode Key(PadButton button) => button switch
    {
        PadButton.BumperLeft => KeyCode.JoystickButton4,
        PadButton.BumperRight => KeyCode.JoystickButton5,
        PadButton.TriggerLeft => KeyCode.JoystickButton6,
        _ => KeyCode.JoystickButton7
    };
}

/// <summary>A main key with a set of modifiers, parsed from "Main + Modifier + ..." (the .cfg form of a KeyboardShortcut).</summary>
public readonly struct HotkeyChord : IEquatable<HotkeyChord>
{
    private readonly KeyCode[] modifiers;

    public HotkeyChord(KeyCode main, IEnumerable<KeyCode> modifiers)
    {
        Main = main;
        this.modifiers = main == KeyCode.None ? Array.Empty<KeyCode>()
            : (modifiers ?? Array.Empty<KeyCode>()).Where(key => key != KeyCode.None && key != main).Distinct().OrderBy(key => key).ToArray();
    }

    public KeyCode Main { get; }
    public IReadOnlyList<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();
    public bool IsNone => Main == KeyCode.None;

    /// <summary>Blank, "None" or an unknown key name give the empty chord.</summary>
    public static HotkeyChord Parse(string text)
    {
        var keys = new List<KeyCode>();
        foreach (var part in (text ?? "").Split('+').Select(item => item.Trim()).Where(item => item.Length > 0))
        {
            if (!Enum.TryParse(part, true, out KeyCode key) || !Enum.IsDefined(typeof(KeyCode), key) || !char.IsLetter(part[0])) return default;
            keys.Add(key);
        }
        return keys.Count == 0 ? default : new HotkeyChord(keys[0], keys.Skip(1));
    }

    public bool Equals(HotkeyChord other) => Main == other.Main && Modifiers.SequenceEqual(other.Modifiers);
    public override bool Equals(object obj) => obj is HotkeyChord other && Equals(other);
    public override int GetHashCode() => Modifiers.Aggregate((int)Main, (hash, key) => hash * 31 + (int)key);
    public static bool operator ==(HotkeyChord left, HotkeyChord right) => left.Equals(right);
    public static bool operator !=(HotkeyChord left, HotkeyChord right) => !left.Equals(right);
    public override string ToString() => IsNone ? "None" : string.Join(" + ", Modifiers.Prepend(Main));
}

public static class CyribexHeadless
{
    /// <summary>No UI on a dedicated server.</summary>
    public static bool AllowsUi => ZNet.instance == null || !ZNet.instance.IsDedicated();
}

public static class CyribexMenu
{
    private sealed class Entry
    {
        internal string Id, Caption;
        internal Action Open;
        internal Func<bool> Visible;
        internal int Order;
    }

    private static readonly List<Entry> entries = new();
    private static GameObject panel;
    private static string shown = "";

    public static IDisposable Register(string id, string caption, Action open, Func<bool> visible, int order)
    {
        if (string.IsNullOrWhiteSpace(id) || open == null) throw new ArgumentException("A menu entry needs an id and an action.");
        if (entries.Any(entry => entry.Id == id)) throw new InvalidOperationException("Menu entry " + id + " is already registered.");
        var added = new Entry { Id = id, Caption = caption ?? id, Open = open, Visible = visible, Order = order };
        entries.Add(added);
        return new Lease(() => entries.Remove(added));
    }

    /// <summary>Each frame: while the pause menu is visible, one Button (named by id) per visible entry, in order.</summary>
    internal static void Tick()
    {
        var menu = Menu.instance;
        if (menu == null || !Menu.IsVisible() || !CyribexHeadless.AllowsUi) { Reset(); return; }
        var visible = entries.Where(Visible).OrderBy(entry => entry.Order).ThenBy(entry => entry.Id, StringComparer.Ordinal).ToArray();
        var key = string.Join("\n", visible.Select(entry => entry.Id + "\t" + entry.Caption));
        if (panel != null && key == shown) return;
        Reset();
        shown = key;
        panel = new GameObject("CyribexMenu", typeof(RectTransform));
        panel.transform.SetParent(menu.m_root != null ? menu.m_root.transform : menu.transform, false);
        foreach (var entry in visible)
        {
            var item = new GameObject(entry.Id, typeof(RectTransform));
            item.transform.SetParent(panel.transform, false);
            var open = entry.Open;
            item.AddComponent<Button>().onClick.AddListener(() =>
            {
                try { open(); } catch (Exception error) { Plugin.Log?.LogError("Menu entry " + entry.Id + " failed: " + error.Message); }
            });
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(item.transform, false);
            label.AddComponent<TextMeshProUGUI>().text = entry.Caption;
        }
    }

    internal static void Reset()
    {
        if (panel != null) UnityEngine.Object.Destroy(panel);
        panel = null;
        shown = "";
    }

    private static bool Visible(Entry entry)
    {
        try { return entry.Visible?.Invoke() ?? true; } catch { return false; }
    }
}
