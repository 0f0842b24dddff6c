/*
 * Indexes items by 3D position in a hash grid of 16-unit cells and answers nearest-item queries
 * within a squared radius, with an optional filter. The constructor reads each item's coordinates
 * once and records its enumeration order, which Nearest uses to break exact distance ties. Small
 * radii visit only the cells overlapping the query cube; radii above 64 units scan every entry
 * instead.
 */
using System;
using System.Collections.Generic;

namespace BririVel
{
    internal sealed class SpatialLookup<T> where T : class
    {
        const float CellSize = 16f;

        sealed class Entry
        {
            internal T Item;
            internal float X;
            internal float Y;
            internal float Z;
            /// <summary>
            /// Position in the constructor's enumeration, used only as the tie-breaker in Nearest.
            /// </summary>
            internal int Order;
        }

        readonly Dictionary<long, List<Entry>> cells = new Dictionary<long, List<Entry>>();

        internal SpatialLookup(
            IEnumerable<T> items,
            Func<T, float> x,
            Func<T, float> y,
            Func<T, float> z)
        {
            int order = 0;
            foreach (T item in items)
            {
                Entry entry = new Entry
                {
                    Item = item,
                    X = x(item),
                    Y = y(item),
                    Z = z(item),
                    Order = order++
                };
                long key = Pack(Cell(entry.X), Cell(entry.Y), Cell(entry.Z));
                if (!cells.TryGetValue(key, out List<Entry> bucket))
                    cells[key] = bucket = new List<Entry>();
                bucket.Add(entry);
            }
        }

        static int Cell(float value)
        {
            // Floor rather than truncation keeps negative coordinates apart: -0.5 maps to cell -1,
            // not 0.
            return (int)Math.Floor(value / CellSize);
        }

        static long Pack(int x, int y, int z)
        {
            // Each cell coordinate is masked to 21 bits, so cells differing by a multiple of 2^21
            // share a key; Nearest measures true distance for every candidate, so a shared key
            // only adds extra candidates.
            return ((long)(x & 0x1FFFFF) << 42) |
                   ((long)(y & 0x1FFFFF) << 21) |
                   (uint)(z & 0x1FFFFF);
        }

        internal T Nearest(
            float x,
            float y,
            float z,
            float radiusSquared,
            Func<T, bool> include = null,
            bool preferLastOnTie = false)
        {
            // Negative or NaN radii return null without searching.
            if (radiusSquared < 0f || float.IsNaN(radiusSquared)) return null;
            // Beyond 64 units the cube would span many cells, so every bucket is scanned linearly;
            // both branches apply the same distance, tie and filter tests.
            if (radiusSquared > 64f * 64f)
            {
                Entry bestEntry = null;
                float bestSquared = radiusSquared;
                foreach (List<Entry> bucket in cells.Values)
                foreach (Entry candidate in bucket)
                {
                    float dx = candidate.X - x;
                    float dy = candidate.Y - y;
                    float dz = candidate.Z - z;
                    float squared = dx * dx + dy * dy + dz * dz;
                    // Candidates exactly at the radius are kept. On an equal distance the earlier
                    // entry stays, unless preferLastOnTie lets the later one replace it. The
                    // filter runs last, so include is called only for candidates that could win.
                    if (squared > bestSquared) continue;
                    if (squared == bestSquared && bestEntry != null &&
                        (preferLastOnTie
                            ? candidate.Order < bestEntry.Order
                            : candidate.Order > bestEntry.Order)) continue;
                    if (include != null && !include(candidate.Item)) continue;
                    bestEntry = candidate; bestSquared = squared;
                }
                return bestEntry?.Item;
            }

            float radius = (float)Math.Sqrt(radiusSquared);
            Entry best = null;
            // Starting at radiusSquared means nothing outside the radius can be chosen.
            float bestDistance = radiusSquared;
            // E.g. x = 20 with radius 10 spans cells 0 to 1 on this axis, since 10/16 and 30/16
            // floor to 0 and 1.
            int minX = Cell(x - radius);
            int maxX = Cell(x + radius);
            int minY = Cell(y - radius);
            int maxY = Cell(y + radius);
            int minZ = Cell(z - radius);
            int maxZ = Cell(z + radius);
            for (int cx = minX; cx <= maxX; cx++)
            for (int cy = minY; cy <= maxY; cy++)
            for (int cz = minZ; cz <= maxZ; cz++)
            {
                if (!cells.TryGetValue(Pack(cx, cy, cz), out List<Entry> bucket)) continue;
                foreach (Entry candidate in bucket)
                {
                    float dx = candidate.X - x;
                    float dy = candidate.Y - y;
                    float dz = candidate.Z - z;
                    float squared = dx * dx + dy * dy + dz * dz;
                    if (squared > bestDistance) continue;
                    if (squared == bestDistance && best != null &&
                        (preferLastOnTie
                            ? candidate.Order < best.Order
                            : candidate.Order > best.Order)) continue;
                    if (include != null && !include(candidate.Item)) continue;
                    best = candidate; bestDistance = squared;
                }
            }
            return best?.Item;
        }
    }
}
