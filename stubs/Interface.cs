// Stand-in for the game: UnityEngine values, a Listing_Standard that records its rows as text and
// takes queued clicks and slider values, and the radial pattern that radius rings are drawn from.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public struct Color
    {
        public float r, g, b, a;
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);

        public static int Min(int a, int b) => a < b ? a : b;
    }
}

namespace Verse
{
    public class Listing_Standard
    {
        /// <summary>Each row drawn since the last Begin, as text.</summary>
        public static readonly List<string> Rows = new List<string>();
        /// <summary>Checkbox labels the player clicks on the next draw.</summary>
        public static readonly HashSet<string> QueuedClicks = new HashSet<string>();
        /// <summary>Slider values the player sets, keyed by the start of the label drawn above the slider.</summary>
        public static readonly Dictionary<string, float> QueuedSliders = new Dictionary<string, float>();
        private string lastLabel = "";

        public void Begin(UnityEngine.Rect rect) => Rows.Clear();

        public void End() { }

        public void Gap(float height = 12f) { }

        public void GapLine(float height = 12f) => Rows.Add("----");

        public void Label(string label, float maxHeight = -1f, string tooltip = null)
        {
            lastLabel = label;
            Rows.Add(label);
        }

        public void CheckboxLabeled(string label, ref bool checkOn, string tooltipText = null)
        {
            if (QueuedClicks.Remove(label)) checkOn = !checkOn;
            Rows.Add((checkOn ? "[x] " : "[ ] ") + label);
        }

        public float Slider(float val, float min, float max)
        {
            string key = QueuedSliders.Keys.FirstOrDefault(k => lastLabel.StartsWith(k));
            if (key != null)
            {
                val = Math.Max(min, Math.Min(max, QueuedSliders[key]));
                QueuedSliders.Remove(key);
            }
            Rows.Add("<" + val + " of " + min + ".." + max + ">");
            return val;
        }
    }

    public struct IntVec3
    {
        public int x, y, z;

        public IntVec3(int x, int y, int z)
        {
            this.x = x; this.y = y; this.z = z;
        }

        public int LengthHorizontalSquared => x * x + z * z;

        public float DistanceTo(IntVec3 other) => (float)Math.Sqrt((this - other).LengthHorizontalSquared);

        public static IntVec3 operator +(IntVec3 a, IntVec3 b) => new IntVec3(a.x + b.x, a.y + b.y, a.z + b.z);

        public static IntVec3 operator -(IntVec3 a, IntVec3 b) => new IntVec3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class GenRadial
    {
        /// <summary>The precomputed offsets, nearest first; rings and areas are built from them.</summary>
        private static readonly IntVec3[] RadialPattern = Enumerable.Range(-60, 121)
            .SelectMany(x => Enumerable.Range(-60, 121).Select(z => new IntVec3(x, 0, z)))
            .OrderBy(c => c.LengthHorizontalSquared).Take(10000).ToArray();

        public static readonly float MaxRadialPatternRadius = (float)Math.Sqrt(RadialPattern[RadialPattern.Length - 1].LengthHorizontalSquared);

        public static IEnumerable<IntVec3> RadialCellsAround(IntVec3 center, float radius)
        {
            if (radius > MaxRadialPatternRadius)
            {
                throw new InvalidOperationException("Not enough squares to get to radius " + radius + ". Max is " + MaxRadialPatternRadius);
            }
            return RadialPattern.Where(c => c.LengthHorizontalSquared <= radius * radius).Select(c => center + c);
        }
    }

    public static class GenDraw
    {
        /// <summary>Cells of the last ring drawn, in place of rendering it.</summary>
        public static readonly List<IntVec3> RingCells = new List<IntVec3>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawRadiusRing(IntVec3 center, float radius, UnityEngine.Color color, Func<IntVec3, bool> predicate = null)
        {
            RingCells.Clear();
            RingCells.AddRange(GenRadial.RadialCellsAround(center, radius).Where(c => predicate == null || predicate(c)));
        }
    }
}
