// Stand-in for the game Valheim: the world. World and WorldGenerator (seed), ZoneSystem (64-unit zones,
// location definitions and the instances placed from them), Heightmap, EffectArea, SpawnSystem,
// RandEventSystem and EnvMan (time of day).
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

public class AltBiomeWorldData
{
    // Biome data is ready once generated; the host's world has it at once.
    public bool IsReady { get; set; } = true;
}

public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
    public long m_uid;
    public AltBiomeWorldData m_biomeData = new();

    public World(string name, string seedName)
    {
        m_name = name;
        m_seedName = seedName;
        m_seed = seedName.GetStableHashCode();
        m_uid = new System.Random().NextInt64(1, long.MaxValue);
    }
}

public class WorldGenerator
{
    // Radius of the world, in units.
    public const float worldSize = 10000f;
    public static WorldGenerator instance;
    public World m_world;

    WorldGenerator(World world) => m_world = world;
    public static void Initialize(World world) => instance = new WorldGenerator(world);
}

public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation
    {
        public bool m_enable = true;
        public string m_prefabName = "";
        public int m_quantity = 1;
        public bool m_prioritized;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        // Placed once a player has come near.
        public bool m_placed;
    }

    // Sectors of distant objects: not modelled (see ZDOMan.FindObjects).
    public struct SectorIndex { }

    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel;
    public int m_activeArea = 2;
    public List<ZoneLocation> m_locations = new();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new();
    public float m_timeSlicedGenerationTimeBudget = 0.01f;
    // The running location generation, stepped by Update.
    public IEnumerator m_generateLocationsCoroutine;
    public bool LocationsGenerated { get; set; }
    readonly Stopwatch m_slice = new();

    void Awake() => instance = this;

    // The server generates the locations of a new world.
    void Start()
    {
        if (ZNet.instance != null && ZNet.instance.IsServer() && !LocationsGenerated && m_locationInstances.Count == 0)
            m_generateLocationsCoroutine = GenerateLocations();
    }

    void Update()
    {
        if (m_generateLocationsCoroutine != null)
        {
            m_slice.Restart();
            if (!m_generateLocationsCoroutine.MoveNext()) m_generateLocationsCoroutine = null;
        }
        var player = Player.m_localPlayer;
        if (player == null) return;
        var zone = GetZone(player.transform.position);
        foreach (var location in m_locationInstances)
            if (Mathf.Abs(location.Key.x - zone.x) <= m_activeArea && Mathf.Abs(location.Key.y - zone.y) <= m_activeArea) location.Value.m_placed = true;
    }

    void OnDestroy()
    {
        m_generateLocationsCoroutine = null;
        if (instance == this) instance = null;
    }

    public static Vector2s GetZone(Vector3 point) =>
        new(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2s zone) => new(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    IEnumerator GenerateLocations()
    {
        var placed = new Dictionary<string, int>();
        foreach (var location in m_locations.Where(l => l != null && l.m_enable && l.m_quantity > 0).OrderByDescending(l => l.m_prioritized).ToList())
        {
            var step = GenerateLocationsTimeSliced(location, m_slice, placed);
            while (step.MoveNext()) yield return null;
        }
        LocationsGenerated = true;
    }

    // Places m_quantity instances of the location at random free zones inside the world, at most one
    // location per zone, yielding whenever the time budget of the slice is spent. placed counts the
    // instances made for each prefab name.
    public IEnumerator GenerateLocationsTimeSliced(ZoneLocation location, Stopwatch timeSliceStopwatch, Dictionary<string, int> placed)
    {
        int made = 0;
        for (int attempt = 0; made < location.m_quantity && attempt < location.m_quantity * 100; attempt++)
        {
            var point = Random.insideUnitCircle * (WorldGenerator.worldSize - c_ZoneSize);
            var zone = GetZone(new Vector3(point.x, 0f, point.y));
            if (!m_locationInstances.ContainsKey(zone))
            {
                var center = GetZonePos(zone);
                m_locationInstances[zone] = new LocationInstance
                {
                    m_location = location,
                    m_position = new Vector3(center.x + Random.Range(-20f, 20f), 0f, center.z + Random.Range(-20f, 20f)),
                };
                made++;
            }
            if (timeSliceStopwatch.Elapsed.TotalSeconds >= m_timeSlicedGenerationTimeBudget) yield return null;
        }
        placed[location.m_prefabName] = (placed.TryGetValue(location.m_prefabName, out var count) ? count : 0) + made;
    }
}

