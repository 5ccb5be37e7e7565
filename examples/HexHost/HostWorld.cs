// The host example's world: what the game sets up before the plug-ins run, built on the stand-ins. A host
// (server) world with a seed, the local player with items and skills, item and creature prefabs, a few
// creatures, a drop and a spawner nearby, a running event, boss and trader locations, terrain and a
// player base, and the game's interface singletons.
using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Object = UnityEngine.Object;

namespace HexHost;

/// <summary>
/// Build runs once per Host, before any plug-in loads. It leaves its results in global singletons:
/// ZNet.World, Player.m_localPlayer and the components on _GameMain. Host.Dispose clears the world
/// and the engine afterwards.
/// </summary>
public static class HostWorld
{
    /// <summary>
    /// The world name and seed go into the World that Build creates; the player name goes to both
    /// the profile and the local player.
    /// </summary>
    public const string WorldName = "Hexmoor", Seed = "gYq3tDpM2a", PlayerName = "Astrid";

    /// <summary>A player as the game spawns one, at the world's start point.</summary>
    public static Player NewPlayer(long id)
    {
        // The object is active, so each component's Awake runs as soon as AddComponent adds it.
        var body = new GameObject("Player");
        body.transform.position = new Vector3(20f, 0f, 12f);
        body.AddComponent<ZNetView>();
        body.AddComponent<Rigidbody>();
        body.AddComponent<CapsuleCollider>();
        body.AddComponent<ZSyncTransform>();
        var player = body.AddComponent<Player>();
        // Both the id and the name go in through SetPlayerID.
        player.SetPlayerID(id, PlayerName);
        return player;
    }

