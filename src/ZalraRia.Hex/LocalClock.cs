/*
 * Maps a chosen minute of the day onto a 0-to-1 day fraction that is either pinned there or keeps
 * running at the native rate from that time.
 */
using System;

namespace ZalraRia.Hex
{
    public sealed class LocalClock
    {
        private int selected = -1;
        private bool frozen;
        private float offset;

        public void Reset() { selected = -1; offset = 0f; }

        public float Resolve(float native, int minute, bool freeze)
        {
            if (minute < 0 || minute > 1439 || float.IsNaN(native) || float.IsInfinity(native))
            {
                Reset(); return native;
            }
            float target = minute / 1440f;
            if (selected != minute || frozen != freeze)
            {
                selected = minute;
                frozen = freeze;
                // The offset is taken once per choice; for example, native 0.9 and minute 360 give
                // an offset of -0.65, so a later native value of 0.95 yields 0.30, wrapped into
                // [0, 1).
                offset = target - native;
            }
            float value = freeze ? target : native + offset;
            return value - (float)Math.Floor(value);
        }
    }
}
