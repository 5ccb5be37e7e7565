// Stand-in for the game Valheim: the game session and its interface. Game (player profile), ZInput
// (keys held as the host sets them), Terminal/Console (console commands), Menu, MessageHud, Minimap
// (explored state, pins, the large map covering the screen), GameCamera, Localization, InventoryGui,
// UITooltip and Utils.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerProfile
{
    public string m_playerName = "";
    // Set once cheats are used; the game then grants no achievements.
    public bool m_usedCheats;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
}

public static class ZInput
{
    static HashSet<KeyCode> held = new(), previous = new();
    static Vector2 mouseDelta;

    // Stand-in only: the keys held (and the mouse movement) for the coming frame.
    public static void SetHeld(IEnumerable<KeyCode> keys, Vector2 mouseMove = default)
    {
        previous = held;
        held = new HashSet<KeyCode>(keys);
        mouseDelta = mouseMove;
    }

    // Screen position of the pointer; the host sets it.
    public static Vector3 pointerPosition { get; set; }
    public static bool GetKey(KeyCode key, bool logWarning = true) => held.Contains(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => held.Contains(key) && !previous.Contains(key);
    public static Vector2 GetMouseDelta() => mouseDelta;
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    // A command enters itself in Terminal.commands when made.
    public class ConsoleCommand
    {
        readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            // The description is dropped here. The game keeps it for its help listing.
            this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => action(args);
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new();
    // Stand-in only: every line added to a terminal, for the host to print.
    public static event Action<string> Printed;
    public bool m_cheat;
    public readonly List<string> m_chatBuffer = new();

    public bool IsCheatsEnabled() => m_cheat;

    public void AddString(string text)
    {
        m_chatBuffer.Add(text);
        Printed?.Invoke(text);
    }

    // Runs the line's command with the words of the line.
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out var command))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        try { command.RunAction(args); }
        catch (Exception error) { Debug.LogException(error); }
    }
}

public class Console : Terminal
{
    public static Console instance;
    // The console window: the console is visible while it is active.
    public RectTransform m_chatWindow;

    void Awake()
    {
        instance = this;
        if (m_chatWindow != null) return;
        m_chatWindow = (RectTransform)new GameObject("Chat", typeof(RectTransform)).transform;
        m_chatWindow.SetParent(transform, false);
        m_chatWindow.gameObject.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.gameObject.activeInHierarchy;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    // The pause menu: visible while active.
    public GameObject m_root;

    void Awake()
    {
        instance = this;
        if (m_root != null) return;
        m_root = new GameObject("Menu", typeof(RectTransform));
        m_root.transform.SetParent(transform, false);
        m_root.SetActive(false);
    }

    void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsVisible() => instance != null && instance.m_root != null && instance.m_root.activeInHierarchy;
    public void Show() => m_root.SetActive(true);
    public void Hide() => m_root.SetActive(false);
    public void OnClose() => Hide();
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    // Stand-in only: every message shown, for the host to print.
    public static event Action<MessageType, string> Shown;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool skipQueue = false, bool replace = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        // Nothing is drawn here, and the icon, skipQueue and replace arguments are ignored. The
        // game shows the message on its HUD.
        Shown?.Invoke(type, amount > 0 ? text + " x" + amount : text);
    }
}

public class Localization : MonoBehaviour
{
    public static Localization instance;
    static readonly Regex tokens = new(@"\$\w+");
    public readonly Dictionary<string, string> m_translations = new();
    string m_language = "English";

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public void AddWord(string key, string text) => m_translations[key] = text;
    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    // Replaces each $token with its translation; an unknown token stays as written.
    public string Localize(string text) =>
        string.IsNullOrEmpty(text) ? text : tokens.Replace(text, m => m_translations.TryGetValue(m.Value.Substring(1), out var word) ? word : m.Value);
}