    public static void Build(string configPath)
    {
        // The directory is created first, then its full path is stored, so a relative argument is
        // resolved once against the current directory.
        Directory.CreateDirectory(configPath);
        Paths.ConfigPath = Path.GetFullPath(configPath);
        // The world exists before the generator is initialized from it and before any component
        // that reads ZNet.World is added.
        ZNet.World = new World(WorldName, Seed);
        WorldGenerator.Initialize(ZNet.World);

        var game = new GameObject("_GameMain");
        var localization = game.AddComponent<Localization>();
        // The keys match the tokens built below: Item turns "SwordBronze" into
        // "$item_swordbronze", which is key "item_swordbronze", and Creature turns "Greydwarf"
        // into "$enemy_greydwarf".
        foreach (var (key, word) in new[] { ("item_wood", "Wood"), ("item_stone", "Stone"), ("item_swordbronze", "Bronze sword"),
                     ("enemy_boar", "Boar"), ("enemy_greydwarf", "Greydwarf"), ("enemy_neck", "Neck"), ("enemy_eikthyr", "Eikthyr"),
                     ("enemy_gdking", "The Elder") })
            localization.AddWord(key, word);
        // Game and the network, scene, object database and environment managers all sit on one
        // object.
        game.AddComponent<Game>().m_playerProfile.m_playerName = PlayerName;
        game.AddComponent<ZNet>();
        game.AddComponent<ZDOMan>();
        var scene = game.AddComponent<ZNetScene>();
        var db = game.AddComponent<ObjectDB>();
        game.AddComponent<EnvMan>();

        // Prefabs sit under an inactive root: their Awake runs only in the copies.
        var root = new GameObject("_Prefabs");
        // Prefabs are children of an inactive root, so they are inactive in the hierarchy and
        // their Awake is deferred. Instantiate puts each copy at the scene root, where it is
        // active and wakes.
        root.SetActive(false);
        // Every prefab gets a ZNetView and is registered in the scene's prefab list; items are
        // also added to ObjectDB.
        GameObject Prefab(string name, params Type[] parts)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<ZNetView>();
            foreach (var part in parts) go.AddComponent(part);
            scene.m_prefabs.Add(go);
            return go;
        }
        // Sets only the shared item data; the name token is "$item_" plus the lowercased prefab
        // name.
        GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack, int quality, float weight)
        {
            var go = Prefab(name, typeof(ItemDrop));
            var shared = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            shared.m_maxQuality = quality;
            shared.m_weight = weight;
            db.m_items.Add(go);
            return go;
        }
        // Wood and Stone: stacks of 50, one quality level, weight 2.
        var wood = Item("Wood", ItemDrop.ItemData.ItemType.Material, 50, 1, 2f);
        var stone = Item("Stone", ItemDrop.ItemData.ItemType.Material, 50, 1, 2f);
        // A single-stack sword with four quality levels, weight 0.8.
        var sword = Item("SwordBronze", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 4, 0.8f);
        var blade = sword.GetComponent<ItemDrop>().m_itemData.m_shared;
        // Durability use is on with a maximum of 200, plus 35 slash damage and a horizontal swing
        // that reaches 2.5.
        blade.m_useDurability = true;
        blade.m_maxDurability = 200f;
        blade.m_damages.m_slash = 35f;
        blade.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackRange = 2.5f };

        // The parts must include a component that GetComponent<Character> finds; otherwise
        // character is null and the next line throws.
        GameObject Creature(string name, float health, params Type[] parts)
        {
            var go = Prefab(name, parts);
            var character = go.GetComponent<Character>();
            character.m_name = "$enemy_" + name.ToLowerInvariant();
            character.m_health = health;
            return go;
        }
        var boar = Creature("Boar", 10f, typeof(Character), typeof(MonsterAI), typeof(Tameable));
        var greydwarf = Creature("Greydwarf", 40f, typeof(Humanoid), typeof(MonsterAI));
        var neck = Creature("Neck", 5f, typeof(Character), typeof(MonsterAI));
        // The spawner has no Character, so it is made with Prefab directly.
        var spawner = Prefab("Spawner_Greydwarf", typeof(SpawnArea), typeof(Destructible));

        // Rested lasts 480 seconds and each guardian power 300; "GP_Eikthyr" becomes token
        // "$se_gp_eikthyr".
        foreach (var name in new[] { "Rested", "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen" })
        {
            var effect = ScriptableObject.CreateInstance<StatusEffect>();
            effect.name = name;
            effect.m_name = "$se_" + name.ToLowerInvariant();
            effect.m_ttl = name == "Rested" ? 480f : 300f;
            db.m_StatusEffects.Add(effect);
        }

        // One spawn list; Neck is entered twice, once for Meadows and once for Swamp.
        var spawning = game.AddComponent<SpawnSystem>();
        spawning.m_spawnLists.Add(new SpawnSystemList());
        foreach (var (prefab, biome) in new[] { (boar, Heightmap.Biome.Meadows), (neck, Heightmap.Biome.Meadows),
                     (greydwarf, Heightmap.Biome.BlackForest), (neck, Heightmap.Biome.Swamp) })
            spawning.m_spawnLists[0].m_spawners.Add(new SpawnSystem.SpawnData { m_name = prefab.name, m_prefab = prefab, m_biome = biome });

        // The local player, hurt and tired, with a few items and skills.
        var player = NewPlayer(51770114);
        player.m_name = PlayerName;
        player.m_health = 25f;
        player.m_stamina = 60f;
        player.m_maxEitr = 40f;
        player.m_eitr = 15f;
        player.Damage(new HitData(15f));
        // Clones the prefab's item data, sets the stack, the quality and durability at 60% of what
        // GetMaxDurability reports, and puts it in the player's inventory.
        ItemDrop.ItemData Stack(GameObject prefab, int count, int quality = 1)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = count;
            item.m_quality = quality;
            item.m_durability = item.GetMaxDurability() * 0.6f;
            player.GetInventory().AddItem(item);
            return item;
        }
        Stack(wood, 35);
        Stack(stone, 12);
        // Equips the quality-2 sword after it is in the inventory.
        player.EquipItem(Stack(sword, 1, 2));
        var skills = player.GetSkills();
        foreach (var (skill, level) in new[] { (Skills.SkillType.Swords, 18f), (Skills.SkillType.Run, 25f), (Skills.SkillType.Jump, 12f),
                     (Skills.SkillType.WoodCutting, 9f), (Skills.SkillType.Blocking, 5f) })
        {
            // Each skill gets a definition first, then its level is set through GetSkill: Swords
            // 18, Run 25, Jump 12, WoodCutting 9, Blocking 5.
            skills.m_skills.Add(new Skills.SkillDef { m_skill = skill });
            skills.GetSkill(skill).m_level = level;
        }
        // Published as the local player only after its inventory and skills are filled.
        Player.m_localPlayer = player;

        // The player stands at (20, 0, 12), so the boar appears at (26, 0, 16) and the spawner at
        // (34, 0, 4).
        var here = player.transform.position;
        Object.Instantiate(boar, here + new Vector3(6f, 0f, 4f), Quaternion.identity);
        Object.Instantiate(greydwarf, here + new Vector3(-9f, 0f, 5f), Quaternion.identity);
        Object.Instantiate(neck, here + new Vector3(3f, 0f, -10f), Quaternion.identity);
        Object.Instantiate(spawner, here + new Vector3(14f, 0f, -8f), Quaternion.identity);
        // The stack is changed to 5 before Save is called, so the saved drop holds 5 stones.
        var drop = Object.Instantiate(stone, here + new Vector3(2f, 0f, 3f), Quaternion.identity).GetComponent<ItemDrop>();
        drop.m_itemData.m_stack = 5;
        drop.Save();

        var events = game.AddComponent<RandEventSystem>();
        // The 600-second event is defined first, then started by name at the player's position.
        events.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_duration = 600f });
        events.SetRandomEventByName("army_eikthyr", here);

        // Locations: placed boss and trader instances and one unplaced, with the definitions the
        // estimate generates from.
        var zones = game.AddComponent<ZoneSystem>();
        // The fourth value is the prioritized flag; only Runestone_Meadows is not prioritized.
        foreach (var (name, quantity, prioritized) in new[] { ("Eikthyrnir", 1, true), ("GDKing", 4, true), ("Vendor_BlackForest", 10, true),
                     ("Hildir_camp", 3, true), ("Bonemass", 5, true), ("Runestone_Meadows", 20, false) })
            zones.m_locations.Add(new ZoneSystem.ZoneLocation { m_prefabName = name, m_quantity = quantity, m_prioritized = prioritized });
        // Indexes into the list above: Eikthyrnir at zone (3, -2), GDKing at (-14, 22),
        // Vendor_BlackForest at (25, 9), and Hildir_camp at (-40, -31) unplaced. Each sits 7 east
        // and 5 south of its zone position; Bonemass and Runestone_Meadows get no instance.
        foreach (var (index, x, y, placed) in new[] { (0, 3, -2, true), (1, -14, 22, true), (2, 25, 9, true), (3, -40, -31, false) })
            zones.m_locationInstances[new Vector2s(x, y)] = new ZoneSystem.LocationInstance
            {
                m_location = zones.m_locations[index],
                m_position = ZoneSystem.GetZonePos(new Vector2s(x, y)) + new Vector3(7f, 0f, -5f),
                m_placed = placed,
            };
        // Set only after every definition and instance is added.
        zones.LocationsGenerated = true;

        // Terrain: a 128-unit square of 4-unit cells around the player, gently rolling.
        var ground = new GameObject("Terrain");
        // Centred on the rounded player position, (20, 0, 12).
        ground.transform.position = new Vector3(Mathf.Round(here.x), 0f, Mathf.Round(here.z));
        var mesh = new Mesh { name = "TerrainMesh" };
        // 33 × 33 vertices make 32 × 32 cells of 4 units, with local x and z from -64 to 64.
        // Heights follow sin(0.4x)·cos(0.3z)·1.5, so they stay within ±1.5.
        var vertices = new Vector3[33 * 33];
        var triangles = new int[32 * 32 * 6];
        for (int z = 0, t = 0; z < 33; z++)
            for (int x = 0; x < 33; x++)
            {
                vertices[z * 33 + x] = new Vector3(x * 4f - 64f, Mathf.Sin(x * 0.4f) * Mathf.Cos(z * 0.3f) * 1.5f, z * 4f - 64f);
                // The last row and column only close the cells before them; no cell starts there.
                if (x == 32 || z == 32) continue;
                int i = z * 33 + x;
                // Two triangles per cell: at i = 0 they are (0, 33, 1) and (1, 33, 34). t ends at
                // 32 × 32 × 6 = 6144.
                foreach (var corner in new[] { i, i + 33, i + 1, i + 1, i + 33, i + 34 }) triangles[t++] = corner;
            }
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        // A MeshCollider gives the ground a surface that physics queries can hit.
        ground.AddComponent<MeshCollider>().sharedMesh = mesh;
        ground.AddComponent<Heightmap>();

        // The base sits at (8, 0, 6), about 13.4 units from the player, so the player starts
        // inside its 20-unit sphere.
        var home = new GameObject("PlayerBase") { layer = LayerMask.NameToLayer("character_trigger") };
        home.transform.position = here + new Vector3(-12f, 0f, -6f);
        home.AddComponent<SphereCollider>().radius = 20f;
        home.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        // The interface.
        var view = new GameObject("GameCamera") { tag = "MainCamera" };
        view.AddComponent<Camera>();
        view.AddComponent<GameCamera>();
        // Each interface component gets its own child named after its type, so its path is, for
        // example, "Hud/Console".
        var hud = new GameObject("Hud", typeof(RectTransform));
        foreach (var part in new[] { typeof(Minimap), typeof(MessageHud), typeof(Console), typeof(Menu), typeof(InventoryGui) })
        {
            var go = new GameObject(part.Name, typeof(RectTransform));
            go.transform.SetParent(hud.transform, false);
            go.AddComponent(part);
        }
    }
}
