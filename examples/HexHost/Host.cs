// The host example's loader and game loop: builds the world, loads Crucible, Crucible UI and Hex through the
// Chainloader stand-in (Awake now, Start at the first frame) and runs one input line then one frame,
// collecting what the console, the HUD and the logs print meanwhile.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using Object = UnityEngine.Object;

namespace HexHost;

/// <summary>
/// Holds the text printed since the last Output call and the loaded plug-ins. The constructor hooks
/// four static print sources, builds the world and loads the plug-ins. Execute drives the input and
/// the frames. Dispose must run in every case: it unhooks those events and clears the engine, the
/// plug-in registry and the world, so the next Host starts from nothing and the old buffer stops
/// collecting.
/// </summary>
public sealed class Host : IDisposable
{
    /// <summary>
    /// The time step handed to Engine.Frame for every frame Execute runs; 0.02 gives fifty frames
    /// per second of game time.
    /// </summary>
    public const float FrameTime = 0.02f;
    /// <summary>
    /// Filled by Print and the four hooks; only Output empties it.
    /// </summary>
    readonly StringBuilder output = new();
    /// <summary>
    /// Kept in load order so Stop can destroy them in reverse.
    /// </summary>
    readonly List<BaseUnityPlugin> plugins = new();
    /// <summary>
    /// The tooltip Hover last started, so the next Hover can hide it before showing another.
    /// </summary>
    UITooltip hovered;
    /// <summary>
    /// disposed makes Dispose run once; started records that the first frame (the plug-ins' Start)
    /// has run.
    /// </summary>
    bool disposed, started;

    /// <summary>
    /// Set only by Stop, through "quit" or Dispose; after that Execute runs no frames and only
    /// drains the buffer.
    /// </summary>
    public bool Quit { get; private set; }

    public Host(string configPath)
    {
        // Hooked before anything is built, so logs from building the world and from the plug-ins'
        // Awake land in the buffer.
        Terminal.Printed += OnPrinted;
        MessageHud.Shown += OnShown;
        BepInEx.Logging.Logger.Logged += OnLogged;
        Debug.Logged += OnDebug;
        // Starts with no key held before the world or the plug-ins look at input.
        ZInput.SetHeld(Array.Empty<KeyCode>());
        ZInput.SetHeld(Array.Empty<KeyCode>());
        try
        {
            // Built before any plug-in loads, so each Awake run by Chainloader.Load finds the
            // world and its singletons in place.
            HostWorld.Build(configPath);
            // Load order is Crucible, Crucible UI, then Hex; Stop destroys them in the opposite
            // order.
            foreach (var type in new[] { typeof(ZalraRia.Cyribex.Crucible.Plugin), typeof(CrucibleUiPlugin), typeof(ZalraRia.Hex.Runtime.Plugin) })
                plugins.Add(Chainloader.Load(type));
        }
        catch
        {
            // Unhooks the events and destroys whatever plug-ins loaded before the failure, then
            // rethrows, so a failed constructor leaves no subscription behind.
            Dispose();
            throw;
        }
    }

    /// <summary>What was printed since the last call.</summary>
    public string Output()
    {
        // Reading clears the buffer, so each call returns only new text, or an empty string when
        // nothing was printed.
        var text = output.ToString();
        output.Clear();
        return text;
    }

