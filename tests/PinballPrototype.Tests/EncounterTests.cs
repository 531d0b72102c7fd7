using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PinballExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PinballPrototype.Tests
{
    /// <summary>Issue 6: bots, hits, elite and boss, dash, frenzy, loot and stages, played through the example's scene and commands.</summary>
    public sealed class EncounterTests : HostTest
    {
        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public EncounterTests() => host = Host.Start(Scenes.Game);

        private static PinballGameManager Manager => PinballGameManager.Instance;
        private static PinballEncounter Encounter => Manager.Encounter;
        private static PinballCombat Combat => Manager.Combat;
        private static PinballBall Ball => Manager.ball;

        /// <summary>Pulls the ball down from its own screen point and lets go, once the game takes a launch.</summary>
        private void Launch()
        {
            for (int i = 0; i < 100 && !Manager.CanLaunch; i++) Run("wait 0.1");
            Vector3 s = Camera.main.WorldToScreenPoint(Ball.transform.position);
            Run($"mouse {s.x} {s.y}", "down left", "wait 0.1", $"mouse {s.x} {s.y - 80f}", "wait 0.2", "up left", "wait 0.05");
            Assert.Equal(PinballGameState.Playing, Manager.State);
        }

        /// <summary>
        /// Puts the ball on a course into the target at the given velocity (by default at 10 from the first clear side,
        /// below first), plays on, then parks the ball above the cradle so it wanders into nothing else.
        /// </summary>
        private void Strike(Vector2 target, Vector2? velocity = null, float seconds = 0.35f, float distance = 1.1f, bool park = true)
        {
            Vector2 v = velocity ?? new[] { 90f, 60f, 120f, 30f, 150f, 0f, 180f }
                .Select(a => new Vector2(Mathf.Cos(a * Mathf.Deg2Rad), Mathf.Sin(a * Mathf.Deg2Rad)) * 10f)
                .FirstOrDefault(d => Clear(target - d.normalized * distance), new Vector2(0f, 10f));
            Ball.ReleaseCradle();
            Ball.Body.position = target - v.normalized * distance;
            Ball.Body.linearVelocity = v;
            Run($"wait {seconds}");
            if (!park) return;
            Ball.Body.position = new Vector2(0f, -3.5f);
            Ball.Body.linearVelocity = Vector2.zero;
        }

        /// <summary>No solid collider but the ball's own within reach of a ball at this point.</summary>
        private static bool Clear(Vector2 point)
        {
            var found = new Collider2D[8];
            int count = Physics2D.OverlapCircle(point, 0.3f, new ContactFilter2D(), found);
            return found.Take(count).All(c => c.isTrigger || c.attachedRigidbody == Ball.Body);
        }

        /// <summary>Plays on in short steps until the condition holds (or the time runs out).</summary>
        private void WaitUntil(Func<bool> condition, float seconds = 30f)
        {
            for (float t = 0f; t < seconds && !condition(); t += 0.05f) Run("wait 0.05");
        }

        /// <summary>Notes each bot's starting health by its spawn number ("Stage N Bot K").</summary>
        private static void NoteSpawnHealth(System.Collections.Generic.Dictionary<int, int> healths)
        {
            foreach (PinballEnemy b in Bots()) healths.TryAdd(int.Parse(b.name.Split(' ').Last()), b.RemainingHealth);
        }

        private static int[] InSpawnOrder(System.Collections.Generic.Dictionary<int, int> healths, int count) =>
            healths.OrderBy(h => h.Key).Select(h => h.Value).Take(count).ToArray();

        /// <summary>Breaks bots until the elite (or boss) comes, checking its circle warned first; the first bots' healths.</summary>
        private int[] BreakBotsUntilTheEliteIsWarnedAndComes(int count)
        {
            var healths = new System.Collections.Generic.Dictionary<int, int>();
            bool warned = false;
            BreakBots(() =>
            {
                NoteSpawnHealth(healths);
                warned |= GameObject.Find("Elite Spawn Circle") != null;
                return Object.FindFirstObjectByType<PinballElite>() != null;
            });
            Assert.True(warned);
            return InSpawnOrder(healths, count);
        }

        private static PinballEnemy[] Bots() =>
            Object.FindObjectsByType<PinballEnemy>(FindObjectsSortMode.None).Where(b => b.isActiveAndEnabled).OrderBy(b => b.Position.y).ToArray();

        /// <summary>Lets go the tutorial's pause (stage 1, dash first ready) with SPACE, which also dashes.</summary>
        private void ResumeIfPaused()
        {
            if (Time.timeScale == 0f) Run("press space", "wait 0.05", "release space", "wait 0.05");
        }

        /// <summary>Strikes the lowest bot (else the elite, down to eliteFloor) until the condition holds or play stops.</summary>
        private void BreakBots(Func<bool> until, int eliteFloor = 0)
        {
            for (int i = 0; i < 1500 && Manager.State == PinballGameState.Playing && !until(); i++)
            {
                ResumeIfPaused();
                PinballEnemy bot = Bots().FirstOrDefault();
                PinballElite elite = Object.FindFirstObjectByType<PinballElite>();
                if (bot != null) Strike(bot.Position);
                else if (elite != null && elite.RemainingHealth > eliteFloor) Strike(elite.Position, new Vector2(10f, 0f));
                else Run("wait 0.1");
            }
        }

        /// <summary>Clears stages through the manager's own call, up to the given stage, and launches in it.</summary>
        private void AdvanceTo(int stage)
        {
            for (int s = Encounter.StageNumber; s < stage; s++)
            {
                Launch();
                Manager.CompleteStage(s);
                Run("wait 5.7");
            }
            Launch();
        }

        [Fact]
        public void BotsComeOutOfPortalsByTurnsMarchAndStrikeTheGate()
        {
            Run("wait 5.5");
            Launch();
            // The west circle opens first; a bot of 40 steps out of it once it has opened.
            WaitUntil(() => GameObject.Find("West Spawn Circle") != null);
            Assert.DoesNotContain("bot", Run("objects"));
            WaitUntil(() => Bots().Length == 1);
            Assert.Matches(@"bot \(-1\.2\d, 5\.[34]\d\) health 40", Run("objects"));
            Assert.Contains("enemyPortalOpen, enemySpawn", Run("sounds"));
            // The next one comes out of the east circle.
            WaitUntil(() => Bots().Length == 2);
            Assert.Matches(@"bot \(1\.2\d, 5\.[34]\d\) health 40", Run("objects"));

            // Never more than three at once in stage 1, however long the field stays full.
            WaitUntil(() => Bots().Length == 3);
            Run("wait 5");
            Assert.Equal(3, Bots().Length);

            // They walk down (the west bot round the crate in its way) and take up the attack line.
            PinballEnemy first = Bots()[0];
            WaitUntil(() => first.IsAttacking);
            Assert.True(first.IsAttacking);

            // It winds up and strikes the gate for 4, then again every 2.5 s.
            int health = Manager.DefenseHealth;
            float arrived = Time.time;
            WaitUntil(() => Manager.DefenseHealth < health);
            Assert.Equal(health - 4, Manager.DefenseHealth);
            Assert.InRange(Time.time - arrived, 0.6f, 0.9f);
            float struck = Time.time;
            WaitUntil(() => Manager.DefenseHealth < health - 4);
            Assert.Equal(health - 8, Manager.DefenseHealth);
            Assert.InRange(Time.time - struck, 2.4f, 2.6f);
            Assert.Contains("enemyAttackWindup, enemyReachGate, gateDamaged", Run("sounds"));
            Assert.Contains("Status: DEFENSE HIT / -4", Run("show"));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void BallHitsDamageKnockBackAndBreakABotThatCountsOnce()
        {
            Run("wait 5.5");
            Launch();
            WaitUntil(() => Bots().Length == 1);
            PinballEnemy bot = Bots().Single();
            int score = Manager.Score;
            Run("sounds");

            // A hit at 10: 20 damage with its number, 25 points, the bot knocked back up, the ball sent back down.
            Strike(bot.Position, seconds: 0.15f, park: false);
            Assert.Equal(20, bot.RemainingHealth);
            Assert.Equal(score + 25, Manager.Score);
            Assert.True(Ball.Body.linearVelocity.y < -1.9f);
            Assert.True(bot.GetComponent<Rigidbody2D>().linearVelocity.y > 0.5f);
            Assert.Contains(bot.GetComponentsInChildren<SpriteRenderer>(), r => r.name == "White Hit Flash Overlay" && r.enabled);
            Assert.Contains("Damage Number: 20", Run("show"));
            Assert.Contains("enemyHit", Run("sounds"));

            // A ball barely touching it does nothing; the second real hit breaks it: 125 points, the death effect, one down.
            Run("wait 0.3");
            Strike(bot.Position, new Vector2(0f, 1f), 0.1f, 0.5f);
            Assert.Equal(20, bot.RemainingHealth);
            score = Manager.Score;
            Strike(bot.Position, seconds: 0.15f);
            Assert.True(bot == null);
            Assert.Equal(score + 125, Manager.Score);
            Assert.DoesNotContain("bot (", Run("objects"));
            Assert.Contains("ENEMIES LEFT 5", Run("wait 0.1", "show"));
            Assert.Contains("enemyDeath", Run("sounds"));
            Assert.NotNull(GameObject.Find("Bot Disintegration"));

            // Reported again, the defeat counts once.
            typeof(PinballEncounter).GetMethod("EnemyDefeated", Hidden).Invoke(Encounter, new object[] { bot });
            Assert.Equal(1, Encounter.StageDefeatedCount);
            Assert.Equal(1, Encounter.DefeatedCount);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void EliteComesAfterItsWarningFiresAtTheGateAndTakesReturnedShots()
        {
            Run("wait 5.5");
            AdvanceTo(4);
            Assert.Contains("ENEMIES LEFT 13", Run("show"));

            // Stage 4's first five bots are easy openers of 40; the rest have 60. After eight, the elite's circle opens first.
            Assert.Equal(new[] { 40, 40, 40, 40, 40, 60, 60, 60 }, BreakBotsUntilTheEliteIsWarnedAndComes(8));
            PinballElite elite = Object.FindFirstObjectByType<PinballElite>();
            Assert.Matches(@"elite \(-?0\.\d\d, 7\.\d\d\) health 240", Run("objects"));
            Assert.Contains("eliteSpawn", Run("sounds"));

            // It sways at the top; its warning lines show while it charges, then its shot flies to the gate and costs 6.
            WaitUntil(() => elite.IsCharging);
            Assert.Equal(3, elite.GetComponentsInChildren<SpriteRenderer>().Count(r => r.name == "Gate Shot Warning" && r.enabled));
            WaitUntil(() => Object.FindFirstObjectByType<PinballProjectile>() != null);
            Assert.Contains("shot (", Run("objects"));
            PinballProjectile first = Object.FindFirstObjectByType<PinballProjectile>();
            int health = Manager.DefenseHealth;
            while (first != null) { health = Manager.DefenseHealth; Run("wait 0.02"); }
            Assert.Equal(health - 6, Manager.DefenseHealth);
            Assert.Contains("projectileGateImpact", Run("sounds"));
            Assert.True(Mathf.Abs(elite.Position.x) > 0.05f);

            // The ball crosses the next shot: it turns, homes back to the elite and deals 60.
            PinballProjectile shot = null;
            WaitUntil(() => (shot = Object.FindFirstObjectByType<PinballProjectile>()) != null && shot.transform.position.y < 6f
                && Clear((Vector2)shot.transform.position - new Vector2(0f, 0.7f)));
            Strike(shot.transform.position, new Vector2(0f, 4f), 0.05f, 0.7f, park: false);
            Assert.Contains("returned", Run("objects"));
            WaitUntil(() => elite.RemainingHealth < 240, 2f);
            Assert.Equal(180, elite.RemainingHealth);
            Assert.Contains("Damage Number: 60", Run("show"));
            Assert.Contains("projectileReflect", Run("sounds"));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void DashGoesForTheNearestBotWithOneCriticalPerTarget()
        {
            Run("wait 5.5");
            Launch();
            // Hits charge the dash: 0.25 a hit, 0.4 a defeat.
            WaitUntil(() => Bots().Length == 1);
            Strike(Bots()[0].Position);
            Assert.Equal(0.25f, Combat.DashChargeNormalized, 3);
            Strike(Bots()[0].Position, seconds: 0.25f); // parked before it falls onto the crate below
            Assert.Equal(0.65f, Combat.DashChargeNormalized, 3);
            WaitUntil(() => Bots().Length == 2);
            Strike(Bots()[0].Position);
            Strike(Bots()[1].Position);
            // Full: the tutorial holds the game until SPACE.
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("Dash Prompt: PRESS SPACE TO DASH", Run("show"));
            Assert.Contains("dashCharged", Run("sounds"));

            // SPACE sends the ball at 27 toward the bot 3 units away, gravity off, with the arrow.
            PinballEnemy bot = Bots()[1];
            Ball.ReleaseCradle();
            Ball.Body.position = bot.Position + new Vector2(-1.8f, -2.4f);
            Ball.Body.linearVelocity = Vector2.zero;
            Run("press space", "wait 0.02", "release space");
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(27f, Ball.Body.linearVelocity.magnitude, 2);
            Assert.True(Vector2.Dot(Ball.Body.linearVelocity.normalized, (bot.Position - Ball.Body.position).normalized) > 0.998f);
            Assert.Equal(0f, Ball.Body.gravityScale);
            Assert.True(Object.FindFirstObjectByType<LineRenderer>().enabled);
            Assert.Contains("dashStart", Run("sounds"));

            // It lands a critical of 40 and the bot breaks; in this dash's window no target takes a second critical, another one can.
            int id = bot.GetInstanceID();
            WaitUntil(() => bot == null, 0.3f);
            Assert.Contains("Damage Number: 40", Run("show"));
            Assert.Contains("dashHit, criticalHit", Run("sounds"));
            Assert.True(Combat.IsDashCritical);
            Assert.False(Combat.TryConsumeDashCritical(id));
            Assert.True(Combat.TryConsumeDashCritical(id + 1));
            Assert.Equal(1.3f, Ball.Body.gravityScale);
            Run("wait 0.5");
            Assert.False(Combat.TryConsumeDashCritical(id + 2));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void FrenzyFromAFullMeterRunsNineSecondsWithoutChaining()
        {
            Run("wait 5.5");
            Launch();
            // Bot hits (and bumpers) fill the frenzy charge; the dash lesson on the way is let go with SPACE.
            BreakBots(() => Combat.IsFrenzy);
            Assert.True(Combat.IsFrenzy);
            float began = Time.time;
            Assert.Contains("frenzyStart", Run("sounds"));
            ResumeIfPaused();

            // Bots walk 1.7 times as fast; the dash refills in 0.2 s and, with no bot near, follows the mouse but never down.
            WaitUntil(() => Bots().Any(b => !b.IsAttacking && b.Position.y < 5f));
            PinballEnemy bot = Bots().First(b => !b.IsAttacking);
            Vector2 from = bot.Position;
            float start = Time.time;
            Run("wait 0.5");
            Assert.InRange(Vector2.Distance(from, bot.Position) / (Time.time - start), 0.52f * 1.5f, 0.52f * 1.75f);
            Ball.ReleaseCradle();
            Ball.Body.position = new Vector2(2.6f, -2.2f);
            Vector3 below = Camera.main.WorldToScreenPoint(new Vector3(0f, -4f, 0f));
            Run($"mouse {below.x} {below.y}", "press space", "wait 0.02", "release space");
            Vector2 dash = Ball.Body.linearVelocity;
            Assert.Equal(32f, dash.magnitude, 1);
            Assert.True(dash.x < 0f && dash.y > 0f && dash.normalized.y < 0.25f);
            Run("wait 0.22");
            Assert.True(Combat.CanDash);

            // A hit during frenzy adds nothing; 9 s after it began it ends with an empty meter.
            WaitUntil(() => Bots().Length > 0);
            Strike(Bots()[0].Position);
            Assert.Equal(PinballGameState.Playing, Manager.State);
            WaitUntil(() => !Combat.IsFrenzy, 12f);
            Assert.InRange(Time.time - began, 8.9f, 9.2f);
            Assert.Contains("frenzyEnd", Run("sounds"));
            Assert.Equal(0f, Combat.FrenzyFraction);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void CratesBreakIntoDiamondsThatRefillTheDash()
        {
            Run("wait 5.5");
            Assert.DoesNotContain("crate", Run("objects"));
            Launch();
            // Stage 1 places three crates at clear spots once play starts.
            PinballBreakable[] crates = Object.FindObjectsByType<PinballBreakable>(FindObjectsSortMode.None);
            Assert.Equal(3, crates.Length);
            Assert.All(crates, c => Assert.All(crates.Where(o => o != c), o => Assert.True(Vector2.Distance(c.transform.position, o.transform.position) > 1.58f)));

            // The ball breaks one: sound, score, sparks, and a diamond where it stood.
            PinballBreakable crate = crates.OrderByDescending(c => c.transform.position.y).First();
            Vector2 spot = crate.transform.position;
            int score = Manager.Score;
            Run("sounds");
            Strike(spot, seconds: 0.1f);
            Assert.True(crate.IsBroken);
            Assert.Equal(score + 125, Manager.Score);
            Assert.Contains("crateBreak", Run("sounds"));
            Assert.NotNull(GameObject.Find("Crate Spark"));
            WaitUntil(() => Object.FindFirstObjectByType<PinballDashDiamond>() != null, 1f);
            Assert.Contains($"diamond ({spot.x:0.00}, {spot.y:0.00})", Run("objects"));
            Assert.Contains("diamondDrop", Run("sounds"));

            // The ball collects it: a full dash and 50 points.
            score = Manager.Score;
            Strike(spot, new Vector2(0f, 3f), 0.1f, 0.6f);
            Assert.DoesNotContain("diamond", Run("objects"));
            Assert.Equal(1f, Combat.DashChargeNormalized);
            Assert.Equal(score + 50, Manager.Score);
            Assert.Contains("diamondCollect", Run("sounds"));

            // One crate comes back within the next 10 s.
            ResumeIfPaused();
            WaitUntil(() => Object.FindObjectsByType<PinballBreakable>(FindObjectsSortMode.None).Count(c => !c.IsBroken) == 3, 25f);
            Assert.Equal(3, Object.FindObjectsByType<PinballBreakable>(FindObjectsSortMode.None).Count(c => !c.IsBroken));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void StagesClearInTurnAndTheBossDefeatWinsTheRunWithRankAndRecords()
        {
            Run("wait 5.5");
            Launch();
            // A clear pays 300 x stage, shows the GUARDED card, and 5.6 s later the next stage's overview brings its wave.
            int score = Manager.Score;
            Manager.CompleteStage(1);
            Assert.Equal(score + 300, Manager.Score);
            Assert.Contains("Guarded Title: GUARDED", Run("wait 0.5", "show"));
            Assert.Contains("Guarded Detail: NEXT: STAGE 2", Run("show"));
            Run("wait 5.2");
            Assert.Equal(PinballGameState.Overview, Manager.State);
            Assert.Contains("Stage Intro Title: STAGE 2", Run("show"));
            AdvanceTo(5);
            Assert.Contains("ENEMIES LEFT 15", Run("show"));

            // Stage 5: fourteen bots (the first six easy openers of 40), then the boss of 420 after its warning circle.
            Assert.Equal(new[] { 40, 40, 40, 40, 40, 40, 60, 60, 60, 60 }, BreakBotsUntilTheEliteIsWarnedAndComes(10));
            Assert.Matches(@"boss \(-?0\.\d\d, 7\.\d\d\) health 420", Run("objects"));
            Assert.Contains("bossSpawn", Run("sounds"));

            // Every bot broken, the boss last: its defeat clears stage 5 with the gate, combo and time bonus.
            PinballElite boss = Object.FindFirstObjectByType<PinballElite>();
            BreakBots(() => Encounter.StageDefeatedCount == 14, eliteFloor: 100);
            BreakBots(() => boss.RemainingHealth <= 20, eliteFloor: 20);
            Assert.Equal(20, boss.RemainingHealth);
            WaitUntil(() => !Run("show").Contains("Combo:"));
            score = Manager.Score;
            Strike(boss.Position, new Vector2(10f, 0f));
            Assert.Equal(PinballGameState.StageClear, Manager.State);
            int bonus = Manager.DefenseHealth * 20 + Manager.BestCombo * 15 + Mathf.Max(0, 2500 - Mathf.RoundToInt(Manager.RunTimeSeconds * 5f));
            Assert.Equal(score + 350 + 1500 + bonus, Manager.Score);
            Assert.Contains("bossDeath", Run("sounds"));

            // 5.6 s later the run ends as a victory, ranked by Rank, with best score, best time and one clear stored.
            Run("wait 5.7");
            Assert.Equal(PinballGameState.GameOver, Manager.State);
            Assert.True(Manager.Victory);
            Assert.Equal(Manager.DefenseHealth >= 70 && Manager.BestCombo >= 12 ? "S" : Manager.DefenseHealth >= 40 ? "A" : "B", Manager.Rank);
            Assert.Contains("runComplete", Run("sounds"));
            Assert.Equal(Manager.Score, PlayerPrefs.GetInt("PinballSentinel.Arcade.BestScore.v1", 0));
            Assert.Equal(Manager.RunTimeSeconds, PlayerPrefs.GetFloat("PinballSentinel.Arcade.BestTime.v1", 0f));
            Assert.Equal(1, PlayerPrefs.GetInt("PinballSentinel.Arcade.Clears.v1", 0));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void StageTableAndEasyOpeners()
        {
            Type type = typeof(PinballEncounter).Assembly.GetType("PinballPrototype.PinballStageDefinition");
            object Stage(int n) => type.GetMethod("Get", Hidden).Invoke(null, new object[] { n });
            object Call(object stage, string name, int spawn) => type.GetMethod(name, Hidden).Invoke(stage, new object[] { spawn });
            string Row(object stage) => string.Join(" ", new[] { "Title", "GruntCount", "GruntHealth", "GruntSpeed", "ActiveLimit", "SpawnY",
                "SpawnInterval", "EliteHealth", "IsBoss", "EasyOpeningGrunts", "EliteAfterGrunts", "EnemyCount" }
                .Select(name => Convert.ToString(type.GetProperty(name, Hidden).GetValue(stage), System.Globalization.CultureInfo.InvariantCulture)));

            Assert.Equal(new[]
            {
                "FIRST CONTACT 6 40 0.52 3 5.4 3.2 0 False 0 2 6",
                "BANK SHOTS 8 40 0.65 4 5.8 2.8 0 False 0 2 8",
                "RETURN CIRCUIT 10 60 0.78 5 6.2 2.5 0 False 0 2 10",
                "CROSSOVER 12 60 0.9 5 6.65 2.2 240 False 5 8 13",
                "LAST STAND 14 60 1 6 7.15 2 420 True 6 10 15",
            }, Enumerable.Range(1, 5).Select(n => Row(Stage(n))));
            Assert.Equal(52, type.GetProperty("TotalEnemyCount", Hidden).GetValue(null));
            Assert.Throws<TargetInvocationException>(() => Stage(6));

            // The first openers of a stage are capped at 40 health and walk at 0.85x; the rest are the stage's own.
            Assert.Equal(new object[] { 40, 40, 60 }, new[] { 0, 4, 5 }.Select(i => Call(Stage(4), "GruntHealthFor", i)));
            Assert.Equal(new object[] { 0.9f * 0.85f, 0.9f }, new[] { 4, 5 }.Select(i => Call(Stage(4), "GruntSpeedFor", i)));
            Assert.Equal(new object[] { 40, 60 }, new[] { 5, 6 }.Select(i => Call(Stage(5), "GruntHealthFor", i)));
            Assert.Equal(new object[] { 60, 0.78f }, new[] { Call(Stage(3), "GruntHealthFor", 0), Call(Stage(3), "GruntSpeedFor", 0) });
        }

        [Fact]
        public void RankThresholdsAndARunRecordedOnce()
        {
            Run("wait 5.5");
            Launch();
            // A defeat records the best score once; ending the run again (as a victory) records nothing more.
            Manager.DamageDefense(100);
            Assert.Equal(PinballGameState.GameOver, Manager.State);
            Assert.Equal(Manager.Score, PlayerPrefs.GetInt("PinballSentinel.Arcade.BestScore.v1", -1));
            typeof(PinballGameManager).GetMethod("EndEncounter", Hidden).Invoke(Manager, new object[] { true });
            Assert.True(Manager.Victory);
            Assert.Equal(0, Manager.CompletedRuns);
            Assert.Equal(0, PlayerPrefs.GetInt("PinballSentinel.Arcade.Clears.v1", 0));
            Assert.Equal(0f, PlayerPrefs.GetFloat("PinballSentinel.Arcade.BestTime.v1", 0f));

            // S: a victory with gate 70+ and best combo 12+; A: gate 40+; B: the other victories, or a defeat after 3 clears; else C.
            string Rank(bool victory, int gate, int combo, int cleared)
            {
                typeof(PinballGameManager).GetProperty("Victory").SetValue(Manager, victory);
                typeof(PinballGameManager).GetProperty("DefenseHealth").SetValue(Manager, gate);
                typeof(PinballGameManager).GetProperty("StagesCleared").SetValue(Manager, cleared);
                typeof(PinballGameManager).GetField("bestCombo", Hidden).SetValue(Manager, combo);
                return Manager.Rank;
            }
            Assert.Equal("S", Rank(true, 70, 12, 5));
            Assert.Equal("A", Rank(true, 69, 30, 5));
            Assert.Equal("A", Rank(true, 100, 11, 5));
            Assert.Equal("A", Rank(true, 40, 0, 5));
            Assert.Equal("B", Rank(true, 39, 30, 5));
            Assert.Equal("B", Rank(false, 100, 30, 3));
            Assert.Equal("C", Rank(false, 100, 30, 2));
        }
    }
}
