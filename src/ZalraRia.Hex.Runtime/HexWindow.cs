/*
 * Runs an in-game menu window for the plugin. Tick is called every frame: it tears everything down
 * when the plugin, UI or local player is unavailable, toggles the window with the menu key, and
 * calls Draw when something marks the window dirty. Draw rebuilds the tab buttons and a virtual
 * list of rows for the current tab, and keeps the row keys in the same order so they can serve as
 * gamepad focus rows. Each row binder registers cleanup actions, plus an update closure that Tick
 * reruns to refresh usability from settings, ownership and mischief queries. The spawn tab adds a
 * header and lays catalog entries out four to a row; a Harmony prefix moves pad focus between
 * rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Hex.Runtime.Native;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UI = ZalraRia.Cyribex.Crucible.UI;

namespace ZalraRia.Hex.Runtime;

internal static partial class HexWindow
{
    /// <summary>
    /// Entries loaded by CatalogHeader for the current kind (creatures or items). ClearCatalog
    /// resets this to empty.
    /// </summary>
    static IReadOnlyList<HexSpawnCatalog.Entry> catalog = Array.Empty<HexSpawnCatalog.Entry>();
    static readonly List<Selectable> catalogControls = new();
    static readonly List<GameObject> catalogObjects = new();
    /// <summary>
    /// Maps each bound catalog row rect to its tile buttons in column order. PreserveCatalogColumn
    /// reads it, and the row's cleanup removes the entry.
    /// </summary>
    static readonly Dictionary<RectTransform, List<Button>> catalogTiles = new();
    static UI.KitTextField catalogField;
    static UI.KitToggle catalogEnable, catalogKind;
    static TMPro.TMP_Text catalogCount;
    /// <summary>
    /// catalogDirty makes TickCatalog refill the catalog rows. spawnCreatures chooses between the
    /// creature and item catalogs.
    /// </summary>
    static bool catalogDirty, spawnCreatures;
    static string search = "", category = "";
    static string skillShape = "", tab = "cheats", language = "";
    /// <summary>
    /// Session generation the window was built in. -1 means no window.
    /// </summary>
    static long session = -1;
    /// <summary>
    /// Radius passed to the confirmed kill, drops and tame debug actions.
    /// </summary>
    static int debugRadius = 50;
    static KitWindow window;
    static readonly List<Button> tabs = new();
    static KitVirtualList list;
    /// <summary>
    /// Row keys in the same order as the list's rows. A key's index plus an offset gives its
    /// gamepad focus row.
    /// </summary>
    static readonly List<string> keys = new();
    /// <summary>
    /// Actions to run when a row rect is unbound or all rows are cleared, such as disposing toggles
    /// or dropping tile lists.
    /// </summary>
    static readonly Dictionary<RectTransform, List<Action>> cleanup = new();
    /// <summary>
    /// Per-row refresh closures. Tick runs all of them every frame while the window is open.
    /// </summary>
    static readonly Dictionary<RectTransform, Action> updates = new();
    static UI.KitToggle master;
    static Button close, panic;
    /// <summary>
    /// Unscaled time of the next skills-shape check, so the check runs at most once per second.
    /// </summary>
    static float nextSkills;
    static TMPro.TMP_Text hint;
    /// <summary>
    /// Incremented on every SetRows call so each new row set gets a fresh revision number.
    /// </summary>
    static long revision;
    static bool dirty;
    /// <summary>
    /// Set by Select so that the next Draw moves selection onto the newly chosen tab button.
    /// </summary>
    static bool focusTabAfterDraw;
    /// <summary>
    /// Player the window was built for. Tick rebuilds the window when the local player object
    /// changes.
    /// </summary>
    static Player actor;
    /// <summary>
    /// Harmony prefix on KitWindow's Pad method. Returning true lets the original handler run;
    /// returning false skips it.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(KitWindow), "Pad")]
    static class PadRows
    {
        static bool Prefix(KitWindow __instance, PadButton button)
        {
            // Handles only the left and right triggers on this window, and only while no text
            // field is being typed in and no dialog is open.
            if (__instance != window || window?.IsOpen != true || CyribexInput.Typing || UI.KitAlmanacDialog.Active != null ||
                list == null || button != PadButton.TriggerRight && button != PadButton.TriggerLeft) return true;
            GameObject current = EventSystem.current?.currentSelectedGameObject;
            // Acts only when the current selection sits inside the row list. Selections in the
            // tabs or the header keep the default pad behaviour.
            if (current == null || !current.transform.IsChildOf(list.Root)) return true;
            list.Tick();
            // Worked example: the focused key is at index 2 of 5 keys. Right trigger gives 3 and
            // left gives 1. At index 4, right gives 5, which is past the end, so the original
            // handler runs.
            int index = list.FocusedKey == null ? -1 : keys.IndexOf(list.FocusedKey);
            int next = index + (button == PadButton.TriggerRight ? 1 : -1);
            // With no focused key (index -1), or a move past either end, the press goes to the
            // default handler.
            if (index < 0 || next < 0 || next >= keys.Count) return true;
            CyribexInput.PadConsume(button);
            // On the catalog tab, focus moves to the same tile column in the next row instead of
            // the row's first control.
            if (CatalogTab) PreserveCatalogColumn(current, keys[next]);
            else list.Focus(keys[next]);
            return false;
        }
    }

    /// <summary>
    /// Adds a 100-unit row holding the spawn protection toggle. Its update closure keeps the value
    /// in sync and enables the toggle only when the plugin and debug tools are on, the local player
    /// is owned, and the World query allows it.
    /// </summary>
    static void SpawnProtectionRow(List<KitVirtualRow> rows)
    {
        rows.Add(new KitVirtualRow("spawn_protection", 100f,
            rect =>
            {
                cleanup[rect] = new();
                KitToggle toggle = KitToggle.Create(rect, "SpawnProtection",
                    HexSpawnProtection.IsEnabled,
                    value => Result(HexSpawnProtection.SetEnabled(value)),
                    new(42f, -34f), new(250f, 32f), Ui("on"), Ui("off"));
                toggle.Tooltip(HexText.Text("spawn_protection"),
                    HexText.Text("help_spawn_protection"));
                updates[rect] = () =>
                {
                    toggle.SetValue(HexSpawnProtection.IsEnabled);
                    BlockedOption allowed = CyribexMischief.Query(
                        "com.cyribex.hex", "SpawnProtection",
                        MischiefCategory.World);
                    toggle.SetUsable(Plugin.Settings.Enabled.Value &&
                        Plugin.Settings.DebugTools.Value &&
                        HexMovement.Owned(Player.m_localPlayer) && allowed.Allowed,
                        allowed.Allowed ? "" : CyribexBlockedOptions.Reason(
                            allowed.Reason));
                };
                // Registering Dispose means Unbind or ClearRows releases the toggle when the row
                // goes away.
                cleanup[rect].Add(toggle.Dispose);
                // Runs the refresh once right away so the toggle is correct before the next Tick.
                updates[rect]();
                Focus(rect, "spawn_protection");
            }, Unbind));
    }

    static bool CatalogTab => tab == "spawn";

    /// <summary>
    /// Builds the spawn-tab header on the window panel above the list. Draw calls it after the rows
    /// are set. It reloads the catalog for the current kind; if loading throws, the catalog becomes
    /// empty and the hint shows an unsupported message. The search text is kept between redraws,
    /// but the category filter is reset.
    /// </summary>
    static void CatalogHeader()
    {
        try { catalog = spawnCreatures ? HexSpawnCatalog.Creatures() : HexSpawnCatalog.Items(); }
        catch { catalog = Array.Empty<HexSpawnCatalog.Entry>(); Result(HexText.Text("spawn_unsupported")); }
        category = "";
        // Header controls are parented to the window panel, not to list rows, so they are recorded
        // in catalogControls and catalogObjects for ClearCatalog to remove.
        catalogField = UI.KitTextField.Create(window.Panel,
            "CatalogSearch", KitFieldMode.Ordinary, new(200f, -60f),
            new(360f, 32f), Ui("search"));
        if (catalogField != null)
        {
            Help(catalogField.Input.gameObject, Ui("search"),
                HexText.Text("help_catalog_search"));
            catalogField.Text = search;
            catalogField.Changed += SearchChanged;
            catalogControls.Add(catalogField.Input);
            // Focus grid positions are (column, row). Header controls use rows 1 and 2, and
            // catalog tiles start at row 3.
            window.Focusable(catalogField.Input, 1, 1);
        }
        Button categoryButton = UI.KitButton.Create(window.Panel, "CatalogCategory", Ui("category"),
            () =>
            {
                // Builds the choices as distinct categories sorted by localized name, with an
                // empty string first meaning no filter. Example: values ["", "Meadows"] become
                // names ["All", "<localized> (Meadows)"].
                string[] values = catalog.SelectMany(Categories).Distinct(
                    StringComparer.Ordinal).OrderBy(CategoryName,
                    StringComparer.CurrentCulture).Prepend("").ToArray();
                string[] names = values.Select(value => value.Length == 0 ? Ui("all") : CategoryName(value) + " (" + value + ")").ToArray();
                KitAlmanacChoice.Open(window, Ui("category"), names,
                    Array.Empty<string>(), false, selected =>
                {
                    // Accepts only a single selection and maps it back by display name. If two
                    // names were identical, the first match would win.
                    int choice = selected.Count == 1 ? Array.IndexOf(names, selected[0]) : -1;
                    if (choice >= 0) { category = values[choice]; catalogDirty = true; }
                });
            }, new(580f, -60f), new(200f, 32f));
        Button reload = UI.KitButton.Create(window.Panel, "CatalogReload", Ui("reload"),
            () => dirty = true, new(800f, -60f), new(150f, 32f));
        Help(categoryButton.gameObject, Ui("category"), HexText.Text("help_catalog_category"));
        Help(reload.gameObject, Ui("reload"), HexText.Text("help_catalog_reload"));
        catalogControls.Add(categoryButton);
        catalogControls.Add(reload);
        catalogObjects.Add(categoryButton.gameObject);
        catalogObjects.Add(reload.gameObject);
        window.Focusable(categoryButton, 2, 1);
        window.Focusable(reload, 3, 1);
        catalogEnable = UI.KitToggle.Create(window.Panel, "CatalogEnabled",
            Plugin.Settings.Spawning.Value,
            value => Plugin.Settings.SetPreference("spawning", value),
            new(200f, -104f), new(180f, 30f), Ui("on"), Ui("off"));
        catalogEnable.Tooltip(Label("spawning"), HexText.Text("spawning"));
        catalogControls.Add(catalogEnable.Button);
        window.Focusable(catalogEnable.Button, 1, 2);
        catalogKind = UI.KitToggle.Create(window.Panel, "CatalogKind", spawnCreatures,
            value => { spawnCreatures = value; dirty = true; }, new(390f, -104f),
            new(180f, 30f), Ui("creatures"), Ui("items"));
        catalogKind.Tooltip(Ui("spawn"), HexText.Text("help_spawn_kind"));
        catalogControls.Add(catalogKind.Button);
        window.Focusable(catalogKind.Button, 2, 2);
        catalogCount = UI.KitAlmanacDialog.Label(window.Panel, "CatalogCount",
            "", new(580f, -104f), new(370f, 34f), 14f);
        catalogObjects.Add(catalogCount.gameObject);
        // Moves the list down below the header (top -148, height 462) instead of the default
        // placement at -60 with height 550.
        UI.KitAlmanacDialog.Place(list.Root, new(200f, -148f), new(750f, 462f));
        DrawCatalog();
    }

    static void SearchChanged(string value)
    {
        search = value;
        catalogDirty = true;
    }

    /// <summary>
    /// Splits a comma-separated category string, trims each part and drops empty parts. Example: "
    /// A, ,B" gives ["A", "B"].
    /// </summary>
    static IEnumerable<string> Categories(HexSpawnCatalog.Entry entry) =>
        entry.Category.Split(',').Select(value => value.Trim()).Where(
            value => value.Length > 0);

    /// <summary>
    /// Localizes a category through a biome token for creatures or an item-type token for items.
    /// Example: "Meadows" becomes "$biome_meadows". If localization returns the token unchanged or
    /// in the bracketed "[biome_meadows]" form, the raw value "Meadows" is returned.
    /// </summary>
    static string CategoryName(string value)
    {
        if (value == "Unclassified") return Ui("unclassified");
        string token = "$" + (spawnCreatures ? "biome_" : "itemtype_") +
            value.ToLowerInvariant();
        string result = Localization.instance?.Localize(token) ?? token;
        return result == token || result == "[" + token.TrimStart('$') + "]" ? value : result;
    }

    /// <summary>
    /// Per-frame catalog upkeep, run after any Draw. It applies a pending filter change, refreshes
    /// the toggle values and captions so language changes show up, and gates the spawning toggle on
    /// the Item mischief decision.
    /// </summary>
    static void TickCatalog()
    {
        if (!CatalogTab) return;
        if (catalogDirty) DrawCatalog();
        catalogEnable?.SetValue(Plugin.Settings.Spawning.Value);
        catalogEnable?.SetLabels(Ui("on"), Ui("off"));
        catalogKind?.SetValue(spawnCreatures);
        catalogKind?.SetLabels(Ui("creatures"), Ui("items"));
        catalogEnable?.SetUsable(Plugin.Settings.Enabled.Value &&
            HexMovement.Owned(Player.m_localPlayer) &&
            CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Item)
                .Allowed);
    }

    static void DrawCatalog()
    {
        // Cleared before the early return, so a pending flag never lingers when the tab is not
        // showing.
        catalogDirty = false;
        if (list == null || !CatalogTab) return;
        // Keeps entries that have a prefab, match the search text and, when a category is set,
        // list that exact category (ordinal comparison).
        HexSpawnCatalog.Entry[] shown = catalog.Where(entry =>
            entry.Prefab != null && entry.Matches(search) &&
                (category.Length == 0 || Categories(entry).Contains(category,
                    StringComparer.Ordinal))).ToArray();
        if (catalogCount != null)
            catalogCount.text = HexText.Format("ui_catalog_count", shown.Length,
                category.Length == 0 ? Ui("all") : CategoryName(category));
        List<KitVirtualRow> rows = new();
        // Groups the filtered entries four to a row. Example: 10 entries give rows starting at 0,
        // 4 and 8, holding 4, 4 and 2 tiles.
        for (int index = 0; index < shown.Length; index += 4)
        {
            HexSpawnCatalog.Entry[] entries = shown.Skip(index).Take(4).ToArray();
            // A row's key is taken from the identity of its first entry.
            string key = "catalog:" + entries[0].Identity;
            rows.Add(new(key, 108f, rect => BindCatalog(rect, key, entries), Unbind));
        }
        // Replaces the keys and rows that Draw set for this tab, so the list then holds only
        // catalog rows.
        keys.Clear();
        keys.AddRange(rows.Select(row => row.Key));
        list.SetRows(rows, ++revision);
    }

    /// <summary>
    /// Creates up to four tiles in one catalog row, each opening the spawn editor for its entry.
    /// Tiles sit 177 units apart (169 wide plus an 8-unit gap). The update closure shows lock
    /// badges when the Item category is denied, and blocks each tile by the Spawn.Create query
    /// together with the enabled, spawning and ownership checks.
    /// </summary>
    static void BindCatalog(RectTransform rect, string key, HexSpawnCatalog.Entry[] entries)
    {
        cleanup[rect] = new();
        List<Button> buttons = new();
        List<Image> locks = new();
        List<HexCatalogLiteralTooltip> tips = new();
        catalogTiles[rect] = buttons;
        for (int index = 0; index < entries.Length; index++)
        {
            HexSpawnCatalog.Entry entry = entries[index];
            Button button = UI.KitButton.Create(rect, "Tile" + index,
                "", () => SpawnEditor(entry),
                new(index * 177f, 0f), new(169f, 98f));
            buttons.Add(button);
            locks.Add(LockBadge(button.transform, new(143f, -7f)));
            GameObject icon = new("NativeIcon", typeof(RectTransform), typeof(Image))
            { layer = rect.gameObject.layer };
            icon.transform.SetParent(button.transform, false);
            Image image = icon.GetComponent<Image>();
            image.raycastTarget = false;
            image.preserveAspect = true;
            // Entries without an icon fall back to the check glyph.
            image.sprite = entry.Icon != null ? entry.Icon : KitGlyphSprites.Of(KitGlyph.Check);
            UI.KitAlmanacDialog.Place(image.rectTransform, new(60f, -5f), new(48f, 48f));
            TMPro.TMP_Text caption = UI.KitAlmanacDialog.Label(button.transform,
                "NativeName", entry.Name, new(5f, -57f), new(159f, 36f), 13f);
            caption.alignment = TMPro.TextAlignmentOptions.Top;
            caption.overflowMode = TMPro.TextOverflowModes.Truncate;
            HexCatalogLiteralTooltip tip = button.gameObject.AddComponent<HexCatalogLiteralTooltip>();
            tip.Topic = entry.Name;
            tip.Detail = entry.Identity + "\n" +
                string.Join(", ", Categories(entry).Select(CategoryName)) + "\n\n" +
                HexText.Text("help_spawn_editor");
            tips.Add(tip);
        }
        updates[rect] = () =>
        {
            foreach (Image badge in locks)
                badge.gameObject.SetActive(!CyribexMischief.Decide("com.cyribex.hex", MischiefCategory.Item).Allowed);
            for (int index = 0; index < buttons.Count; index++)
            {
                KitControlDecision decision = KitButton.Block(buttons[index],
                    CyribexMischief.Query("com.cyribex.hex", "Spawn.Create", MischiefCategory.Item),
                    Plugin.Settings.Enabled.Value && Plugin.Settings.Spawning.Value &&
                    HexMovement.Owned(Player.m_localPlayer));
                // The tooltip's Literal flag follows whether the tile is currently interactable.
                tips[index].Literal = decision.Interactable;
                Help(buttons[index].gameObject, tips[index].Topic, tips[index].Detail, decision.Tooltip);
            }
        };
        // Removing the tile list on unbind keeps PreserveCatalogColumn from matching buttons of
        // rows that are no longer bound.
        cleanup[rect].Add(() => catalogTiles.Remove(rect));
        updates[rect]();
        int row = keys.IndexOf(key);
        for (int index = 0; index < buttons.Count; index++)
            window.Focusable(buttons[index], index + 1, row + 3);
    }

    /// <summary>
    /// Creates an 18-unit lock icon tinted with the warning colour. It does not take raycasts, so
    /// clicks pass through to the button underneath.
    /// </summary>
    static Image LockBadge(Transform parent, Vector2 position)
    {
        GameObject badge = new("AuthorityLock", typeof(RectTransform), typeof(Image))
        { layer = parent.gameObject.layer };
        badge.transform.SetParent(parent, false);
        Image image = badge.GetComponent<Image>();
        image.sprite = KitGlyphSprites.Of(KitGlyph.Lock);
        image.raycastTarget = false;
        image.color = KitAppearance.Color(KitColorRole.Warning);
        UI.KitAlmanacDialog.Place(image.rectTransform, position, new(18f, 18f));
        return image;
    }

    /// <summary>
    /// Finds which tile column holds the current selection (column 0 if none matches), lets the
    /// list focus the next row, then moves selection to the same column in whichever row now holds
    /// the selection. Example: column 3 moving into a row with two tiles selects index 1. If that
    /// tile is not interactable, the list's own choice stays.
    /// </summary>
    static void PreserveCatalogColumn(GameObject selected, string next)
    {
        int selectedColumn = 0;
        foreach (List<Button> buttons in catalogTiles.Values)
        {
            int column = buttons.FindIndex(button => button != null && button.gameObject == selected);
            if (column >= 0) { selectedColumn = column; break; }
        }
        list.Focus(next);
        GameObject first = EventSystem.current?.currentSelectedGameObject;
        foreach (List<Button> buttons in catalogTiles.Values)
        {
            if (!buttons.Any(button => button != null && button.gameObject == first)) continue;
            Button target = buttons[Math.Min(selectedColumn, buttons.Count - 1)];
            if (target != null && target.IsInteractable())
                EventSystem.current?.SetSelectedGameObject(target.gameObject);
            return;
        }
    }

    /// <summary>
    /// Undoes CatalogHeader: it unregisters and retires the header controls, unsubscribes the
    /// search handler and empties the catalog state. Tiles belong to list rows and are released
    /// through Unbind.
    /// </summary>
    static void ClearCatalog()
    {
        HexCatalogLiteralTooltip.Restore();
        foreach (Selectable control in catalogControls) window?.Unfocusable(control);
        catalogControls.Clear();
        if (catalogField != null) { catalogField.Changed -= SearchChanged; catalogField.Destroy(); catalogField = null; }
        if (catalogEnable != null)
        {
            if (catalogEnable.Button != null) UI.KitUnity.Retire(catalogEnable.Button.gameObject);
            catalogEnable.Dispose();
            catalogEnable = null;
        }
        if (catalogKind != null)
        {
            if (catalogKind.Button != null) UI.KitUnity.Retire(catalogKind.Button.gameObject);
            catalogKind.Dispose();
            catalogKind = null;
        }
        foreach (GameObject obj in catalogObjects)
            if (obj != null) UI.KitUnity.Retire(obj);
        catalogObjects.Clear();
        catalogCount = null;
        catalog = Array.Empty<HexSpawnCatalog.Entry>();
        catalogTiles.Clear();
        catalogDirty = false;
    }

    /// <summary>
    /// Preferred width of the button's first text child, or 0 when there is no button or no text.
    /// </summary>
    static float CaptionWidth(Button button)
    {
        TMPro.TMP_Text source = button == null ? null : button.GetComponentInChildren<TMPro.TMP_Text>(true);
        return source == null ? 0f : source.GetPreferredValues(source.text).x;
    }

    /// <summary>
    /// Stretches the button's caption to fill the whole button by zeroing its offsets between full
    /// anchors.
    /// </summary>
    static void Roomy(Button button)
    {
        TMPro.TMP_Text text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
        if (text == null) return;
        RectTransform rect = text.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Localized UI strings use a "ui_" prefix and labels use "label_".
    /// </summary>
    static string Ui(string key) =>
        HexText.Text("ui_" + key);
    static string Label(string key) =>
        HexText.Text("label_" + key);

    /// <summary>
    /// Per-frame driver. The order matters: availability and identity checks come first, then the
    /// menu key, then the closed-window exit. While open, language and skill changes mark the
    /// window dirty before Draw runs, and TickCatalog, the list and the row updates run after Draw
    /// so they see the fresh rows.
    /// </summary>
    internal static void Tick()
    {
        if (!Plugin.Ready || !Plugin.Active || !CyribexHeadless.AllowsUi || Player.m_localPlayer == null)
        {
            Shutdown();
            return;
        }
        // A different local player object or a newer session generation invalidates the whole
        // window, which is then rebuilt on the next Open.
        if (window != null && (actor != Player.m_localPlayer ||
            session != Cyribex.Crucible.Plugin.Session.Generation))
            Shutdown();
        // The menu key is read in the window context while open and the gameplay context
        // otherwise, so one key both opens and closes the window.
        if (CyribexInput.Pressed(Plugin.Settings.MenuKey,
            window?.IsOpen == true ? InputContext.WindowOpen : InputContext.Gameplay))
            { if (window?.IsOpen == true) window.Close(); else Open(); }
        if (window?.IsOpen != true) return;
        master?.SetValue(Plugin.Settings.Enabled.Value);
        if (language != CyribexBlockedOptions.Language)
        {
            language = CyribexBlockedOptions.Language;
            dirty = true;
        }
        if (tab == "skills" && Time.unscaledTime >= nextSkills)
        {
            nextSkills = Time.unscaledTime + 1f;
            // Shape string from the registry revision plus the skill ids, e.g. "3:1,2,101". A
            // changed shape redraws the skills tab.
            string shape = CyribexSkills.Registry.Revision + ":" + string.Join(",",
                Player.m_localPlayer.GetSkills().m_skills
                    .Where(definition => definition != null).Select(definition => (int)definition.m_skill));
            if (shape != skillShape) { skillShape = shape; dirty = true; }
        }
        PadTabs();
        if (dirty) Draw();
        TickCatalog();
        list?.Tick();
        // Copied to an array so the dictionary can change during the loop without breaking
        // enumeration.
        foreach (Action update in updates.Values.ToArray()) update();
    }

    /// <summary>
    /// Builds the window lazily when no panel exists, first calling Shutdown to drop leftover state
    /// and recording the player and session it belongs to. The top bar holds the title, master
    /// toggle, panic and close buttons in focus row 0, columns 1 to 3.
    /// </summary>
    internal static void Open()
    {
        if (!Plugin.Ready || !Plugin.Active || !CyribexHeadless.AllowsUi || Player.m_localPlayer == null ||
            UI.KitCanvas.Font == null) return;
        if (window?.Panel == null)
        {
            Shutdown();
            actor = Player.m_localPlayer;
            session = Cyribex.Crucible.Plugin.Session.Generation;
            window = KitWindow.Create("Hex", new Vector2(980f, 680f));
            if (window == null) return;
            TMPro.TMP_Text title = UI.KitAlmanacDialog.Label(window.Panel, "Title", "Hex", new(20f, -12f), new(220f, 32f), 24f);
            if (UI.KitCanvas.Heading != null) title.font = UI.KitCanvas.Heading;
            master = UI.KitToggle.Create(window.Panel, "Master", Plugin.Settings.Enabled.Value,
                value => CyribexConfig.Amend(Plugin.Settings.Enabled, value), new(270f, -12f), new(160f, 32f),
                Ui("on"), Ui("off"));
            master.Tooltip("Hex", HexText.Text("enabled"));
            window.Focusable(master.Button, 1, 0);
            panic = UI.KitButton.Create(window.Panel, "Panic", Ui("panic"), () => Plugin.Settings.PanicReset(), new(620f, -12f), new(150f, 32f));
            close = UI.KitButton.Create(window.Panel, "Close", Ui("close"), () => window?.Close(), new(800f, -12f), new(150f, 32f));
            Help(panic.gameObject, Ui("panic"), HexText.Text("panic"));
            Help(close.gameObject, Ui("close"), HexText.Text("help_close"));
            window.Focusable(panic, 2, 0);
            window.Focusable(close, 3, 0);
            hint = UI.KitAlmanacDialog.Label(window.Panel, "Hint", "", new(200f, -620f), new(750f, 45f), 14f);
            // Reopening marks the window dirty, and closing disposes any dialog that belongs to
            // this window.
            window.Opened += () => dirty = true;
            window.Closed += CloseEditor;
        }
        // Every call opens the window, forces a redraw and selects the master toggle.
        window.Open();
        dirty = true;
        if (master?.Button != null && EventSystem.current != null)
            EventSystem.current.SetSelectedGameObject(master.Button.gameObject);
    }

    /// <summary>
    /// Disposes the active dialog only when this window is its parent.
    /// </summary>
    static void CloseEditor() { if (window != null && KitAlmanacDialog.Active?.Parent == window) KitAlmanacDialog.Active.Dispose(); }
    static void Result(string value) { if (hint != null) hint.text = value; }
    /// <summary>
    /// Switching tabs closes any dialog, clears the hint and asks the next Draw to rebuild and
    /// focus the new tab button.
    /// </summary>
    static void Select(string value) { CloseEditor(); tab = value; dirty = focusTabAfterDraw = true; Result(""); }

    /// <summary>
    /// Rebuilds the window contents from scratch: rows and catalog are cleared, tabs are recreated,
    /// and a new list is filled with preference rows followed by the tab's action rows. Every
    /// binder takes its focus row from the keys list, which is filled before SetRows.
    /// </summary>
    static void Draw()
    {
        if (window == null || Plugin.Settings == null) return;
        dirty = false;
        ClearRows();
        // Each old tab is deactivated and renamed before Destroy, because Unity delays destruction
        // to the end of the frame and the object would otherwise stay visible and findable by name
        // until then.
        foreach (Button old in tabs) { window.Unfocusable(old); old.gameObject.SetActive(false); old.name = "retired"; UnityEngine.Object.Destroy(old.gameObject); }
        tabs.Clear();
        List<Button> made = UI.KitTabs.Place(
            window.Panel, HexMenu.Tabs.Select(id => new KitTab
            {
                Id = id, Caption = Ui(id),
                Click = () => Select(id)
            }).ToArray(), tab, 20f, 60f, 160f);
        for (int index = 0; index < made.Count; index++)
        {
            Button button = made[index];
            // Tabs are restacked 48 units apart. Example: index 2 is placed at y -156.
            UI.KitAlmanacDialog.Place((RectTransform)button.transform, new(20f, -60 - index * 48), new(160f, 40f));
            // Assumes KitTabs.Place returns the buttons in the same order as HexMenu.Tabs.
            Help(button.gameObject, Ui(VisibleTabs()[index]), HexText.Format("help_tab", Ui(VisibleTabs()[index])));
            tabs.Add(button);
            // Tab buttons use focus column 0, at rows 1 and down.
            window.Focusable(button, 0, index + 1);
        }
        list = KitVirtualList.Create(window.Panel, "HexRows", new(750f, 550f),
            parent =>
            {
                GameObject go = new("HexRow", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                return (RectTransform)go.transform;
            });
        if (list == null) return;
        UI.KitAlmanacDialog.Place(list.Root, new(200f, -60f), new(750f, 550f));
        List<KitVirtualRow> rows = new();
        foreach (string preference in HexMenu.Preferences[tab])
        {
            BepInEx.Configuration.ConfigEntryBase entry = Plugin.Settings.PreferenceEntries()[preference];
            // Row heights: debug_mode 144, local_time_minute 170 (room for the time preset buttons
            // at y -128), integer settings 130, everything else 96.
            rows.Add(new(preference, preference == "debug_mode" ? 144 : preference == "local_time_minute" ? 170 :
                entry.SettingType == typeof(int) ? 130 : 96,
                rect => BindPreference(rect, preference, entry), Unbind));
        }
        if (tab == "cheats")
        {
            ActionRow(rows, "heal", HexText.Text("actions_heal"), () => HexActions.Execute(new[] { "heal" }));
            ActionRow(rows, "rested", HexText.Text("actions_rested"), () => HexActions.Execute(new[] { "rested" }));
            ActionRow(rows, "power", HexText.Text("actions_power"), () =>
            {
                // The power choice runs only when exactly one option is picked. The row itself
                // returns an empty hint, and the chosen action's result is shown when it runs.
                KitAlmanacChoice.Open(window, HexText.Text("actions_power"),
                    new[] { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Ashlands", "GP_DeepNorth" },
                    Array.Empty<string>(), false,
                    values => { if (values.Count == 1) Result(HexActions.Execute(new[] { "power", values[0] })); });
                return "";
            });
        }
        if (tab == "movement") ActionRow(rows, "reset_speeds", HexText.Text("speeds_reset_all"), () => Plugin.Settings.ResetSpeeds());
        if (tab == "map")
        {
            ActionRow(rows, "poi", HexText.Text("poi_actual"), HexPoi.Request);
            ActionRow(rows, "estimatepoi", HexText.Text("poi_estimate"), HexPoi.RequestEstimate);
            ActionRow(rows, "clearpoi", HexText.Text("poi_clear"), HexPoi.Clear);
            ActionRow(rows, "reveal", HexText.Text("map_reveal"), () => HexMap.Execute(new[] { "map", "reveal" }));
            ActionRow(rows, "reset", HexText.Text("map_reset"), ConfirmMapReset);
            ActionRow(rows, "seed", HexText.Text("seed_label"), () => HexInformation.Seed());
        }
        if (tab == "debug")
        {
            SpawnProtectionRow(rows);
            rows.Add(new("debug:radius", 90f, BindRadius, Unbind));
            foreach (string action in new[] { "fly", "build", "kill", "drops", "tame", "event" })
                ActionRow(rows, "debug_" + action, HexText.Text("debug_" + action), () => DebugAction(action));
        }
        if (tab == "skills")
        {
            // When the skills catalog is unavailable, no skill rows are added and the reason goes
            // to the hint.
            if (HexSkills.Catalog(out IReadOnlyList<HexSkills.Row> skills, out string unavailable))
                foreach (HexSkills.Row row in skills)
                    rows.Add(new("skill:" + (int)row.Type, 100f, rect => BindSkill(rect, row), Unbind));
            else Result(unavailable);
        }
        if (tab == "presets") PresetRows(rows);
        keys.Clear();
        keys.AddRange(rows.Select(row => row.Key));
        list.SetRows(rows, ++revision);
        // Runs after SetRows, and DrawCatalog then replaces this tab's rows with catalog rows.
        if (CatalogTab) CatalogHeader();
        // Captions and tooltips on the fixed top-bar controls are refreshed on every Draw so a
        // language change reaches them.
        master?.SetLabels(Ui("on"), Ui("off"));
        master?.Tooltip("Hex", HexText.Text("enabled"));
        if (close != null) Help(close.gameObject, Ui("close"), HexText.Text("help_close"));
        if (panic != null) Help(panic.gameObject, Ui("panic"), HexText.Text("panic"));
        if (close != null) GameButtons.Caption(close.gameObject, Ui("close"));
        if (panic != null) GameButtons.Caption(panic.gameObject, Ui("panic"));
        if (focusTabAfterDraw && EventSystem.current != null)
        {
            focusTabAfterDraw = false;
            int choice = Array.IndexOf(VisibleTabs(), tab);
            // Skips the focus move while a dialog is open, or when the tab is not among the
            // created buttons.
            if (UI.KitAlmanacDialog.Active == null && choice >= 0 && choice < tabs.Count)
                EventSystem.current.SetSelectedGameObject(tabs[choice].gameObject);
        }
    }

    static string[] VisibleTabs() => HexMenu.Tabs.ToArray();

    /// <summary>
    /// Cycles tabs with the shoulder bumpers. It acts only while the selection is inside this
    /// window's panel and no active sibling after the panel sits above it. Wrap example: with 5
    /// tabs, left from index 0 gives (0 + 5 - 1) % 5 = 4.
    /// </summary>
    static void PadTabs()
    {
        if (window?.IsOpen != true || !CyribexInput.Allows(InputContext.WindowOpen) ||
            CyribexInput.Typing || UI.KitAlmanacDialog.Active != null) return;
        GameObject selected = EventSystem.current?.currentSelectedGameObject;
        if (selected == null || !selected.activeInHierarchy ||
            !selected.transform.IsChildOf(window.Panel)) return;
        Transform parent = window.Panel.parent;
        for (int index = window.Panel.GetSiblingIndex() + 1; parent != null && index < parent.childCount; index++)
            if (parent.GetChild(index).gameObject.activeInHierarchy) return;
        string[] values = VisibleTabs();
        int current = Array.IndexOf(values, tab);
        if (current < 0 || values.Length == 0) return;
        if (CyribexInput.PadDown(PadButton.BumperLeft))
        {
            CyribexInput.PadConsume(PadButton.BumperLeft);
            Select(values[(current + values.Length - 1) % values.Length]);
        }
        else if (CyribexInput.PadDown(PadButton.BumperRight))
        {
            CyribexInput.PadConsume(PadButton.BumperRight);
            Select(values[(current + 1) % values.Length]);
        }
    }

    /// <summary>
    /// Creates one button per time preset at y -128, 177 units apart, each setting
    /// local_time_minute to the preset minute. It returns a closure that blocks each button by its
    /// Movement query and the enabled and ownership checks.
    /// </summary>
    static Action TimePresetButtons(RectTransform rect)
    {
        List<(Button Button, string Topic, string Caption)> controls = new();
        const float width = 169f, height = 34f, gap = 8f;
        for (int index = 0; index < HexMenu.TimePresets.Count; index++)
        {
            (string Name, int Minute) preset = HexMenu.TimePresets[index];
            string caption = HexText.Text("time_" + preset.Name);
            Button button = UI.KitButton.Create(rect, "Time" + index, caption,
                () => Result(Plugin.Settings.SetPreference("local_time_minute", preset.Minute) ?
                    HexText.Text("time_applied") : HexText.Text("actions_denied")),
                new(index * (width + gap), -128), new(width, height));
            Roomy(button);
            controls.Add((button, "time_" + preset.Name, caption));
        }
        return () =>
        {
            foreach ((Button Button, string Topic, string Caption) control in controls)
            {
                KitControlDecision decision = KitButton.Block(control.Button,
                    CyribexMischief.Query("com.cyribex.hex", control.Topic, MischiefCategory.Movement),
                    Plugin.Settings.Enabled.Value && HexMovement.Owned(Player.m_localPlayer));
                Help(control.Button.gameObject, control.Caption, HexText.Text("local_time_minute"), decision.Tooltip);
            }
        };
    }

    /// <summary>
    /// Fly and build run at once with no confirmation and radius 0. Kill, drops, tame and event
    /// need debug tools and no open dialog, and ask for confirmation with server or remote wording.
    /// The confirmed callback runs only if the actor, session and network instance captured here
    /// are still current, so an answer given after a reconnect or player change does nothing.
    /// </summary>
    internal static string DebugAction(string action)
    {
        bool server = ZNet.instance != null && ZNet.instance.IsServer();
        if (action != "kill" && action != "drops" && action != "tame" && action != "event")
            return HexDebug.Execute(action, false, 0f);
        if (!HexDebug.Tools) return HexText.Text("debug_unavailable");
        if (UI.KitAlmanacDialog.Active != null) return HexText.Text("actions_unavailable");
        Open();
        Player capturedActor = actor;
        long capturedSession = session;
        ZNet capturedNet = ZNet.instance;
        string body = action == "event" ? "debug_confirm_event_body" : server
            ? "debug_confirm_" + action + "_body" : "debug_confirm_remote_" + action + "_body";
        UI.KitAlmanacTextEditor.Confirm(window, HexText.Text("debug_" + action), HexText.Text(body),
            () => { if (actor == capturedActor && capturedActor == Player.m_localPlayer && session == capturedSession && capturedSession == Cyribex.Crucible.Plugin.Session.Generation && capturedNet == ZNet.instance) Result(action == "event" ? HexDebug.Execute(action, true, 0f) : HexDebug.Execute(action, true, debugRadius)); });
        return "";
    }

    /// <summary>
    /// Checks HexMap.PrepareReset before asking, then captures the player, network, session
    /// generation and minimap. If any of them changed before confirmation, the reset is not run and
    /// the hint reports unavailable.
    /// </summary>
    internal static string ConfirmMapReset()
    {
        string denied;
        if (!HexMap.PrepareReset(out denied)) return denied;
        if (UI.KitAlmanacDialog.Active != null) return HexText.Text("actions_unavailable");
        Open();
        if (window == null) return HexText.Text("actions_unavailable");
        Player currentActor = Player.m_localPlayer;
        ZNet currentNet = ZNet.instance;
        long generation = Cyribex.Crucible.Plugin.Session.Generation;
        Minimap currentMap = Minimap.instance;
        UI.KitAlmanacTextEditor.Confirm(window, HexText.Text("map_reset"), HexText.Text("map_confirm_reset"),
            () => { if (currentActor != Player.m_localPlayer || currentNet != ZNet.instance || generation != Cyribex.Crucible.Plugin.Session.Generation || currentMap != Minimap.instance) { Result(HexText.Text("map_unavailable")); return; } Result(HexMap.Execute(new[] { "map", "reset", "confirm" })); });
        return "";
    }

    /// <summary>
    /// Adds a 44-unit row with one 700-wide button whose returned text goes to the hint. Ids map to
    /// a mischief category; ids with no category (such as clearpoi, reset_speeds, savepreset,
    /// reloadpresets) get no update closure and their buttons are never blocked by it.
    /// </summary>
    static void ActionRow(List<KitVirtualRow> rows, string id, string title, Func<string> action)
    {
        rows.Add(new("action:" + id, 44, rect =>
        {
            cleanup[rect] = new();
            Button button = UI.KitButton.Create(rect, "Action", title, () => Result(action()), Vector2.zero, new(700, 34));
            Help(button.gameObject, title, ActionHelp(id));
            MischiefCategory? category = id == "debug_build" ? MischiefCategory.World :
                id is "debug_kill" or "debug_drops" or "debug_tame" or "debug_event" ? MischiefCategory.Combat :
                id is "debug_fly" || id.StartsWith("time_", StringComparison.Ordinal) ? MischiefCategory.Movement :
                id == "power" ? MischiefCategory.BossPower :
                id is "heal" or "rested" ? MischiefCategory.Resource :
                id is "reveal" or "reset" or "seed" or "poi" or "estimatepoi" ?
                MischiefCategory.Reveal : null;
            if (category != null) updates[rect] = () =>
            {
                // The setting that gates the button: debug tools for debug ids, the seed page for
                // seed, map tools for map ids, and quick actions for the rest.
                bool enabled = id.StartsWith("debug_", StringComparison.Ordinal) ? HexDebug.Tools :
                    id == "seed" ? HexInformation.SeedPage : id is "reveal" or "reset" or "poi" or "estimatepoi" ? Plugin.Settings.MapTools.Value :
                    Plugin.Settings.QuickActions.Value;
                BlockedOption option = CyribexMischief.Query("com.cyribex.hex", id, category.Value);
                // When Timber is installed, debug_build stays disabled, and its tooltip names that
                // owner instead of the usual deny reason.
                bool timberOwned = id == "debug_build" && HexDebug.TimberInstalled;
                var deny = KitButton.Block(button, option, Plugin.Settings.Enabled.Value &&
                    enabled && HexMovement.Owned(Player.m_localPlayer) && !timberOwned);
                Help(button.gameObject, title, ActionHelp(id), timberOwned && option.Allowed
                    ? HexText.Text("debug_timbers_owner") : deny.Tooltip);
            };
            // Runs the refresh once, when one was registered, so the initial state is correct.
            Action update; if (updates.TryGetValue(rect, out update)) update();
            Focus(rect, "action:" + id);
        }, Unbind));
    }

    /// <summary>
    /// Adds save and reload rows followed by one row per preset name. Save opens a dialog whose
    /// field is validated by HexPresetJson.NameValid. Invalid names leave the dialog open; valid
    /// ones save and redraw. Each preset row has a load button, marked " *" when it is the selected
    /// preset (case-insensitive), and a delete button behind a confirmation.
    /// </summary>
    static void PresetRows(List<KitVirtualRow> rows)
    {
        ActionRow(rows, "savepreset", Ui("save_preset"), () =>
        {
            UI.KitAlmanacDialog dialog = UI.KitAlmanacDialog.Create(window, Ui("save_preset"), new(500f, 180f));
            if (dialog == null) return "";
            UI.KitTextField field = UI.KitTextField.Create(dialog.Panel,
                "Name", KitFieldMode.PresetName, new(20f, -60f), new(460f, 32f));
            Help(field.Input.gameObject, Ui("save_preset"), HexText.Text("preset_name_invalid"));
            field.Text = HexPresets.Selected;
            field.Validator = HexPresetJson.NameValid;
            // The dialog owns the field, so disposing the dialog destroys it.
            dialog.Own(field.Destroy);
            Button save = UI.KitButton.Create(dialog.Panel, "Save", Ui("save_preset"), () =>
            {
                if (!HexPresetJson.NameValid(field.Text)) return;
                string saved = field.Text;
                dialog.Dispose();
                Result(HexPresets.Execute(new[] { "preset", "save", saved }));
                dirty = true;
            }, new(280f, -120f), new(200f, 32f));
            Help(save.gameObject, Ui("save_preset"), HexText.Text("help_savepreset"));
            dialog.Window.Focusable(field.Input, 0, 0);
            dialog.Window.Focusable(save, 0, 1);
            return "";
        });
        ActionRow(rows, "reloadpresets", Ui("reload"), () =>
        {
            string result = HexPresets.Execute(new[] { "preset", "reload" });
            dirty = true;
            return result;
        });
        foreach (string name in HexPresets.Names)
        {
            rows.Add(new("preset:" + name, 48f, rect =>
            {
                cleanup[rect] = new();
                Button load = UI.KitButton.Create(rect, "Load",
                    name + (name.Equals(HexPresets.Selected, StringComparison.OrdinalIgnoreCase) ? " *" : ""), () =>
                {
                    Result(HexPresets.Execute(new[] { "preset", "load", name }));
                    dirty = true;
                }, Vector2.zero, new(520f, 34f));
                Button delete = KitButton.Create(rect, "Delete", Ui("delete"), () =>
                      UI.KitAlmanacTextEditor.Confirm(window, Ui("delete"), name, () =>
                      { Result(HexPresets.Execute(new[] { "preset", "delete", name })); dirty = true; }),
                    new(540f, 0), new(160f, 34f));
                Help(load.gameObject, name, HexText.Text("help_loadpreset"));
                Help(delete.gameObject, Ui("delete"), HexText.Text("help_deletepreset"));
                // Rich text is turned off so preset names are shown literally rather than parsed
                // as markup.
                foreach (TMPro.TMP_Text text in rect.GetComponentsInChildren<TMPro.TMP_Text>(true))
                    text.richText = false;
                Focus(rect, "preset:" + name);
            }, Unbind));
        }
    }

    /// <summary>
    /// Registers every selectable in the row for focus, in child order from column 1, at focus row
    /// key index + 1, leaving row 0 for the top bar. Rows whose key is missing are skipped.
    /// </summary>
    static void Focus(RectTransform rect, string key)
    {
        int row = keys.IndexOf(key);
        if (row < 0) return;
        int column = 1;
        foreach (Selectable selectable in rect.GetComponentsInChildren<Selectable>(true))
            window.Focusable(selectable, column++, row + 1);
    }

    /// <summary>
    /// Releases a row rect: unregisters focus, runs and drops its cleanups, removes its update, and
    /// destroys its children. Children are deactivated and renamed first because Destroy is
    /// deferred.
    /// </summary>
    static void Unbind(RectTransform rect)
    {
        foreach (Selectable selectable in rect.GetComponentsInChildren<Selectable>(true)) window?.Unfocusable(selectable);
        List<Action> cleanups;
        if (cleanup.TryGetValue(rect, out cleanups)) foreach (Action action in cleanups) action();
        cleanup.Remove(rect);
        updates.Remove(rect);
        foreach (Transform child in rect)
        {
            child.gameObject.SetActive(false);
            child.name = "retired";
            UnityEngine.Object.Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Clears the catalog, disposes the list, runs all remaining row cleanups from a snapshot, then
    /// empties the updates, cleanups and keys.
    /// </summary>
    static void ClearRows()
    {
        ClearCatalog();
        list?.Dispose(); list = null;
        foreach (List<Action> cleanups in cleanup.Values.ToArray()) foreach (Action action in cleanups) action();
        updates.Clear(); cleanup.Clear(); keys.Clear();
    }

    /// <summary>
    /// Closes any dialog, clears all rows and destroys the window, then resets every piece of state
    /// Open and Tick rely on, so the next Open starts fresh.
    /// </summary>
    internal static void Shutdown()
    {
        CloseEditor(); ClearRows();
        master?.Dispose(); master = null;
        window?.Close();
        window?.Destroy(); window = null; hint = null; tabs.Clear();
        dirty = focusTabAfterDraw = false; language = ""; actor = null; session = -1;
        panic = close = null; nextSkills = 0; skillShape = "";
    }

    /// <summary>
    /// Turns on raycasts for the control's graphic so it can receive the pointer, then sets the
    /// tooltip. A reason is appended after a blank line only when it is non-empty and differs from
    /// the purpose.
    /// </summary>
    static void Help(GameObject control, string title, string purpose, string reason = "")
    {
        Graphic target = control.GetComponent<Graphic>(); if (target != null) target.raycastTarget = true;
        UI.KitTooltip.Set(control, title, purpose + (reason.Length > 0 && reason != purpose ? "\n\n" + reason : ""));
    }

    /// <summary>
    /// Gives the same tooltip to the number field, both step buttons and the slider when there is
    /// one.
    /// </summary>
    static void NumberHelp(UI.KitAlmanacNumber number, string title, string purpose, string reason = "")
    {
        Help(number.Field.Input.gameObject, title, purpose, reason);
        Help(number.Less.gameObject, title, purpose, reason);
        Help(number.More.gameObject, title, purpose, reason);
        if (number.Slider != null) Help(number.Slider.gameObject, title, purpose, reason);
    }

    /// <summary>
    /// Maps an action id to its help text key. Kill, drops and tame use the same server or remote
    /// confirmation body that DebugAction shows, reset uses the reset confirmation text, and
    /// unknown ids fall back to quick_actions.
    /// </summary>
    static string ActionHelp(string id)
    {
        string topic;
        switch (id)
        {
            case "heal": topic = "help_heal"; break;
            case "rested": topic = "help_rested"; break;
            case "power": topic = "help_power"; break;
            case "reset_speeds": topic = "help_reset_speeds"; break;
            case "poi": topic = "help_poi"; break;
            case "estimatepoi": topic = "help_estimatepoi"; break;
            case "clearpoi": topic = "help_clearpoi"; break;
            case "reveal": topic = "help_reveal"; break;
            case "reset": topic = "map_confirm_reset"; break;
            case "seed": topic = "help_seed"; break;
            case "debug_kill":
                topic = ZNet.instance != null && ZNet.instance.IsServer() ? "debug_confirm_kill_body" : "debug_confirm_remote_kill_body"; break;
            case "debug_drops":
                topic = ZNet.instance != null && ZNet.instance.IsServer() ? "debug_confirm_drops_body" : "debug_confirm_remote_drops_body"; break;
            case "debug_tame":
                topic = ZNet.instance != null && ZNet.instance.IsServer() ? "debug_confirm_tame_body" : "debug_confirm_remote_tame_body"; break;
            case "debug_event": topic = "debug_confirm_event_body"; break;
            case "debug_fly": topic = "fly"; break;
            case "debug_build": topic = "debug_mode"; break;
            case "savepreset": topic = "help_savepreset"; break;
            case "reloadpresets": topic = "help_reloadpreset"; break;
            default: topic = "quick_actions"; break;
        }
        return HexText.Text(topic);
    }
}