    /// <summary>Runs one input line, then one frame (N for "frames N"); returns what was printed. The first call
    /// runs the first frame (Start) before its line.</summary>
    public string Execute(string line)
    {
        // After "quit" every further line is ignored, but text still in the buffer is returned.
        if (Quit) return Output();
        // The game has run its first frame (the plug-ins' Start) before the player types.
        if (!started) Engine.Frame(FrameTime);
        started = true;
        // Splits on spaces and drops empty words: "  press  W+LeftShift " gives ["press",
        // "W+LeftShift"]; only the verb is lowercased, and the arguments keep their case.
        var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var verb = words.Length > 0 ? words[0].ToLowerInvariant() : "";
        // By default every line, even an empty one, is followed by one frame. "frames" replaces
        // the count, and a usage error sets it to 0, so nothing runs.
        var frames = 1;
        var held = new List<KeyCode>();
        switch (verb)
        {
            // An empty line only advances one frame.
            case "":
                break;
            // Returns before the frame loop, so no frame runs after the plug-ins are destroyed.
            case "quit":
                Stop();
                return Output();
            case "frames":
                // "frames 0" is accepted and runs no frame. "frames -1", "frames x" and "frames 1
                // 2" print the usage and also run none.
                if (words.Length != 2 || !int.TryParse(words[1], out frames) || frames < 0) { Print("Usage: frames N"); frames = 0; }
                break;
            case "press":
                // Keys are joined by '+' and matched to KeyCode names case-insensitively: "press
                // w+leftshift" holds W and LeftShift.
                foreach (var name in words.Skip(1).SelectMany(w => w.Split('+', StringSplitOptions.RemoveEmptyEntries)))
                    if (Enum.TryParse(name, true, out KeyCode key)) held.Add(key);
                    else Print("Unknown key: " + name);
                // Needs exactly one argument: "press W LeftShift" prints the usage and holds
                // nothing. "press W+Foo" prints "Unknown key: Foo" and still holds W.
                if (words.Length != 2 || held.Count == 0) { Print("Usage: press KEY[+KEY] (KeyCode names)"); held.Clear(); }
                break;
            case "screen":
                Print(Screen());
                break;
            case "click":
                // The rest of the line is joined back with single spaces, so a name may contain
                // spaces.
                Print(words.Length >= 2 ? Click(string.Join(" ", words.Skip(1))) : "Usage: click NAME");
                break;
            case "hover":
                Print(words.Length >= 2 ? Hover(string.Join(" ", words.Skip(1))) : "Usage: hover NAME");
                break;
            case "type":
                // The field name is one word and the text is everything after it; "type Seed" with
                // no text sets the field to an empty string.
                Print(words.Length >= 2 ? Type(words[1], string.Join(" ", words.Skip(2))) : "Usage: type NAME TEXT");
                break;
            case "menu":
                if (Menu.instance != null) Menu.instance.Show();
                else Print("No menu.");
                break;
            case "import":
                // "import" lists the offered kinds, "import KIND" previews and "import KIND apply"
                // applies; "apply" is matched in any case.
                if (words.Length == 1) Print("Offered imports: " + string.Join(", ", CyribexConversion.Screen.Offered));
                else if (words.Length == 3 && words[2].Equals("apply", StringComparison.OrdinalIgnoreCase)) Print(CyribexConversion.Screen.Apply(words[1]));
                else if (words.Length == 2) Print(CyribexConversion.Screen.Preview(words[1]));
                else Print("Usage: import KIND [apply]");
                break;
            default:
                // Any other verb goes to the game console as the whole trimmed line, in its
                // original case.
                if (Console.instance != null) Console.instance.TryRunCommand(line.Trim());
                else Print("No console.");
                break;
        }
        // Keys are held only during this line's frames. After "press" that is the one default
        // frame, so each press lasts exactly one frame.
        if (held.Count > 0) ZInput.SetHeld(held);
        for (int i = 0; i < frames; i++) Engine.Frame(FrameTime);
        // Released after the frames so the keys do not stay down into the next command.
        if (held.Count > 0) ZInput.SetHeld(Array.Empty<KeyCode>());
        return Output();
    }