public class Heightmap : MonoBehaviour
{
    [System.Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, BlackForest = 2, Swamp = 4,
    }

    static readonly List<Heightmap> s_heightmaps = new();
    // A low-detail map of far terrain.
    public bool IsDistantLod { get; set; }
    // Set while the terrain mesh waits for a rebuild.
    public bool m_rebuildQueued;

    void Awake() => s_heightmaps.Add(this);
    void OnDestroy() => s_heightmaps.Remove(this);

    public static List<Heightmap> GetAllHeightmaps() => s_heightmaps;
    public bool HaveQueuedRebuild() => m_rebuildQueued;
}

public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type
    {
        None = 0, PlayerBase = 4,
    }

    static readonly List<EffectArea> s_allAreas = new();
    public Type m_type = Type.None;

    void Awake() => s_allAreas.Add(this);
    void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas() => s_allAreas;
}

public class SpawnSystemList
{
    public List<SpawnSystem.SpawnData> m_spawners = new();
}

public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name = "";
        public GameObject m_prefab;
        public Heightmap.Biome m_biome;
    }

    public static readonly List<SpawnSystem> m_instances = new();
    public List<SpawnSystemList> m_spawnLists = new();

    void Awake() => m_instances.Add(this);
    void OnDestroy() => m_instances.Remove(this);
}

public class RandomEvent
{
    public string m_name = "";
    public float m_duration = 60f;
    public Vector3 m_pos;
    public float m_time;

    public RandomEvent Clone() => (RandomEvent)MemberwiseClone();
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public List<RandomEvent> m_events = new();
    RandomEvent m_randomEvent;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    // A running event ends after its duration.
    void Update()
    {
        if (m_randomEvent == null) return;
        m_randomEvent.m_time += Time.deltaTime;
        if (m_randomEvent.m_time >= m_randomEvent.m_duration) m_randomEvent = null;
    }

    public RandomEvent GetCurrentRandomEvent() => m_randomEvent;
    public void ResetRandomEvent() => m_randomEvent = null;

    // Starts the named event of m_events at the position; false for an unknown name.
    public bool SetRandomEventByName(string name, Vector3 pos)
    {
        var template = m_events.FirstOrDefault(e => e.m_name == name);
        if (template == null) return false;
        m_randomEvent = template.Clone();
        m_randomEvent.m_pos = pos;
        m_randomEvent.m_time = 0f;
        return true;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;
    // Fraction of the day (0 midnight, 0.5 noon), following the network time, and the fraction the sky
    // and light present.
    public float m_smoothDayFraction;
    public float m_presentedDayFraction;

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    void Update()
    {
        if (ZNet.instance != null && m_dayLengthSec > 0)
            m_smoothDayFraction = (float)(ZNet.instance.GetTimeSeconds() % m_dayLengthSec / m_dayLengthSec);
        m_presentedDayFraction = RescaleDayFraction(m_smoothDayFraction);
    }

    // Lengthens the day: 0.15..0.85 of the time presents as 0.25..0.75, the night gets the rest.
    public float RescaleDayFraction(float fraction)
    {
        if (fraction < 0.15f) return fraction / 0.15f * 0.25f;
        if (fraction > 0.85f) return 0.75f + (fraction - 0.85f) / 0.15f * 0.25f;
        return 0.25f + (fraction - 0.15f) / 0.7f * 0.5f;
    }
}
