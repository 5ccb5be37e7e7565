/*
 * Splits a square or triangular cell into polygons marked as covered or uncovered by protection
 * circles. Each circle is approximated by a regular polygon with enough edges to stay within
 * ChordError of the true circle. The public entry points build a counterclockwise cell and pass it
 * to a private Partition, which first clips to an optional extent circle and then cuts the
 * uncovered pieces circle by circle using half-plane clipping. Bounding-box and inner-radius tests
 * skip the cutting when a piece lies wholly outside or wholly inside a circle. TriangleHeight
 * interpolates vertex heights across a triangle.
 */
using System;
using System.Collections.Generic;

namespace ZalraRia.Hex
{
    /// Fixed-orientation protection area. Repeated clipping has a chord bound.
    public static class SpawnProtectionGeometry
    {
        public readonly struct Point
        {
            public Point(double x, double z) { X = x; Z = z; }
            public double X { get; }
            public double Z { get; }
        }

        public readonly struct Circle
        {
            public Circle(double x, double z, double radius)
            {
                // All values must be finite, and the radius must be positive and at most 1024.
                if (!Finite(x) || !Finite(z) || !Finite(radius) || radius <= 0 || radius > 1024)
                    throw new ArgumentOutOfRangeException("radius");
                X = x; Z = z; Radius = radius;
                // Picks the edge count whose chord sag r(1 - cos(pi/n)) stays within ChordError,
                // with at least 12 edges; for example, radius 10 gives acos(0.9995) ≈ 0.0316 and
                // so 100 edges, while radius 1 gives 32.
                Segments = Math.Max(12, (int)Math.Ceiling(Math.PI /
                    Math.Acos(1 - Math.Min(ChordError, radius) / radius)));
            }

            public double X { get; }
            public double Z { get; }
            public double Radius { get; }
            public int Segments { get; }
            /// <summary>
            /// Distance from the centre to each edge midpoint; any point within this distance lies
            /// inside the polygon.
            /// </summary>
            public double InnerRadius { get { return Radius * Math.Cos(Math.PI / Segments); } }
        }

        public sealed class Region
        {
            internal Region(List<Point> points, bool covered)
            { Points = points; Covered = covered; }
            public IReadOnlyList<Point> Points { get; }
            public bool Covered { get; }
        }

        public const double ChordError = 0.005;
        private const double Epsilon = 1E-09;
        /// <summary>
        /// Caps both the number of circles and the number of pieces built during cutting.
        /// </summary>
        private const int MaximumRegions = 512;

        public static IReadOnlyList<Region> Partition(double x, double z, double size,
            IReadOnlyList<Circle> circles, Circle? extent = null, bool covered = false)
        {
            if (!Finite(x) || !Finite(z) || !Finite(size) || size <= 0)
                throw new ArgumentOutOfRangeException("size");
            return Partition(new List<Point>
            {
                new Point(x, z), new Point(x + size, z),
                new Point(x + size, z + size), new Point(x, z + size)
            }, circles, extent, covered);
        }

        /// Either winding is accepted. Covering circles clip the triangle
        /// without corner sampling.
        public static IReadOnlyList<Region> PartitionTriangle(Point a, Point b, Point c,
            IReadOnlyList<Circle> circles, Circle? extent = null, bool covered = false)
        {
            double side = Side(c, a, b);
            if (!Finite(a.X) || !Finite(a.Z) || !Finite(b.X) || !Finite(b.Z)
                || !Finite(c.X) || !Finite(c.Z) || Math.Abs(side) <= Epsilon)
                throw new ArgumentOutOfRangeException("c");
            // Reorders a clockwise triangle so the cell runs counterclockwise, in the same order
            // as the square.
            var cell = side > 0 ? new List<Point> { a, b, c } : new List<Point> { a, c, b };
            return Partition(cell, circles, extent, covered);
        }

        /// Height inside the triangle interpolates the vertex heights.
        public static double TriangleHeight(Point point, Point a, double heightA, Point b, double heightB,
            Point c, double heightC)
        {
            double area = Side(c, a, b);
            if (Math.Abs(area) <= Epsilon) throw new ArgumentOutOfRangeException("c");
            // Barycentric weights as ratios of signed areas: at point a, weightA is 1 and weightB
            // is 0, and outside the triangle the weights turn negative, so the height is
            // extrapolated.
            double weightA = Side(point, b, c) / area;
            double weightB = Side(point, c, a) / area;
            return weightA * heightA + weightB * heightB + (1 - weightA - weightB) * heightC;
        }