public class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Icon4, Death, Bed, Boss, Ping, None }

    public class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        // Shown on the large map now.
        public bool m_visible;
    }

    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    // The map is m_textureSize cells square, each m_pixelSize world units wide, centred on the origin.
    public int m_textureSize = 256;
    public float m_pixelSize = 80f;
    public float m_exploreRadius = 100f;
    // Part of the map the large view shows (1 = all of it), and the zoom below which pin names show.
    public float m_largeZoom = 0.1f;
    public float m_showNamesZoom = 0.5f;
    // The large map covers the screen and stays centred on the local player.
    public RawImage m_mapImageLarge;
    public RectTransform m_pinRootLarge;
    public List<PinData> m_pins = new();
    public bool[] m_explored;

    public float LargeZoom => m_largeZoom;

    void Awake()
    {
        instance = this;
        m_explored = new bool[m_textureSize * m_textureSize];
        if (m_mapImageLarge == null)
        {
            var image = new GameObject("map_large", typeof(RectTransform));
            image.transform.SetParent(transform, false);
            m_mapImageLarge = image.AddComponent<RawImage>();
            var rect = m_mapImageLarge.rectTransform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.sizeDelta = Vector2.zero;
        }
        if (m_pinRootLarge == null)
        {
            m_pinRootLarge = (RectTransform)new GameObject("pins", typeof(RectTransform)).transform;
            m_pinRootLarge.SetParent(m_mapImageLarge.transform, false);
        }
        m_mapImageLarge.gameObject.SetActive(m_mode == MapMode.Large);
    }

    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        var player = Player.m_localPlayer;
        if (player != null)
        {
            Explore(player.transform.position, m_exploreRadius);
            WorldToMapPoint(player.transform.position, out var mx, out var my);
            m_mapImageLarge.uvRect = new Rect(mx - m_largeZoom / 2f, my - m_largeZoom / 2f, m_largeZoom, m_largeZoom);
        }
        if (m_mode == MapMode.Large && ZInput.GetKeyDown(KeyCode.Mouse2, true)) OnMapMiddleClick();
        UpdatePins();
    }

    public void SetMapMode(MapMode mode)
    {
        m_mode = mode;
        m_mapImageLarge.gameObject.SetActive(mode == MapMode.Large);
    }

    float MapSize => m_textureSize * m_pixelSize;

    public void WorldToMapPoint(Vector3 p, out float mx, out float my)
    {
        mx = p.x / MapSize + 0.5f;
        my = p.z / MapSize + 0.5f;
    }

    public Vector3 MapPointToWorld(float mx, float my) => new((mx - 0.5f) * MapSize, 0f, (my - 0.5f) * MapSize);

    // Position on a map image of the given uv rectangle and size.
    public Vector2 MapPointToLocalGuiPos(float mx, float my, Rect uvRect, Rect rect) =>
        new(rect.xMin + (mx - uvRect.xMin) / uvRect.width * rect.width, rect.yMin + (my - uvRect.yMin) / uvRect.height * rect.height);

    public bool IsPointVisible(Vector3 p, RawImage map)
    {
        WorldToMapPoint(p, out var mx, out var my);
        var uv = map.uvRect;
        return mx >= uv.xMin && mx <= uv.xMax && my >= uv.yMin && my <= uv.yMax;
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var uv = m_mapImageLarge.uvRect;
        return MapPointToWorld(uv.xMin + mousePos.x / Screen.width * uv.width, uv.yMin + mousePos.y / Screen.height * uv.height);
    }

    int Cell(float m) => Mathf.Clamp(Mathf.FloorToInt(m * m_textureSize), 0, m_textureSize - 1);

    public void Explore(Vector3 p, float radius)
    {
        WorldToMapPoint(p, out var mx, out var my);
        int cx = Cell(mx), cy = Cell(my), r = Mathf.CeilToInt(radius / m_pixelSize);
        for (int y = Math.Max(0, cy - r); y <= Math.Min(m_textureSize - 1, cy + r); y++)
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_textureSize - 1, cx + r); x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) m_explored[y * m_textureSize + x] = true;
    }

    public void ExploreAll() => Array.Fill(m_explored, true);
    public void Reset() => Array.Fill(m_explored, false);

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked };
        m_pins.Add(pin);
        return pin;
    }

    // A middle click pings the point under the pointer (one ping at a time).
    public void OnMapMiddleClick()
    {
        m_pins.RemoveAll(p => p.m_type == PinType.Ping);
        AddPin(ScreenToWorldPoint(ZInput.pointerPosition), PinType.Ping, "", false, false);
    }

    public void DebugTeleport(Vector3 pos)
    {
        var player = Player.m_localPlayer;
        if (player != null) player.TeleportTo(pos, player.transform.rotation, true);
    }

    void UpdatePins()
    {
        foreach (var pin in m_pins) pin.m_visible = m_mode == MapMode.Large && IsPointVisible(pin.m_pos, m_mapImageLarge);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_fov = 65f;
    // While true the camera flies free of the player.
    public bool m_freeFly;
    public Vector3 m_offset = new(0f, 2f, -4f);

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // Otherwise it follows the local player.
    void LateUpdate()
    {
        var player = Player.m_localPlayer;
        if (m_freeFly || player == null) return;
        transform.position = player.transform.position + player.transform.rotation * m_offset;
        transform.rotation = player.transform.rotation;
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public TMP_Text m_weight;

    void Awake()
    {
        instance = this;
        if (m_weight != null) return;
        var text = new GameObject("Weight", typeof(RectTransform));
        text.transform.SetParent(transform, false);
        m_weight = text.AddComponent<TextMeshProUGUI>();
    }

    void OnDestroy() { if (instance == this) instance = null; }
    void Update() { if (Player.m_localPlayer != null) UpdateInventoryWeight(Player.m_localPlayer); }

    void UpdateInventoryWeight(Player player) =>
        m_weight.text = Mathf.CeilToInt(player.GetInventory().GetTotalWeight()) + "/" + Mathf.CeilToInt(player.GetMaxCarryWeight());
}

public class UITooltip : MonoBehaviour
{
    // The tooltip shown on hover, with "Topic" and "Text" children.
    public string m_topic = "";
    public string m_text = "";
    GameObject m_tooltip;

    public void OnHoverStart(GameObject go)
    {
        if (m_tooltip != null) return;
        m_tooltip = new GameObject("Tooltip", typeof(RectTransform));
        m_tooltip.transform.SetParent(transform, false);
        foreach (var part in new[] { "Topic", "Text" })
        {
            var child = new GameObject(part, typeof(RectTransform));
            child.transform.SetParent(m_tooltip.transform, false);
            child.AddComponent<TextMeshProUGUI>();
        }
        UpdateTextElements();
    }

    public void HideTooltip()
    {
        if (m_tooltip != null) Destroy(m_tooltip);
        m_tooltip = null;
    }

    void OnDestroy() => HideTooltip();

    void UpdateTextElements()
    {
        var topic = Utils.FindChild(m_tooltip.transform, "Topic")?.GetComponent<TMP_Text>();
        var text = Utils.FindChild(m_tooltip.transform, "Text")?.GetComponent<TMP_Text>();
        if (topic != null) topic.text = Localization.instance != null ? Localization.instance.Localize(m_topic) : m_topic;
        if (text != null) text.text = Localization.instance != null ? Localization.instance.Localize(m_text) : m_text;
    }
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }

    // The first transform below parent (parent excluded) with the name.
    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType = IterativeSearchType.BreadthFirst)
    {
        var pending = new List<Transform>(parent.Cast<Transform>());
        while (pending.Count > 0)
        {
            var child = pending[0];
            pending.RemoveAt(0);
            if (child.name == name) return child;
            var children = child.Cast<Transform>().ToList();
            if (searchType == IterativeSearchType.DepthFirst) pending.InsertRange(0, children);
            else pending.AddRange(children);
        }
        return null;
    }
}