    /// <summary>The active UI in hierarchy order: texts, and each control with its caption or value.</summary>
    public static string Screen()
    {
        var lines = new List<string>();
        foreach (var root in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null)) Walk(root, lines);
        return lines.Count > 0 ? string.Join("\n", lines) : "Nothing is on the screen.";
    }

    /// <summary>
    /// A control's line covers its whole subtree: texts under a Selectable become its caption, and
    /// only its Tooltip child is walked further. Inactive children hide their subtrees.
    /// </summary>
    static void Walk(Transform t, List<string> lines)
    {
        var control = t.GetComponent<Selectable>();
        if (control != null && control.isActiveAndEnabled)
        {
            // A shown tooltip (hover) is listed below its control, not in its caption.
            var tooltip = t.Find("Tooltip");
            // Joins the visible, non-empty texts with " / " and leaves out texts inside the
            // tooltip, which get lines of their own.
            var caption = string.Join(" / ", t.GetComponentsInChildren<TMP_Text>()
                .Where(x => x.isActiveAndEnabled && x.text.Length > 0 && (tooltip == null || !x.transform.IsChildOf(tooltip))).Select(x => x.text));
            // A Toggle gives `on "God mode"`, an input field gives its own text, a Slider gives "5
            // (1..10)", and anything else gives its caption.
            var value = control switch
            {
                Toggle toggle => (toggle.isOn ? "on" : "off") + (caption.Length > 0 ? " \"" + caption + "\"" : ""),
                TMP_InputField field => "\"" + field.text + "\"",
                Slider slider => slider.value + " (" + slider.minValue + ".." + slider.maxValue + ")",
                _ => "\"" + caption + "\"",
            };
            // For example `[Button] Hud/Window/Close "Close" (disabled)`; line breaks in the value
            // become " | ".
            lines.Add("[" + control.GetType().Name + "] " + Path(t) + " " + value.Replace("\n", " | ") + (control.IsInteractable() ? "" : " (disabled)"));
            // The tooltip is walked as a subtree of its own, so its texts are listed below the
            // control's line.
            if (tooltip != null) Walk(tooltip, lines);
            // Stops here so the control's texts are not listed a second time.
            return;
        }
        var text = t.GetComponent<TMP_Text>();
        if (text != null && text.isActiveAndEnabled && text.text.Length > 0) lines.Add(Path(t) + ": " + text.text.Replace("\n", " | "));
        // Uses activeSelf because the hierarchy above this child has already been found active.
        foreach (Transform child in t)
            if (child.gameObject.activeSelf) Walk(child, lines);
    }

    /// <summary>
    /// Names from the root down, joined with '/', for example "Hud/Console".
    /// </summary>
    static string Path(Transform t) => t.parent == null ? t.name : Path(t.parent) + "/" + t.name;

    // The one active control of the kind whose path ends with name (at a '/' or ':'), else an error text; a
    // disabled one only where disabled is allowed.
    static T Find<T>(string name, Func<T, bool> kind, out string error, bool disabled = false) where T : Selectable
    {
        // The path must end with the name at a boundary: "Close" matches "Hud/Window/Close" or
        // "Hud/Window:Close", but not "Hud/Window/NoClose".
        var found = Object.FindObjectsOfType<T>().Where(c => kind(c) && c.isActiveAndEnabled && Path(c.transform) is var path &&
            path.EndsWith(name, StringComparison.Ordinal) && (path.Length == name.Length || path[^(name.Length + 1)] is '/' or ':')).ToArray();
        // With no match or several matches the error names them. With one match it is refused only
        // when it is not interactable and disabled controls are not allowed.
        error = found.Length == 0 ? "No active " + (typeof(T) == typeof(Selectable) ? "button or toggle" : "input field") + " ends with \"" + name + "\"."
            : found.Length > 1 ? "Several match \"" + name + "\": " + string.Join(", ", found.Select(c => Path(c.transform)))
            : !disabled && !found[0].IsInteractable() ? Path(found[0].transform) + " is disabled." : null;
        return error == null ? found[0] : null;
    }

    static string Click(string name)
    {
        // Only Buttons and Toggles can be clicked, and disabled ones are refused.
        var control = Find<Selectable>(name, c => c is Button || c is Toggle, out var error);
        if (control == null) return error;
        var path = Path(control.transform);
        ((IPointerClickHandler)control).OnPointerClick(new PointerEventData(EventSystem.current));
        return "Clicked " + path + ".";
    }

    // The pointer enters the control (and leaves the one hovered before): its tooltip shows, even when disabled.
    string Hover(string name)
    {
        // Any Selectable with a UITooltip qualifies, even a disabled one, so the reason it is
        // refused can be read in its tooltip.
        var control = Find<Selectable>(name, c => c.GetComponent<UITooltip>() != null, out var error, disabled: true);
        if (control == null) return error;
        // Hides the previous tooltip first, so at most one tooltip is shown.
        if (hovered != null) hovered.HideTooltip();
        hovered = control.GetComponent<UITooltip>();
        hovered.OnHoverStart(control.gameObject);
        return "Hovering " + Path(control.transform) + ".";
    }

    static string Type(string name, string text)
    {
        // Any active input field qualifies; a non-interactable one is refused.
        var field = Find<TMP_InputField>(name, c => true, out var error);
        if (field == null) return error;
        field.text = text;
        return "Typed into " + Path(field.transform) + ".";
    }

    // Destroys the plug-ins, the last loaded first, so their OnDestroy runs.
    void Stop()
    {
        // Runs once; a later "quit" or Dispose returns here.
        if (Quit) return;
        Quit = true;
        // Reverse order: Hex is destroyed first and Crucible last.
        for (int i = plugins.Count - 1; i >= 0; i--)
            if (plugins[i] != null) Object.DestroyImmediate(plugins[i].gameObject);
        plugins.Clear();
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (disposed) return;
        disposed = true;
        // Destroys the plug-ins before the engine and the registry are cleared, so their OnDestroy
        // still runs against a live world.
        Stop();
        // Clears the static state one Host leaves behind: frame callbacks, registered plug-ins and
        // the world.
        Engine.Clear();
        Chainloader.PluginInfos.Clear();
        ZNet.World = null;
        ZInput.SetHeld(Array.Empty<KeyCode>());
        ZInput.SetHeld(Array.Empty<KeyCode>());
        // Each -= must match a += made in the constructor, or the handler would keep this Host's
        // buffer filling.
        Terminal.Printed -= OnPrinted;
        MessageHud.Shown -= OnShown;
        BepInEx.Logging.Logger.Logged -= OnLogged;
        Debug.Logged -= OnDebug;
    }

    /// <summary>
    /// Every print, hooked or direct, ends with a newline.
    /// </summary>
    void Print(string text) => output.Append(text).Append('\n');
    void OnPrinted(string text) => Print(text);
    /// <summary>
    /// Prefixes give "[HUD Center] text", "[Info:Hex] text" and "[Warning:Unity] text".
    /// </summary>
    void OnShown(MessageHud.MessageType type, string text) => Print("[HUD " + type + "] " + text);
    void OnLogged(LogLevel level, string source, string text) => Print("[" + level + ":" + source + "] " + text);
    void OnDebug(LogType type, string text) => Print("[" + type + ":Unity] " + text);
}
