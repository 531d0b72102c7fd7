/*
 * Holds a fixed five-entry stage table and hands out entries by 1-based stage number. Each entry
 * gives the grunt count, base health and speed, concurrency limit, spawn height and interval, and
 * an optional elite health with a boss flag. GruntHealthFor and GruntSpeedFor soften the opening
 * grunts of a wave. TotalEnemyCount sums grunts plus one elite for each stage whose elite health
 * is positive.
 */
using System;

namespace PinballPrototype
{
    /// <summary>
    /// Stage recipe: wave size, enemy stats, spawn pacing and the optional
    /// elite or boss. Stage 5 caps concurrent bots at six.
    /// </summary>
    internal sealed class PinballStageDefinition
    {
        private const int EasyGruntHealth = 40;
        private const float EasyGruntSpeedMultiplier = 0.85f;
        private const int DefaultEliteAfterGrunts = 2;

        internal string Title { get; }
        internal string Instruction { get; }
        internal int GruntCount { get; }
        internal int GruntHealth { get; }
        internal float GruntSpeed { get; }
        internal int ActiveLimit { get; }
        internal float SpawnY { get; }
        internal float SpawnInterval { get; }
        internal int EliteHealth { get; }
        internal bool IsBoss { get; }
        internal int EasyOpeningGrunts { get; }
        internal int EliteAfterGrunts { get; }
        /// <summary>
        /// An elite counts only when EliteHealth is positive; stage 4 gives 12 + 1 = 13.
        /// </summary>
        internal int EnemyCount => GruntCount + (EliteHealth > 0 ? 1 : 0);

        // The first EasyOpeningGrunts spawns are capped at the easy health
        // and move at 0.85x speed.
        internal int GruntHealthFor(int spawnOrder)
        {
            if (spawnOrder >= EasyOpeningGrunts) { return GruntHealth; }
            // Stage 4 example: spawn orders 0 to 4 get Min(40, 60) = 40, and order 5 onward gets
            // 60.
            return Math.Min(EasyGruntHealth, GruntHealth);
        }

        internal float GruntSpeedFor(int spawnOrder)
        {
            if (spawnOrder >= EasyOpeningGrunts) { return GruntSpeed; }
            // Stage 4 example: the five opening grunts move at 0.90 x 0.85 = 0.765.
            return GruntSpeed * EasyGruntSpeedMultiplier;
        }

        private PinballStageDefinition(string title, string instruction,
            int gruntCount, int gruntHealth, float gruntSpeed, int activeLimit,
            float spawnY, float spawnInterval, int eliteHealth = 0,
            bool isBoss = false, int easyOpeningGrunts = 0,
            int eliteAfterGrunts = DefaultEliteAfterGrunts)
        {
            EasyOpeningGrunts = easyOpeningGrunts;
            EliteAfterGrunts = eliteAfterGrunts;
            Title = title;
            Instruction = instruction;
            GruntCount = gruntCount;
            GruntHealth = gruntHealth;
            GruntSpeed = gruntSpeed;
            ActiveLimit = activeLimit;
            SpawnY = spawnY;
            SpawnInterval = spawnInterval;
            EliteHealth = eliteHealth;
            IsBoss = isBoss;
        }
        /// <summary>
        /// The first three stages use the defaults: no elite, no boss, no easy opening grunts, and
        /// elite after 2 grunts; only stages 4 and 5 set these.
        /// </summary>
        private static readonly PinballStageDefinition[] Stages =
        {
            new PinballStageDefinition("FIRST CONTACT",
                "Hit bots to charge SPACE. Diamonds refill dash.",
                6, 40, 0.52f, 3, 5.4f, 3.2f),
            new PinballStageDefinition("BANK SHOTS",
                "Dash for double damage. Protect the gate.",
                8, 40, 0.65f, 4, 5.8f, 2.8f),
            new PinballStageDefinition("RETURN CIRCUIT",
                "Armored bots take three hits. Chain hits for frenzy.",
                10, 60, 0.78f, 5, 6.2f, 2.5f),
            new PinballStageDefinition("CROSSOVER",
                "Cross the lanes. Return red shots for 60 damage.",
                12, 60, 0.90f, 5, 6.65f, 2.2f, 240, false,
                5, 8),
            new PinballStageDefinition("LAST STAND",
                "Defeat the boss. Frenzy makes SPACE recharge fast.",
                14, 60, 1.00f, 6, 7.15f, 2.0f, 420, true, 6, 10)
        };

        /// <summary>
        /// stageNumber is 1-based; 0 or anything above 5 throws IndexOutOfRangeException.
        /// </summary>
        internal static PinballStageDefinition Get(int stageNumber)
        {
            return Stages[stageNumber - 1];
        }

        internal static int TotalEnemyCount
        {
            get
            {
                // Recomputed on every read: 6 + 8 + 10 + 13 + 15 = 52.
                int total = 0;

                foreach (PinballStageDefinition stage in Stages)
                {
                    total += stage.EnemyCount;
                }

                return total;
            }
        }
    }
}