        private static IReadOnlyList<Region> Partition(List<Point> cell, IReadOnlyList<Circle> circles,
            Circle? extent, bool covered)
        {
            if (circles == null || circles.Count > MaximumRegions)
                throw new ArgumentOutOfRangeException("circles");
            // An extent clips the cell to the inside of that circle's polygon; a cell wholly
            // outside the extent yields no regions.
            if (extent.HasValue) cell = Intersect(cell, extent.Value);

            var result = new List<Region>();
            // Covered mode returns the whole cell, after any extent clipping, as one covered
            // region without looking at the circles.
            if (covered)
            {
                if (Valid(cell)) result.Add(new Region(cell, true));
                return result;
            }

            var remaining = new List<List<Point>>();
            if (Valid(cell)) remaining.Add(cell);
            foreach (Circle circle in circles)
            {
                var next = new List<List<Point>>();
                foreach (List<Point> polygon in remaining)
                {
                    // Pieces clear of the circle carry on to the next circle, and pieces wholly
                    // inside it become covered regions.
                    if (Outside(polygon, circle)) next.Add(polygon);
                    else if (Inside(polygon, circle)) result.Add(new Region(polygon, true));
                    else
                    {
                        List<Point> current = polygon;
                        // Each edge splits the piece: the part outside that edge joins the
                        // uncovered list and the inside part is cut further, so once every edge is
                        // done, what remains lies inside the circle's polygon.
                        for (int k = 0; k < circle.Segments && Valid(current); k++)
                        {
                            Point a, b;
                            Edge(circle, k, out a, out b);
                            List<Point> outside = Clip(current, a, b, false);
                            if (Valid(outside)) next.Add(outside);
                            current = Clip(current, a, b, true);
                            // The cap counts both the uncovered pieces and the regions built so
                            // far.
                            if (next.Count + result.Count > MaximumRegions)
                                throw new InvalidOperationException("Protection geometry limit");
                        }
                        if (Valid(current)) result.Add(new Region(current, true));
                    }
                }
                remaining = next;
                // Stops early once nothing is left uncovered.
                if (remaining.Count == 0) break;
            }
            // Whatever survived every circle is uncovered.
            foreach (List<Point> polygon in remaining) result.Add(new Region(polygon, false));
            return result;
        }

        private static List<Point> Intersect(List<Point> polygon, Circle circle)
        {
            if (Outside(polygon, circle)) return new List<Point>();
            if (Inside(polygon, circle)) return polygon;
            for (int k = 0; k < circle.Segments && Valid(polygon); k++)
            {
                Point a, b;
                Edge(circle, k, out a, out b);
                polygon = Clip(polygon, a, b, true);
            }
            return polygon;
        }

        private static void Edge(Circle circle, int edge, out Point a, out Point b)
        {
            // Vertices run at increasing angle, counterclockwise, so the centre has positive Side
            // for every edge and inside clipping keeps side >= 0.
            double start = edge * Math.PI * 2 / circle.Segments;
            double end = (edge + 1) * Math.PI * 2 / circle.Segments;
            a = new Point(circle.X + Math.Cos(start) * circle.Radius,
                circle.Z + Math.Sin(start) * circle.Radius);
            b = new Point(circle.X + Math.Cos(end) * circle.Radius,
                circle.Z + Math.Sin(end) * circle.Radius);
        }

        private static bool Inside(List<Point> polygon, Circle circle)
        {
            // Uses the inner radius, so when every vertex is within it, the convex piece lies
            // inside the circle's polygon and not merely inside the circle.
            double radius = circle.InnerRadius, squared = radius * radius;
            foreach (Point point in polygon)
                if ((point.X - circle.X) * (point.X - circle.X)
                    + (point.Z - circle.Z) * (point.Z - circle.Z) > squared) return false;
            return true;
        }

        private static bool Outside(List<Point> polygon, Circle circle)
        {
            double minX = double.PositiveInfinity, minZ = minX;
            double maxX = double.NegativeInfinity, maxZ = maxX;
            foreach (Point point in polygon)
            {
                minX = Math.Min(minX, point.X); maxX = Math.Max(maxX, point.X);
                minZ = Math.Min(minZ, point.Z); maxZ = Math.Max(maxZ, point.Z);
            }
            // Distance from the centre to the piece's bounding box; at or beyond the radius, the
            // piece cannot touch the circle or its inscribed polygon.
            double dx = Math.Max(minX - circle.X, Math.Max(0, circle.X - maxX));
            double dz = Math.Max(minZ - circle.Z, Math.Max(0, circle.Z - maxZ));
            return dx * dx + dz * dz >= circle.Radius * circle.Radius;
        }

        private static List<Point> Clip(List<Point> polygon, Point a, Point b, bool inside)
        {
            var output = new List<Point>();
            if (polygon.Count == 0) return output;
            Point previous = polygon[polygon.Count - 1];
            double previousSide = Side(previous, a, b);
            // Points on the line count as inside in both modes, so the two halves share the cut
            // edge.
            bool previousInside = inside ? previousSide >= 0 : previousSide <= 0;
            foreach (Point current in polygon)
            {
                double side = Side(current, a, b);
                bool currentInside = inside ? side >= 0 : side <= 0;
                if (currentInside != previousInside)
                {
                    // A crossing means one point lies strictly on the other side, so the divisor
                    // is never zero; t is where the edge meets the line.
                    double t = previousSide / (previousSide - side);
                    output.Add(new Point(previous.X + (current.X - previous.X) * t,
                        previous.Z + (current.Z - previous.Z) * t));
                }
                if (currentInside) output.Add(current);
                previous = current; previousSide = side; previousInside = currentInside;
            }
            return output;
        }

        private static double Side(Point point, Point a, Point b)
        {
            // Twice the signed area of a, b and point, positive when point lies to the left of the
            // line from a to b.
            return (b.X - a.X) * (point.Z - a.Z) - (b.Z - a.Z) * (point.X - a.X);
        }

        /// <summary>
        /// Pieces with fewer than three points or an area of at most 1e-9 are dropped as slivers.
        /// </summary>
        private static bool Valid(List<Point> points) { return points.Count >= 3 && Area(points) > Epsilon; }
        private static bool Finite(double value) { return !double.IsNaN(value) && !double.IsInfinity(value); }

        public static double Area(IReadOnlyList<Point> points)
        {
            double area = 0;
            for (int i = 0; i < points.Count; i++)
            {
                Point next = points[(i + 1) % points.Count];
                area += points[i].X * next.Z - next.X * points[i].Z;
            }
            // Shoelace formula, taken as an absolute value so that either winding gives a positive
            // area.
            return Math.Abs(area) * .5;
        }
    }
}
