using System;
using UnityEngine;
using Geometry = ZalraRia.Hex.SpawnProtectionGeometry;

namespace ZalraRia.Hex.Runtime.Native
{
    // The overlay builder's walk: terrain triangles split into protected and open regions.
    internal static partial class HexSpawnProtection
    {
        private sealed partial class Builder
        {
            private const float SampleStep = 2f;
            private bool prepared;

            /// <summary>
            /// One terrain cell (two triangles) a step; a finished terrain moves on to the next.
            /// </summary>
            internal void Step()
            {
                if (!prepared) Prepare();
                if (Done) return;
                Terrain terrain = terrains[terrainIndex];
                for (int end = Math.Min(terrain.Indices.Length, terrain.Next + 6); terrain.Next < end; terrain.Next += 3)
                    Triangle(terrain, terrain.Indices[terrain.Next], terrain.Indices[terrain.Next + 1], terrain.Indices[terrain.Next + 2]);
                if (terrain.Next >= terrain.Indices.Length) terrainIndex++;
            }

            /// <summary>
            /// The protection circles relative to Anchor: each sphere, and for each sampled
            /// collider a grid of circles that together cover its bounds.
            /// </summary>
            private void Prepare()
            {
                prepared = true;
                foreach (Sphere sphere in spheres)
                    circles.Add(new Geometry.Circle(sphere.Center.x - Anchor.x, sphere.Center.z - Anchor.z, sphere.Radius));
                foreach (Collider collider in sampled)
                {
                    Bounds bounds = collider.bounds;
                    float width = bounds.max.x - bounds.min.x, depth = bounds.max.z - bounds.min.z;
                    int columns = Math.Max(1, (int)Math.Ceiling(width / SampleStep)), rows = Math.Max(1, (int)Math.Ceiling(depth / SampleStep));
                    float cellX = width / columns, cellZ = depth / rows;
                    // Each circle reaches the corners of its cell, so the cells leave no gap.
                    double radius = Math.Max(.01, .5 * Math.Sqrt(cellX * cellX + cellZ * cellZ));
                    for (int column = 0; column < columns; column++)
                        for (int row = 0; row < rows; row++)
                        {
                            if (circles.Count >= MaximumAreas) throw new InvalidOperationException("Sampled protection area limit");
                            circles.Add(new Geometry.Circle(bounds.min.x + (column + .5f) * cellX - Anchor.x,
                                bounds.min.z + (row + .5f) * cellZ - Anchor.z, radius));
                        }
                }
            }

            private void Triangle(Terrain terrain, int first, int second, int third)
            {
                Vector3 a = terrain.Transform.TransformPoint(terrain.Vertices[first]) - Anchor;
                Vector3 b = terrain.Transform.TransformPoint(terrain.Vertices[second]) - Anchor;
                Vector3 c = terrain.Transform.TransformPoint(terrain.Vertices[third]) - Anchor;
                Geometry.Point pa = new Geometry.Point(a.x, a.z), pb = new Geometry.Point(b.x, b.z), pc = new Geometry.Point(c.x, c.z);
                // A zero-area (vertical or collapsed) triangle covers no ground.
                if (Geometry.Area(new[] { pa, pb, pc }) <= 1e-9) return;
                foreach (Geometry.Region region in Geometry.PartitionTriangle(pa, pb, pc, circles, extent))
                {
                    if (Vertices.Count + region.Points.Count > MaximumVertices)
                        throw new InvalidOperationException("Protection overlay vertex limit");
                    int start = Vertices.Count;
                    Color color = region.Covered ? protectedColor : gapColor;
                    foreach (Geometry.Point point in region.Points)
                    {
                        Vertices.Add(new Vector3((float)point.X,
                            (float)Geometry.TriangleHeight(point, pa, a.y, pb, b.y, pc, c.y), (float)point.Z));
                        Colors.Add(color);
                    }
                    // Regions are convex, so a fan from the first point covers them.
                    for (int index = 1; index + 1 < region.Points.Count; index++)
                    {
                        Triangles.Add(start);
                        Triangles.Add(start + index);
                        Triangles.Add(start + index + 1);
                    }
                }
            }
        }
    }
}
