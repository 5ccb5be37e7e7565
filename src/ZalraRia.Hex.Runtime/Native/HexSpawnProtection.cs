/*
 * Builds and shows a local-only translucent mesh over loaded terrain within 50 units of the
 * player, using the player-base effect areas around them. SetEnabled checks availability and
 * mischief permission, creates the material and records the player, network instance and session
 * generation. Each Tick resets everything if any of those change, drops the surface after a
 * teleport or a jump of more than 20 units, and advances a Builder in time-limited slices. Once
 * the builder is done, Commit swaps the finished mesh into one hidden GameObject at the builder's
 * anchor. Any exception discards all geometry.
 */
using ZalraRia.Cyribex.Crucible;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZalraRia.Hex.Runtime.Native
{
    /// <summary>Local translucent rendering of the spawn protection radius.</summary>
    internal static partial class HexSpawnProtection
    {
        /// <summary>
        /// Radius bounds the horizontal search for both terrain and protection areas, AnchorStep
        /// snaps the mesh origin to a 2-unit grid, and TeleportDistance is the movement in one Tick
        /// that forces a fresh build.
        /// </summary>
        private const float Radius = 50f, AnchorStep = 2f, TeleportDistance = 20f;
        /// <summary>
        /// CellsPerFrame caps Step calls per Tick; MaximumAreas caps nearby spheres plus sampled
        /// colliders before the builder throws.
        /// </summary>
        private const int CellsPerFrame = 256, MaximumAreas = 512, MaximumVertices = 220000;
        private static bool enabled;
        /// <summary>
        /// The player and network instance are captured when the feature is enabled and compared on
        /// every Tick, so a replaced local player or network instance turns the feature off.
        /// </summary>
        private static Player actor;
        private static ZNet network;
        private static Vector3 previousPosition;
        private static float refreshAt;
        private static GameObject root;
        private static Mesh mesh;
        private static Material material;
        /// <summary>
        /// The build in progress, or null between builds.
        /// </summary>
        private static Builder building;
        private static readonly Color protectedColor = new Color(.15f, .75f, .36f, .27f);
        private static readonly Color gapColor = new Color(.85f, .18f, .12f, .23f);
        /// <summary>
        /// A sphere collider reduced to a world-space centre and radius.
        /// </summary>
        private readonly struct Sphere
        {
            internal readonly Vector3 Center;
            internal readonly float Radius;
            internal Sphere(Vector3 center, float radius)
            {
                Center = center;
                Radius = radius;
            }
        }
        private sealed partial class Builder
        {
            internal readonly Vector3 Anchor;
            private readonly SpawnProtectionGeometry.Circle extent;
            private readonly List<Sphere> spheres = new List<Sphere>();
            private readonly List<Collider> sampled = new List<Collider>();
            private readonly List<SpawnProtectionGeometry.Circle> circles = new List<SpawnProtectionGeometry.Circle>();
            private readonly List<Terrain> terrains = new List<Terrain>();
            internal readonly List<Vector3> Vertices = new List<Vector3>();
            internal readonly List<Color> Colors = new List<Color>();
            internal readonly List<int> Triangles = new List<int>();
            private int terrainIndex;
            internal bool Done { get { return terrainIndex >= terrains.Count; } }
            /// <summary>
            /// For position x 13.7, z -3.2 the anchor is (12, 0, -4), and extent is a 50-radius
            /// circle centred at (1.7, 0.8) relative to that anchor.
            /// </summary>
            internal Builder(Vector3 position)
            {
                // Mesh vertices are relative to this anchor (Commit places the root there), and
                // snapping lets nearby build positions share the same origin.
                Anchor = new Vector3(Mathf.Floor(position.x / AnchorStep) * AnchorStep, 0f,
                    Mathf.Floor(position.z / AnchorStep) * AnchorStep);
                extent = new SpawnProtectionGeometry.Circle(position.x - Anchor.x, position.z - Anchor.z, Radius);
                foreach (var map in Heightmap.GetAllHeightmaps())
                {
                    // Only active, full-detail heightmaps with no queued rebuild and an enabled
                    // collider mesh are used.
                    if (map == null || !map.isActiveAndEnabled || map.IsDistantLod || map.HaveQueuedRebuild()) continue;
                    var collider = map.GetComponent<MeshCollider>();
                    if (collider == null || !collider.enabled || collider.sharedMesh == null) continue;
                    Bounds bounds = collider.bounds;
                    // dx and dz are the horizontal gaps from position to the bounds box, zero on
                    // an axis where position lies inside it; bounds x from 0 to 64 with position x
                    // 70 give dx 6.
                    float dx = Mathf.Max(bounds.min.x - position.x, Mathf.Max(0f, position.x - bounds.max.x));
                    float dz = Mathf.Max(bounds.min.z - position.z, Mathf.Max(0f, position.z - bounds.max.z));
                    if (dx * dx + dz * dz > Radius * Radius) continue;
                    // More than 16 nearby terrains makes the constructor throw, which Tick turns
                    // into a full reset.
                    if (terrains.Count >= 16) throw new InvalidOperationException("Nearby terrain limit");
                    terrains.Add(new Terrain(map, collider));
                }
                List<EffectArea> areas = EffectArea.GetAllAreas();
                if (areas.Count > 16384) throw new InvalidOperationException("Loaded protection area limit");
                int characterTrigger = LayerMask.NameToLayer("character_trigger");
                foreach (EffectArea area in areas)
                {
                    // Only areas whose type includes PlayerBase and whose collider is enabled,
                    // active and on the character_trigger layer are considered.
                    if (area == null || !area.isActiveAndEnabled || (area.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                    Collider collider = area.GetComponent<Collider>();
                    if (collider == null || !collider.enabled || collider.gameObject.layer != characterTrigger ||
                        !collider.gameObject.activeInHierarchy) continue;
                    Bounds bounds = collider.bounds;
                    float dx = Mathf.Max(bounds.min.x - position.x, Mathf.Max(0f, position.x - bounds.max.x));
                    float dz = Mathf.Max(bounds.min.z - position.z, Mathf.Max(0f, position.z - bounds.max.z));
                    if (dx * dx + dz * dz > Radius * Radius) continue;
                    if (spheres.Count + sampled.Count >= MaximumAreas)
                        throw new InvalidOperationException("Nearby protection area limit");
                    if (collider is SphereCollider sphere)
                    {
                        Vector3 lossy = sphere.transform.lossyScale;
                        // The radius is scaled by the largest absolute axis of the lossy scale, so
                        // a non-uniformly scaled sphere becomes the sphere enclosing it; radius 10
                        // with scale (1, 2, 0.5) becomes 20.
                        float radius = sphere.radius * Mathf.Max(Mathf.Abs(lossy.x),
                            Mathf.Max(Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));
                        Vector3 center = sphere.transform.TransformPoint(sphere.center);
                        // Spheres with a non-finite, non-positive or over-1024 radius, or a
                        // non-finite centre, fall through to sampled with the other collider
                        // shapes.
                        if (Finite(radius) && radius > 0f && radius <= 1024f && Finite(center.x) &&
                            Finite(center.y) && Finite(center.z))
                        {
                            spheres.Add(new Sphere(center, radius));
                            continue;
                        }
                    }
                    sampled.Add(collider);
                }
            }
            /// <summary>
            /// Reads a heightmap collider's vertices and triangle indices once, when the builder is
            /// created.
            /// </summary>
            private sealed class Terrain
            {
                internal readonly Heightmap Map;
                internal readonly Transform Transform;
                internal readonly Vector3[] Vertices;
                internal readonly int[] Indices;
                internal int Next;
                internal Terrain(Heightmap map, MeshCollider collider)
                {
                    Map = map;
                    Transform = collider.transform;
                    Vertices = collider.sharedMesh.vertices;
                    Indices = collider.sharedMesh.triangles;
                    // A mesh must have at most 257×257 vertices, at most 256×256×6 indices (two
                    // triangles per cell of a 256-cell grid) and a whole number of triangles, or
                    // construction throws.
                    if (Vertices.Length > 257 * 257 || Indices.Length > 256 * 256 * 6 || Indices.Length % 3 != 0)
                        throw new InvalidOperationException("Loaded terrain mesh limit");
                }
            }
        }
        /// <summary>
        /// -1 while disabled; otherwise the session generation captured by SetEnabled.
        /// </summary>
        private static long generation = -1L;
        /// <summary>
        /// True only when every listed plugin, session, world and product check passes; the block
        /// reason from ProductActive is discarded.
        /// </summary>
        private static bool Available
        {
            get
            {
                ConfigBlockReason reason = default(ConfigBlockReason);
                return Plugin.Ready && Plugin.Active && Plugin.Settings != null &&
                    Plugin.Settings.Enabled.Value && Plugin.Settings.DebugTools.Value &&
                    CyribexHeadless.AllowsUi && ZoneSystem.instance != null &&
                    HexMovement.Owned(Player.m_localPlayer) && ZNet.instance != null &&
                    Cyribex.Crucible.Plugin.Session.AuthorityReady &&
                    Cyribex.Crucible.Plugin.Session.WorldId != 0L &&
                    CyribexAuthority.ProductActive("com.cyribex.hex", out reason);
            }
        }
        /// <summary>
        /// Adds the mischief decision for the World category on top of Available, and Tick checks
        /// it on every call.
        /// </summary>
        private static bool Allowed
        {
            get
            {
                return Available && CyribexMischief.Decide("com.cyribex.hex",
                    MischiefCategory.World).Allowed;
            }
        }
        internal static bool IsEnabled { get { return enabled; } }
        internal static string Toggle() { return SetEnabled(!enabled); }
        /// <summary>
        /// Disabling and each refusal reset all state, except a missing shader, which returns
        /// without resetting.
        /// </summary>
        internal static string SetEnabled(bool value)
        {
            if (!value) { Reset(); return HexText.Text("spawn_protection_off"); }
            if (!Available) { Reset(); return HexText.Text("actions_unavailable"); }
            CyribexMischief.Cheats.Tag("com.cyribex.hex", "SpawnProtection", MischiefCategory.World);
            if (!CyribexMischief.TryUse("com.cyribex.hex", "SpawnProtection",
                MischiefCategory.World, HexText.Text("spawn_protection_label")))
            {
                Reset();
                return HexText.Text("actions_denied");
            }
            // When already enabled, the permission check above still runs, but the existing
            // material and captured state are kept.
            if (enabled) return HexText.Text("spawn_protection_on");
            Shader shader = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            if (shader == null) return HexText.Text("actions_unavailable");
            // Render queue 3010 sits just after Unity's transparent queue start of 3000.
            material = new Material(shader)
            {
                name = "Cyribex.Hex.SpawnProtection",
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = 3010
            };
            // The surface uses alpha blending and draws both faces. It writes no depth, so it
            // hides nothing behind it, while the LessEqual test still lets nearer geometry cover
            // it.
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_ZTest", (int)CompareFunction.LessEqual);
            material.SetColor("_Color", Color.white);
            actor = Player.m_localPlayer; network = ZNet.instance;
            generation = Cyribex.Crucible.Plugin.Session.Generation;
            // refreshAt of zero makes the next Tick start a build immediately.
            previousPosition = actor.transform.position; refreshAt = 0f; enabled = true;
            return HexText.Text("spawn_protection_on");
        }
        /// <summary>
        /// Each destroy is guarded by a null check, so repeated calls only clear state again.
        /// </summary>
        internal static void Reset()
        {
            enabled = false; building = null; ClearSurface();
            if (material != null) UnityEngine.Object.Destroy(material);
            material = null; actor = null; network = null; generation = -1L; refreshAt = 0f;
        }
        private static void ClearSurface()
        {
            // Deactivating first hides the object at once, because Destroy only takes effect at
            // the end of the frame.
            if (root != null) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            root = null; mesh = null;
        }
        internal static void Tick()
        {
            if (!enabled) return;
            // Losing permission, or any change of local player, network instance or session
            // generation, turns the feature off.
            if (!Allowed || actor != Player.m_localPlayer || network != ZNet.instance ||
                generation != Cyribex.Crucible.Plugin.Session.Generation) { Reset(); return; }
            Vector3 position = actor.transform.position;
            if (!Finite(position.x) || !Finite(position.y) || !Finite(position.z)) { Reset(); return; }
            // On a teleport or a jump beyond 20 units, the old surface and any partial build are
            // dropped; nothing is built while teleporting, but after a plain jump a new build
            // starts in this same call because refreshAt is zero.
            if (actor.IsTeleporting() || (position - previousPosition).sqrMagnitude > TeleportDistance * TeleportDistance)
            {
                ClearSurface(); building = null; refreshAt = 0f; previousPosition = position;
                if (actor.IsTeleporting()) return;
            }
            previousPosition = position;
            try
            {
                if (building == null && Time.unscaledTime >= refreshAt) building = new Builder(position);
                if (building == null) return;
                // Frequency / 500 ticks is 2 milliseconds of work per call.
                long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 500L;
                int cells = 0;
                // The do-while runs at least one Step even when the budget is already spent, so
                // every call makes progress.
                do { building.Step(); cells++; }
                while (!building.Done && cells < CellsPerFrame && Stopwatch.GetTimestamp() < deadline);
                if (!building.Done) return;
                // The finished surface stays until the next build, which starts no sooner than 1.5
                // seconds later.
                Commit(building); building = null; refreshAt = Time.unscaledTime + 1.5f;
            }
            catch
            {
                // A safety visual must fail closed: partial geometry is never presented.
                Reset();
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        HexText.Text("actions_unavailable"));
            }
        }
        private static void Commit(Builder finished)
        {
            // An empty build removes the current surface instead of leaving stale geometry.
            if (finished.Vertices.Count == 0) { ClearSurface(); return; }
            var next = new Mesh
            {
                name = "Hex spawn protection terrain",
                hideFlags = HideFlags.HideAndDontSave,
                indexFormat = IndexFormat.UInt32
            };
            next.SetVertices(finished.Vertices);
            next.SetColors(finished.Colors);
            next.SetTriangles(finished.Triangles, 0);
            next.RecalculateBounds();
            // The root and its renderer settings are created once and reused across commits until
            // ClearSurface destroys them.
            if (root == null)
            {
                root = new GameObject("Cyribex.Hex.SpawnProtection",
                    typeof(MeshFilter), typeof(MeshRenderer))
                {
                    hideFlags = HideFlags.HideAndDontSave,
                    layer = 2
                };
                MeshRenderer renderer = root.GetComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.lightProbeUsage = LightProbeUsage.Off;
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            }
            root.transform.position = finished.Anchor;
            root.GetComponent<MeshFilter>().sharedMesh = next;
            // The old mesh is destroyed only after the filter points at the new one.
            if (mesh != null) UnityEngine.Object.Destroy(mesh);
            mesh = next;
        }
        private static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
    }
}
