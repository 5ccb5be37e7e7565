using System;

namespace ZalraRia.Hex
{
    public readonly struct SkillProgress
    {
        public SkillProgress(float level, float accumulator) { Level = level; Accumulator = accumulator; }

        public float Level { get; }
        public float Accumulator { get; }
    }

    public static class SkillMath
    {
        public const float MaxLevel = 100f;

        /// <summary>
        /// Experience needed to rise from a whole level to the next, in the game's units.
        /// </summary>
        private static float NextRequirement(float level)
        {
            return (float)(Math.Pow(level + 1, 1.5) * 0.5 + 0.5);
        }

        /// <summary>
        /// Whole levels; the fraction becomes progress toward the next level, so 50.5 gives level 50
        /// with half of NextRequirement(50) accumulated. The top level keeps no progress.
        /// </summary>
        public static SkillProgress SetLevel(float level)
        {
            if (level >= MaxLevel) return new SkillProgress(MaxLevel, 0f);
            double whole = Math.Floor(level);
            return new SkillProgress((float)whole, (float)((level - whole) * NextRequirement((float)whole)));
        }
    }
}
