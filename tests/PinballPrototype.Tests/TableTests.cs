using System;
using System.Globalization;
using System.IO;
using System.Linq;
using PinballExample;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace PinballPrototype.Tests
{
    /// <summary>Issue 5: the table played from the start through the example's game scene and typed commands.</summary>
    public sealed class TableTests : HostTest
    {
        private static readonly Vector2 Spawn = new Vector2(0f, -3.9188378f);

        public TableTests()
        {
            host = Host.Start(Scenes.Game);
            // Loot crates would stand in the ball's way here and there; the table's tests leave them out.
            Manager.GetComponent<PinballLootDirector>().enabled = false;
        }

        private static PinballGameManager Manager => PinballGameManager.Instance;
        private static PinballBall Ball => Manager.ball;

        /// <summary>The `mouse` command for the screen point where the camera sees a table point.</summary>
        private static string Mouse(Vector2 world)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            return string.Format(CultureInfo.InvariantCulture, "mouse {0:0.#} {1:0.#}", screen.x, screen.y);
        }

        /// <summary>
        /// Presses on the ball (or at a point of the table), pulls the pointer by `pull` (table units) and, unless told
        /// not to, lets go.
        /// </summary>
        private string Pull(Vector2 pull, bool release = true, Vector2? at = null)
        {
            Vector2 press = at ?? Ball.Body.position;
            string output = Run(Mouse(press), "down left", "wait 0.05", Mouse(press + pull), "wait 0.05");
            return release ? output + Run("up left", "wait 0.02") : output;
        }

        /// <summary>A full-power launch along aim.</summary>
        private string Launch(Vector2 aim, Vector2? at = null) => Pull(-aim.normalized * 0.8f, at: at);

        /// <summary>Runs frames until the condition holds (false if it never did within the time).</summary>
        private bool Until(Func<bool> condition, float seconds)
        {
            for (int frame = 0; frame < seconds * 60f && !condition(); frame++) Run("wait 0.0167");
            return condition();
        }

        /// <summary>The audio hub's voice playing that clip, if one is.</summary>
        private static AudioSource Sound(string clip) => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
            .FirstOrDefault(source => source.isPlaying && source.clip != null && source.clip.name == clip);

        /// <summary>A vector as text, so a mismatch shows its numbers.</summary>
        private static string V(Vector2 v) => string.Format(CultureInfo.InvariantCulture, "({0:0.000}, {1:0.000})", v.x, v.y);

        /// <summary>The angle off vertical, positive to the right.</summary>
        private static float Angle(Vector2 v) => Mathf.Atan2(v.x, v.y) * Mathf.Rad2Deg;

        /// <summary>A flipper's turn, in degrees from level.</summary>
        private static float Rest(PinballFlipper flipper) => Mathf.DeltaAngle(0f, flipper.GetComponent<Rigidbody2D>().rotation);

        /// <summary>How many dashes of a flipper's focus guide are drawn.</summary>
        private static int Guide(string side) => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None)
            .Count(dash => dash.name.StartsWith(side + " Aim Dash") && dash.enabled);

        /// <summary>The launch direction (full power, 18) whose low arc passes through target.</summary>
        private static Vector2 AimAt(Vector2 target)
        {
            Vector2 d = target - Ball.Body.position;
            float v = PinballLauncher.MaximumLaunchSpeed, g = -Physics2D.gravity.y * Ball.Body.gravityScale;
            float x = Mathf.Abs(d.x);
            if (x < 1e-3f) return Vector2.up;
            float tan = (v * v - Mathf.Sqrt(v * v * v * v - g * (g * x * x + 2f * d.y * v * v))) / (g * x);
            return new Vector2(d.x < 0f ? -1f : 1f, tan).normalized;
        }

        /// <summary>Puts the ball just under a round bumper, moving up into it.</summary>
        private static void PutBallOn(Vector2 bumper)
        {
            Ball.Body.position = bumper + new Vector2(0f, -0.5f);
            Ball.Body.linearVelocity = new Vector2(0f, 2f);
        }

        /// <summary>The HUD's combo line ("" without a combo).</summary>
        private static string ComboText => GameObject.Find("Combo").GetComponent<TMPro.TMP_Text>().text;

        /// <summary>A presentation image's alpha.</summary>
        private static float Alpha(string image) => GameObject.Find(image).GetComponent<UnityEngine.UI.Image>().color.a;

        [Fact]
        public void LaunchAimsOppositeThePullWithItsPreviewAndWallImpactsShakeAndSound()
        {
            // No launch during the 4.8 s overview, nor from a pull upward or one too short.
            Run("wait 1");
            Launch(Vector2.up);
            Assert.Equal(PinballGameState.Overview, Manager.State);
            Run("wait 4.5");
            Assert.True(Manager.CanLaunch);
            Pull(new Vector2(0f, 0.8f));
            Pull(new Vector2(0f, -0.02f));
            Assert.Equal(PinballGameState.Ready, Manager.State);
            Assert.False(Manager.TryLaunch(new Vector2(float.NaN, 15f)));
            Assert.False(Manager.TryLaunch(new Vector2(15f, 0f)));
            Assert.False(Ball.IsSimulated);

            // While pulling down and left, the dashes and chevron point up and right, clamped to 65° off vertical.
            Run("sounds");
            Pull(new Vector2(-0.8f, -0.3f), release: false);
            GameObject preview = GameObject.Find("Launch Direction Preview");
            Assert.True(preview.activeInHierarchy);
            LineRenderer[] lines = preview.GetComponentsInChildren<LineRenderer>();
            Assert.Equal(13, lines.Length);
            Vector2 tip = (Vector2)lines.Last().GetPosition(1) - Spawn;
            Assert.Equal(65f, Angle(tip), 1);
            Assert.Equal(0.24f + 2.1f, tip.magnitude, 2); // full power: the longest preview

            // Releasing launches the ball that way at full speed, with the launch sound; a second launch is refused.
            Run("up left", "wait 0.0167");
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Assert.Equal(65f, Angle(Ball.Body.linearVelocity), 1);
            Assert.Equal(18f, Ball.Body.linearVelocity.magnitude, 1);
            Assert.Contains("ballLaunch", Run("sounds"));
            Assert.False(preview.activeInHierarchy);
            Assert.False(Manager.TryLaunch(new Vector2(0f, 15f)));

            // The ball meets the right return wall at speed: the hit sound's volume follows the speed (full at 20), an
            // impact ring pulses there and the camera shakes (its rest pose has x = 0, so its x is the shake).
            float speed = 0f;
            while (Sound("ballWallHit") == null && Time.time < 7f) { speed = Ball.Body.linearVelocity.magnitude; Run("wait 0.0167"); }
            AudioSource wallHit = Sound("ballWallHit");
            Assert.Equal(speed / 20f, wallHit.volume, 2);
            Assert.Contains(Object.FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None),
                ring => ring.name == "Pooled Impact Ring" && ring.enabled && Vector2.Distance(ring.transform.position, Ball.Body.position) < 0.5f);
            float shake = Manager.GetComponent<PinballArenaDynamics>().CameraShakeOffset.x;
            Assert.NotEqual(0f, shake);
            Assert.Equal(shake, Camera.main.transform.position.x);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void FlippersSwingOnKeysAndButtonsInPlayAndShootTheBallByReach()
        {
            PinballFlipper left = Manager.leftFlipper, right = Manager.rightFlipper;
            // Not while the ball waits for its launch.
            Run("wait 5.5", "press d", "wait 0.2", "release d");
            Assert.Equal(20f, Rest(right), 1);

            // From the cradle, the left arrow fires the ball along the left flipper's shot: 20° at the pivot to 35° at the
            // tip, by the share of 1.9 the ball lies out from the pivot (-1.75); a second shot at once is refused.
            Launch(Vector2.up);
            Assert.True(Until(() => Ball.IsCradled, 3f));
            Run("sounds", "press left", "wait 0.0167");
            Vector2 shot = Ball.Body.linearVelocity;
            Assert.Equal(V(left.GetShotVelocity(Ball.Body.position)), V(shot));
            Assert.Equal(20f + 15f * (Ball.Body.position.x + 1.75f) / 1.9f, Angle(shot), 1);
            Assert.True(shot.y >= 17f);
            Assert.False(left.TryShoot(Ball));
            Assert.Equal("sounds: flipperRaise, ballFlipperHit", Run("sounds").Trim());

            // The held flipper swings up to its stop and drops back when let go, with the lower sound.
            Run("wait 0.2");
            Assert.Equal(15f, Rest(left), 1);
            Run("release left", "wait 0.3");
            Assert.Equal(-20f, Rest(left), 1);
            Assert.Contains("flipperLower", Run("sounds"));
            Run("down right", "wait 0.2");
            Assert.Equal(-15f, Rest(right), 1);
            Run("up right", "press d", "wait 0.2");
            Assert.Equal(-15f, Rest(right), 1);

            // Losing focus drops a held flipper; the key still held on return must be let go and pressed again.
            Run("focus off", "wait 0.3");
            Assert.Equal(20f, Rest(right), 1);
            Run("focus on", "wait 0.3");
            Assert.Equal(20f, Rest(right), 1);
            Run("release d", "wait 0.05", "press a", "wait 0.2");
            Assert.Equal(15f, Rest(left), 1);
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void IdleFlippersCradleTheBallWhilePaddleFocusSlowsTimeUntilTheShot()
        {
            // The ball falls back onto the idle flippers and is held at the cradle point without gravity, for longer than
            // a stuck ball would be recalled.
            Run("wait 5.5");
            Launch(Vector2.up);
            Assert.True(Until(() => Ball.IsCradled, 3f));
            Run("wait 4.5");
            Assert.True(Ball.IsCradled);
            Assert.InRange(Vector2.Distance(Spawn, Ball.Body.position), 0f, 0.025f);
            Assert.Equal(Vector2.zero, Ball.Body.linearVelocity);
            Assert.Equal(0f, Ball.Body.gravityScale);
            Assert.Equal(PinballGameState.Playing, Manager.State);

            // In both flippers' shot range: time runs at 0.8 (physics steps with it), the board dims and each flipper
            // shows its dashed guide.
            Assert.Equal(0.8f, Time.timeScale, 4);
            Assert.Equal(0.016f, Time.fixedDeltaTime, 5);
            Assert.Equal(0.2f, GameObject.Find("Board Dimmer").GetComponent<SpriteRenderer>().color.a, 3);
            Assert.True(Guide("Left") > 0 && Guide("Right") > 0);

            // D moves the right flipper: the cradle lets go, the shot fires and time is given back exactly.
            Run("press d", "wait 0.0167");
            Assert.False(Ball.IsCradled);
            Assert.Equal(1.3f, Ball.Body.gravityScale);
            Assert.Equal(V(Manager.rightFlipper.GetShotVelocity(Ball.Body.position)), V(Ball.Body.linearVelocity));
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime);
            Assert.Equal(0f, GameObject.Find("Board Dimmer").GetComponent<SpriteRenderer>().color.a);
            Assert.Equal(0, Guide("Left") + Guide("Right"));
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void GemsAppearAtLaunchCountDownExpireAndScoreWhenCollectedThenRefill()
        {
            // Two of the six gems are kept in play: Gem 3 (0, 2.2) on a straight-up launch's path, and Gem 1 (-1, 0.4).
            PinballCurrency[] gems = Manager.currencyParent.GetComponentsInChildren<PinballCurrency>(true);
            foreach (PinballCurrency gem in gems.Where(g => g.name != "Gem 1" && g.name != "Gem 3")) gem.enabled = false;
            PinballCurrency onPath = gems[2], aside = gems[0];
            Run("wait 5.5");
            Assert.Equal("ball (0.00, -3.92) held", Run("objects").Trim());

            // At launch activeGemCount (2) gems appear with their countdown rings.
            Launch(Vector2.up);
            float launched = Time.time;
            Assert.Equal(2, Run("objects").Split('\n').Count(line => line.StartsWith("gem ")));
            LineRenderer ring = aside.GetComponent<LineRenderer>();
            Assert.True(ring.enabled);

            // The ball collects the gem on its way up: its value (100) scores and the gem goes; another appears 0.5 s on.
            Assert.True(Until(() => Manager.Score > 0, 1f));
            Assert.Equal(100, Manager.Score);
            Assert.False(onPath.gameObject.activeSelf);
            float collected = Time.time;
            Assert.True(Until(() => onPath.gameObject.activeSelf, 1f));
            Assert.Equal(0.5f, Time.time - collected, 1);

            // The other one's ring runs down over its 8 s of play, and it goes; another appears 0.5 s on.
            int points = ring.positionCount;
            Run("wait 1");
            Assert.True(ring.positionCount < points);
            Assert.True(Until(() => !aside.gameObject.activeSelf, 10f));
            Assert.Equal(8f, Time.time - launched, 1);
            float expired = Time.time;
            Assert.True(Until(() => aside.gameObject.activeSelf, 1f));
            Assert.Equal(0.5f, Time.time - expired, 1);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void BumperHitScoresFlashesSquashesAndKicksOncePerBallWindow()
        {
            Run("wait 5.5");
            PinballBumper bumper = GameObject.Find("UpperLeft").GetComponent<PinballBumper>();
            Vector2 centre = bumper.transform.position;
            Run("sounds");
            Launch(AimAt(centre));
            Color rest = bumper.visual.color;
            Assert.True(Until(() => Manager.Score > 0, 1f));
            float hit = Time.time;

            // Its value (25) at x1, the flash (white, the glow at 1.8 times its alpha) and the kick: the ball leaves faster
            // than its bounce alone (0.35 of ~13.6) would send it.
            Assert.Equal(25, Manager.Score);
            Assert.Contains("Combo: COMBO 01 / x1", Run("show"));
            Assert.Contains("ballBumperHit", Run("sounds"));
            Assert.Equal(Color.white, bumper.visual.color);
            Assert.Equal(0.35f * 1.8f, bumper.accentVisuals[0].color.a, 3);
            Assert.True(Vector2.Dot(Ball.Body.linearVelocity, (Ball.Body.position - centre).normalized) > 4.76f + 4f);

            // The same ball meeting it again inside 0.16 s counts nothing (nor flashes again) while the powered bumper's
            // own visual squashes and the flash ends; after that it counts again, raising the combo.
            Run("wait 0.03");
            PutBallOn(centre);
            Run("wait 0.03");
            Assert.True(Time.time < hit + 0.16f);
            Assert.Equal(25, Manager.Score);
            Assert.InRange(bumper.visual.transform.localScale.x, 0.8f, 0.95f);
            Run("wait 0.1");
            Assert.Equal(rest, bumper.visual.color);
            PutBallOn(centre);
            Run("wait 0.03");
            Assert.Equal(50, Manager.Score);
            Assert.Contains("Combo: COMBO 02 / x1", Run("wait 0.1", "show"));

            // Dropped onto it from small heights, whichever part of a physics step it touches in, the ball leaves
            // faster than it came in, pushed away by the kick.
            float touch = bumper.GetComponent<CircleCollider2D>().radius + Ball.GetComponent<CircleCollider2D>().radius;
            for (float drop = 0.1f; drop < 0.5f; drop += 0.05f)
            {
                Run("wait 0.2");
                Ball.Body.position = centre + new Vector2(0.01f, touch + drop);
                Ball.Body.linearVelocity = Vector2.zero;
                float arrival = 0f;
                for (int frame = 0; frame < 30 && Vector2.Dot(Ball.Body.linearVelocity, Ball.Body.position - centre) <= 0f; frame++)
                {
                    arrival = Ball.Body.linearVelocity.magnitude;
                    Run("wait 0.0167");
                }
                float leaving = Vector2.Dot(Ball.Body.linearVelocity, (Ball.Body.position - centre).normalized);
                Assert.True(leaving > arrival + 1f, $"dropped {drop:0.00}: arrived at {arrival:0.00}, left at {leaving:0.00}");
            }
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void ComboStepsTheMultiplierEndsWithItsWindowAndAtAStageClearWhichComesOnlyInOrder()
        {
            Run("wait 5.5");
            Launch(Vector2.up);
            Assert.True(Until(() => Ball.IsCradled, 3f));

            // Hits 1-4 score x1, 5-9 x2, 10-14 x3 and from 15 x4.
            var gains = new int[20];
            for (int hit = 0; hit < gains.Length; hit++)
            {
                int before = Manager.Score;
                Manager.RegisterBumperHit(10);
                gains[hit] = Manager.Score - before;
            }
            Assert.Equal(new[] { 10, 10, 10, 10, 20, 20, 20, 20, 20, 30, 30, 30, 30, 30, 40, 40, 40, 40, 40, 40 }, gains);
            Run("wait 0.1");
            Assert.Contains("Combo: COMBO 20 / x4", Run("show"));

            // With no hit for 4 s of game time the combo is gone; the best combo stays.
            float last = Time.time - 0.1f;
            Assert.True(Until(() => ComboText == string.Empty, 6f));
            Assert.InRange(Time.time - last, 4f, 4.15f); // the HUD refreshes every 0.1 s
            Assert.Equal(20, Manager.BestCombo);

            // A stage clears only in order and once: stage 2 is refused, stage 1 clears (its 300 bonus), a repeat is
            // refused; the clear ends the combo.
            Manager.RegisterBumperHit(10);
            Run("wait 0.1");
            Assert.NotEqual(string.Empty, ComboText);
            int score = Manager.Score;
            Manager.CompleteStage(2);
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Manager.CompleteStage(1);
            Assert.Equal(PinballGameState.StageClear, Manager.State);
            Assert.Equal(score + 300, Manager.Score);
            Manager.CompleteStage(1);
            Assert.Equal(score + 300, Manager.Score);
            Assert.Equal(1, Manager.StagesCleared);
            Run("wait 0.1");
            Assert.Equal(string.Empty, ComboText);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void DrainOrEscapeCostsTheGateOnceAndReArmsUntilDefeatThenRRestartsTheRun()
        {
            // Launched up the right (pulled from a point of the table above the ball) with A held, the ball comes back
            // down the right flipper and through the open gap.
            Run("wait 5.5");
            Launch(new Vector2(0.6f, 1f), at: new Vector2(0.5f, 0f));
            Run("wait 0.1", "press a");
            Assert.True(Until(() => Manager.Score > 0, 2f)); // a bumper on the way starts a combo
            Run("wait 0.1", "sounds");
            Assert.NotEqual(string.Empty, ComboText);
            Assert.True(Until(() => Time.timeScale < 1f, 3f)); // paddle focus on the way down the flipper
            Assert.True(Until(() => Manager.DefenseHealth < 100, 3f));
            Run("release a", "wait 0.0167");

            // 8 gate health, the combo broken, the ball-lost sound, flash and fade, the ball ready at the spawn point, and
            // the time paddle focus slowed given back exactly.
            Assert.Equal(92, Manager.DefenseHealth);
            Assert.Equal(1f, Time.timeScale);
            Assert.Equal(0.02f, Time.fixedDeltaTime);
            Assert.Equal(string.Empty, ComboText);
            Assert.Contains("ballLost, gateDamaged", Run("sounds"));
            Assert.True(Alpha("Ball Lost Red Flash") > 0.2f);
            Assert.Equal(PinballGameState.Ready, Manager.State);
            Assert.False(Ball.IsSimulated);
            Assert.Equal(Spawn, Ball.Body.position);
            Run("wait 0.45");
            Assert.Equal(1f, Alpha("Ball Lost Fade To Black"), 2);

            // A second report of the same drain costs nothing.
            Manager.RegisterDrain(Ball);
            Assert.Equal(92, Manager.DefenseHealth);

            // Re-armed: TryLaunch takes it, clamping a launch to 65° off vertical and 18 at most.
            Assert.True(Until(() => Manager.CanLaunch, 1f));
            Assert.True(Manager.TryLaunch(new Vector2(30f, 10f)));
            Assert.Equal(65f, Angle(Ball.Body.linearVelocity), 1);
            Assert.Equal(18f, Ball.Body.linearVelocity.magnitude, 3);

            // A ball that leaves the arena counts as drained.
            Ball.Body.position = new Vector2(4.5f, 0f);
            Run("wait 0.0167");
            Assert.Equal(84, Manager.DefenseHealth);
            Assert.Equal(PinballGameState.Ready, Manager.State);

            // At 0 gate health the run ends in defeat, the ball not re-armed.
            Assert.True(Until(() => Manager.CanLaunch, 1f));
            Run("wait 0.05");
            Launch(Vector2.up);
            Manager.DamageDefense(76);
            Assert.Contains("Status: DEFENSE HIT / -76", Run("show"));
            Assert.DoesNotContain("Status:", Run("wait 2.6", "show")); // a notice stays 2 s of play
            Ball.Body.position = new Vector2(0f, -4.6f); // into the drain
            Run("wait 0.05");
            Assert.Equal(0, Manager.DefenseHealth);
            Assert.Equal(PinballGameState.GameOver, Manager.State);
            Assert.False(Manager.Victory);
            Assert.False(Ball.IsSimulated);

            // R restarts the run: a new session, score and gate health reset, the stage 1 overview again.
            int session = Manager.SessionNumber;
            Run("press r", "wait 0.05", "release r");
            Assert.Equal(session + 1, Manager.SessionNumber);
            Assert.Equal(PinballGameState.Overview, Manager.State);
            Assert.Equal(1, Manager.Encounter.StageNumber);
            Assert.Equal(100, Manager.DefenseHealth);
            Assert.Equal(0, Manager.Score);
            Run("wait 5.5");
            Assert.True(Manager.CanLaunch);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void ABallStuckAwayFromTheFlippersForFourSecondsIsRecalledForAFreeRelaunch()
        {
            Run("wait 5.5");
            Launch(Vector2.up);
            Run("wait 0.3");
            // Wedged mid-table (the test pins it; nothing on this table holds a ball still away from the flippers).
            Ball.Body.constraints = RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY;
            Run("wait 3.8");
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Run("wait 0.3");
            Assert.Equal(PinballGameState.Ready, Manager.State);
            Assert.Contains("Status: BALL RECALLED / FREE RELAUNCH", Run("show"));
            Assert.Equal(100, Manager.DefenseHealth);
            Assert.Equal(Spawn, Ball.Body.position);
            Ball.Body.constraints = RigidbodyConstraints2D.None;
            Run("wait 0.7");
            Launch(Vector2.up);
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Assert.DoesNotContain("Status:", Run("wait 0.1", "show"));
            Assert.Equal(0, EngineHost.ErrorCount);
        }
    }
}
