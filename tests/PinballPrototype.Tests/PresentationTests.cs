using System.IO;
using System.Linq;
using PinballExample;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PinballPrototype.Tests
{
    /// <summary>Issue 7: arena dynamics and presentation, played through the example's scenes and commands.</summary>
    public sealed class PresentationTests : HostTest
    {
        private static readonly string[] Launch = { "mouse 960 500", "down left", "wait 0.1", "mouse 960 420", "wait 0.1", "up left", "wait 0.05" };

        public PresentationTests() => host = Host.Start(Scenes.Game);

        private static PinballGameManager Manager => PinballGameManager.Instance;
        private static PinballBall Ball => Manager.ball;
        private static T Find<T>(string name) where T : Component => GameObject.Find(name).GetComponent<T>();

        /// <summary>Waits out the overview and the Ready shot, then pulls and releases on the ball.</summary>
        private void Play()
        {
            Run("wait 5.6");
            Run(Launch);
            Assert.Equal(PinballGameState.Playing, Manager.State);
        }

        /// <summary>Clears the stage through the manager's own call (as the encounter does) and waits out the transition.</summary>
        private void ClearStage()
        {
            if (Manager.State != PinballGameState.Playing) Play();
            Manager.CompleteStage(Manager.Encounter.StageNumber);
            Run("wait 5.7");
        }

        /// <summary>A quick set-up: the ball in play at a spot, with a velocity.</summary>
        private static void Put(float x, float y, float vx = 0f, float vy = 0f)
        {
            Ball.Body.position = new Vector2(x, y);
            Ball.Body.linearVelocity = new Vector2(vx, vy);
        }

        /// <summary>Drops the ball onto the idle flippers, where the cradle holds it clear of crates and diamonds.</summary>
        private static void Park() => Put(0f, -3.7f);

        /// <summary>Bot hits as PinballEnemy reports them: each charges the dash 0.25 and the frenzy 0.12.</summary>
        private static void BotHits(int count)
        {
            for (int i = 0; i < count; i++) Manager.RegisterEnemyHit(25, false);
        }

        private static Vector2 ScreenFromCentre(Vector3 world)
        {
            Vector3 screen = Camera.main.WorldToScreenPoint(world);
            return new Vector2(screen.x - 960f, screen.y - 540f);
        }

        private static void Near(Vector2 expected, Vector2 actual, float tolerance) =>
            Assert.True((expected - actual).magnitude <= tolerance, $"expected ({expected.x}, {expected.y}), got ({actual.x}, {actual.y})");

        private static void Colour(Color expected, Color actual, float tolerance = 0.01f) =>
            Assert.True(Mathf.Abs(expected.r - actual.r) <= tolerance && Mathf.Abs(expected.g - actual.g) <= tolerance
                && Mathf.Abs(expected.b - actual.b) <= tolerance, $"expected {expected.r} {expected.g} {expected.b}, got {actual.r} {actual.g} {actual.b}");

        [Fact]
        public void EachStageOverviewPlacesItsFixturesLanesAndPortalsAndLeavingRestoresTheAuthoredPoses()
        {
            Transform bumpers = GameObject.Find("Bumpers").transform;
            Transform arena = GameObject.Find("Arena Dynamics (Owned Runtime)").transform;
            string Fixtures() => string.Join(" ", bumpers.Cast<Transform>().Where(t => t.gameObject.activeSelf)
                .Select(t => $"{t.name}({t.position.x:0.00},{t.position.y:0.00},{t.rotation.eulerAngles.z:0})"));
            string Travel() => string.Join(" ", arena.Cast<Transform>().Where(t => t.gameObject.activeSelf && t.GetComponent<Collider2D>() != null)
                .Select(t => $"{t.name.Split(' ')[0]}({t.position.x:0.00},{t.position.y:0.00})"));
            string[] fixtures =
            {
                "UpperLeft(-2.00,2.00,0) UpperRight(2.00,3.90,0)",
                "UpperLeft(-2.10,1.70,0) UpperRight(2.10,4.50,0) Center(-2.00,6.40,0)",
                "UpperLeft(-2.00,5.00,0) UpperRight(2.05,4.00,0) LeftDeflector(-1.95,1.60,318)",
                "UpperLeft(-2.00,3.90,0) UpperRight(2.05,5.30,0) LeftDeflector(-2.00,1.30,318) RightDeflector(2.00,2.40,42)",
                "UpperLeft(-2.05,4.35,0) UpperRight(2.05,5.50,0) Center(-2.05,6.55,0) LeftDeflector(-2.00,1.30,318) RightDeflector(2.00,2.60,42)",
            };
            // Lanes on stages 3 and 5, one linked portal pair (inlet, outlet) on stages 4 and 5.
            string[] travel =
            {
                "", "",
                "UP(-2.94,1.85) DOWN(2.85,2.10)",
                "Linked(-2.50,5.90) Linked(1.80,-1.10)",
                "UP(-2.94,2.00) DOWN(2.87,1.25) Linked(-1.10,5.00) Linked(1.00,3.30)",
            };
            for (int stage = 1; stage <= 5; stage++)
            {
                Assert.Equal((stage, PinballGameState.Overview), (Manager.Encounter.StageNumber, Manager.State));
                Assert.Equal(fixtures[stage - 1], Fixtures());
                Assert.Equal(travel[stage - 1], Travel());
                Assert.Equal(stage == 3 || stage == 5, Run("show").Contains("UP Label: UP"));
                if (stage < 5) ClearStage();
            }

            Manager.GetComponent<PinballArenaDynamics>().enabled = false;
            // The poses and active states the scene authored (GameScene.BuildBumpers).
            Assert.Equal("UpperLeft(-2.00,2.00,0) UpperRight(2.00,3.90,0) Center(0.00,4.40,0) LeftDeflector(-1.95,1.60,318) " +
                "RightDeflector(2.00,2.40,42) LeftSling(-2.35,-1.90,300) RightSling(2.35,-1.90,60) UpperDeflector(0.00,6.00,0)", Fixtures());
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void LanesBoostTheBallOncePer018SecondsAndPortalsCarryItOnlyToAClearExit()
        {
            ClearStage();
            ClearStage();
            Play();
            // Stage 3: the ball entering the UP lane leaves straight up at 13 and the lane flashes.
            SpriteRenderer chevron = GameObject.Find("UP Attack Lane").GetComponentInChildren<SpriteRenderer>();
            Put(-2.94f, 1f);
            Run("wait 0.02");
            Near(new Vector2(0f, 13f), Ball.Body.linearVelocity, 0.3f);
            Assert.True(chevron.color.r > 0.6f, "the lane flashes white");
            // Within 0.18 s the DOWN lane gives nothing; after it, straight down at 13.
            Put(2.85f, 2.5f);
            Run("wait 0.02");
            Assert.True(Ball.Body.linearVelocity.y > -1f);
            Put(0f, 5f);
            Run("wait 0.2");
            Put(2.85f, 2.5f);
            Run("wait 0.02");
            Near(new Vector2(0f, -13f), Ball.Body.linearVelocity, 0.3f);

            ClearStage();
            Play();
            // Stage 4: the inlet sends the ball out of the outlet at 7 along the portal's direction.
            Put(-2.5f, 5.3f, 0f, 3f);
            Run("wait 0.05");
            Near(new Vector2(1.8f, -1.1f), Ball.Body.position, 0.25f);
            Vector2 along = new Vector2(-0.14f, -1f).normalized * 7f;
            Near(along, Ball.Body.linearVelocity, 0.4f);
            // With the outlet blocked, entering the inlet does nothing: the ball goes on as it was.
            Put(0f, 5f);
            GameObject block = new GameObject("Block");
            block.transform.position = new Vector3(1.8f, -1.1f, 0f);
            block.AddComponent<BoxCollider2D>().size = new Vector2(1.6f, 1.6f);
            Run("wait 0.2");
            Put(-2.5f, 5.3f, 0f, 3f);
            Run("wait 0.05");
            Near(new Vector2(-2.5f, 5.4f), Ball.Body.position, 0.1f);
            Near(new Vector2(0f, 2.5f), Ball.Body.linearVelocity, 0.3f);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void HitsRingAndShakeTheCameraAndADrainFlashesTheGateEdgesRedAndDipsToBlack()
        {
            PinballArenaDynamics arena = Manager.GetComponent<PinballArenaDynamics>();
            SpriteRenderer[] rings = GameObject.Find("Arena Dynamics (Owned Runtime)").GetComponentsInChildren<SpriteRenderer>(true)
                .Where(r => r.name == "Pooled Impact Ring").ToArray();
            Image[] edges = new[] { "Bottom", "Top", "Left", "Right" }.Select(edge => Find<Image>("Vignette " + edge)).ToArray();
            Image flash = Find<Image>("Ball Lost Red Flash"), dip = Find<Image>("Ball Lost Fade To Black");
            Transform camera = Camera.main.transform;
            Play();
            Park(); // while the camera settles
            Run("wait 0.4");

            // A bumper hit (PulseImpact): a ring where the ball met the bumper, and the director adds the shake to the camera.
            Put(-2f, 1.45f, 0f, 4f); // just under UpperLeft, clear of any crate
            int score = Manager.Score;
            for (int frame = 0; frame < 20 && Manager.Score == score; frame++) Run("wait 0.01");
            Run("wait 0.04");
            SpriteRenderer ring = Assert.Single(rings, r => r.enabled && ((Vector2)r.transform.position - new Vector2(-2f, 1.5f)).magnitude < 0.1f);
            Assert.True(arena.CameraShakeOffset.magnitude > 0.001f);
            Near(new Vector2(0f, 2.1f) + (Vector2)arena.CameraShakeOffset, camera.position, 0.0001f);
            Run("wait 0.35");
            Assert.False(ring.enabled, "the ring has grown and faded");

            // A drain (GateHit and BallLost): red rings at the gate and the drain, the four edges flash, a red flash, a black dip.
            Put(0f, -4.6f, 0f, -3f);
            Run("wait 0.02");
            Assert.Equal(92, Manager.DefenseHealth);
            Assert.Equal(2, rings.Count(r => r.enabled && r.color.r > 0.9f && r.color.g < 0.2f));
            Assert.True(arena.CameraShakeOffset.magnitude > 0.001f);
            Assert.All(edges, edge => Assert.InRange(edge.color.a, 0.04f, 0.08f));
            Assert.InRange(flash.color.a, 0.2f, 0.28f);
            Run("wait 0.4");
            Assert.All(edges, edge => Assert.Equal(0f, edge.color.a));
            Assert.Equal(0f, flash.color.a);
            Assert.True(dip.color.a > 0.9f);
            Run("wait 1");
            Assert.Equal(0f, dip.color.a);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void FrenzyMetersAreProjectedOverBothBarsAndFillCyanThenPulseAmberInFrenzy()
        {
            Image[] Segments(string kind) => Enumerable.Range(0, 48).Select(i => Find<Image>($"{kind} {i:00}")).ToArray();
            Image[] leftTracks = Segments("Left Track"), leftFills = Segments("Left Fill"), rightTracks = Segments("Right Track"), rightFills = Segments("Right Fill");
            Play();
            Park();
            Run("wait 0.2");

            // Track 0 and track 47 sit over the two ends of BARLEFT's channel, wherever the camera is.
            foreach ((string bar, Image[] tracks) in new[] { ("BARLEFT", leftTracks), ("BARRIGHT", rightTracks) })
            {
                PinballFrenzyMeterLayout layout = Find<PinballFrenzyMeterLayout>(bar);
                layout.GetLocalEndpoints(out Vector2 start, out Vector2 end);
                Vector2 Projected(float progress) => ScreenFromCentre(layout.transform.TransformPoint(Vector2.Lerp(start, end, progress)));
                Assert.All(tracks, track => Assert.True(track.enabled));
                Near(Projected(0.5f / 48f), tracks[0].rectTransform.anchoredPosition, 0.5f);
                Near(Projected(47.5f / 48f), tracks[47].rectTransform.anchoredPosition, 0.5f);
            }
            Assert.True(leftTracks[0].rectTransform.anchoredPosition.x < 0f && rightTracks[0].rectTransform.anchoredPosition.x > 0f);

            // Three bot hits: the frenzy charge is 0.36, and that share of segments is lit cyan.
            BotHits(3);
            Run("wait 0.05");
            int lit = Mathf.CeilToInt(Manager.Combat.FrenzyFraction * 48f);
            Assert.Equal(18, lit);
            Assert.Equal(lit, leftFills.Count(fill => fill.enabled));
            Assert.Equal(lit, rightFills.Count(fill => fill.enabled));
            Colour(new Color(0.13f, 0.87f, 1f), leftFills[0].color);

            // A full charge starts the frenzy: every segment lit, amber pulsing toward white.
            BotHits(6);
            Run("wait 0.05");
            Assert.True(Manager.Combat.IsFrenzy);
            Assert.All(leftFills.Concat(rightFills), fill => Assert.True(fill.enabled));
            Color first = leftFills[0].color;
            Run("wait 0.1");
            Assert.Equal(1f, first.r);
            Assert.InRange(first.g, 0.66f, 0.91f);
            Assert.NotEqual(first.g, leftFills[0].color.g);

            // A flipped bar with its pivot at a corner: the image flips about the pivot, and the track with it.
            SpriteRenderer rightBar = Find<SpriteRenderer>("BARRIGHT");
            rightBar.sprite = Sprite.Create(rightBar.sprite.texture, rightBar.sprite.rect, Vector2.zero, rightBar.sprite.pixelsPerUnit);
            Run("wait 0.02");
            Vector2 size = rightBar.sprite.bounds.size;
            Vector2 flippedStart = new Vector2(-0.239f * size.x, 0.318f * size.y), flippedEnd = new Vector2(-0.867f * size.x, 0.946f * size.y);
            Near(ScreenFromCentre(rightBar.transform.TransformPoint(Vector2.Lerp(flippedStart, flippedEnd, 0.5f / 48f))), rightTracks[0].rectTransform.anchoredPosition, 0.5f);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void HudShowsTheRunTheDashIconTheGateBarAndTheLaunchPromptUnderTheBall()
        {
            Run("wait 5.6");
            string ready = Run("show");
            Assert.Contains("Score: SCORE 000000", ready);
            Assert.Contains("Stage: STAGE 1 / 5", ready);
            Assert.Contains("Run Time: RUN 00:00", ready);
            Assert.Contains("Route: <b>HIT. BREAK. RECHARGE.</b> |  | Six bots / 40 HP each.", ready);
            Assert.Contains("Enemies Left: ENEMIES LEFT 6", ready);
            Assert.DoesNotContain("Combo:", ready);
            Assert.DoesNotContain("Door Health Label", ready);

            // The launch prompt: 178 units under the ball's screen point, its opacity pulsing between 0.64 and 0.96.
            TMP_Text prompt = Find<TMP_Text>("Launch Prompt");
            Assert.Contains("Launch Prompt: CLICK THE SHINY BALL | PULL DOWN  •  RELEASE", ready);
            Near(ScreenFromCentre(Ball.transform.position) + new Vector2(0f, -178f), prompt.rectTransform.anchoredPosition, 0.01f);
            float alpha = prompt.alpha;
            Run("wait 1");
            Assert.InRange(alpha, 0.64f, 0.96f);
            Assert.InRange(prompt.alpha, 0.64f, 0.96f);
            Assert.NotEqual(alpha, prompt.alpha);

            Run(Launch);
            Park();
            string playing = Run("wait 2.1", "show");
            Assert.DoesNotContain("Launch Prompt", playing);
            Assert.Contains("Door Health Label: GATE", playing);
            Assert.Contains("Run Time: RUN 00:02", playing);

            // The GATE bar eases down to DefenseHealth / 100 of its 346 width.
            RectTransform gate = Find<RectTransform>("Door Health Fill");
            Assert.Equal(346f, gate.sizeDelta.x);
            Manager.DamageDefense(30);
            Run("wait 0.02");
            Assert.InRange(gate.sizeDelta.x, 243f, 345f);
            Run("wait 0.2");
            Assert.Equal(346f * 0.7f, gate.sizeDelta.x, 2);

            // The dash icon brightens with the charge, the title lights when a dash is possible, frenzy tints both.
            Image icon = Find<Image>("Dash Charge");
            TMP_Text title = Find<TMP_Text>("Dash Title");
            Colour(new Color(0.2f, 0.2f, 0.24f), icon.color);
            BotHits(2);
            Assert.Matches(@"Combo: COMBO 0\d / x1 \| 4\.0s / BEST \d", Run("show"));
            Run("wait 0.1");
            Colour(new Color(0.6f, 0.51f, 0.43f), icon.color);
            Colour(new Color(1f, 0.88f, 0.73f), title.color);
            BotHits(2);
            Run("wait 0.05");
            Assert.True(Manager.Combat.CanDash);
            Colour(new Color(1f, 0.82f, 0.62f), icon.color);
            Colour(new Color(1f, 0.82f, 0.62f), title.color);
            BotHits(5);
            Run("wait 0.05");
            Assert.True(Manager.Combat.IsFrenzy);
            Colour(new Color(1f, 0.38f, 0.13f), icon.color);
            Colour(new Color(1f, 0.38f, 0.13f), title.color);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void TutorialHintsTheFlippersThenPausesForDashAndFrenzyUntilSpaceAndEndsAtGameOverOrStageTwo()
        {
            Play();
            Park();
            Assert.Contains("Flipper Hint: PRESS A OR D TO USE FLIPPERS", Run("wait 0.3", "show"));
            Assert.DoesNotContain("Flipper Hint", Run("wait 4", "show"));

            // The dash is ready: the game pauses with the prompt just right of the dash icon; SPACE resumes.
            BotHits(4);
            string paused = Run("wait 0.5", "show");
            Assert.Equal(0f, Time.timeScale);
            Assert.Contains("Dash Prompt: PRESS SPACE TO DASH", paused);
            RectTransform icon = Find<RectTransform>("Dash Ability Icon");
            float iconRight = icon.TransformPoint(new Vector3(icon.rect.xMax, 0f, 0f)).x - 960f;
            Assert.Equal(iconRight + 28f, Find<RectTransform>("Dash Prompt").anchoredPosition.x, 2);
            Run("press space", "wait 0.05", "release space");
            Assert.Equal(1f, Time.timeScale);
            Assert.DoesNotContain("Dash Prompt", Run("wait 0.3", "show"));

            // Frenzy pauses the same way; a game over while paused ends the tutorial and gives time back.
            BotHits(9);
            Assert.Contains("Frenzy Prompt: SPAM SPACEBAR", Run("wait 0.5", "show"));
            Assert.Equal(0f, Time.timeScale);
            Manager.DamageDefense(100);
            Assert.DoesNotContain("Frenzy Prompt", Run("wait 0.3", "show"));
            Assert.Equal(1f, Time.timeScale);

            // A new run coaches again; stage 2 does not.
            Run("click Results Button");
            Play();
            Assert.Contains("Flipper Hint", Run("wait 0.3", "show"));
            ClearStage();
            Play();
            Assert.True(Manager.Combat.CanDash);
            Assert.DoesNotContain("Flipper Hint", Run("wait 0.3", "show"));
            Assert.True(Time.timeScale > 0f);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void TheGameFadesInFromTheMenuShowsTheStageTitleAndAtAClearTheGuardedCardWhileTheHudFadesOut()
        {
            EngineHost.Reset();
            host = Host.Start();
            Run("click Play", "wait 1.2");
            Assert.Equal(Scenes.Game, SceneManager.GetActiveScene().name);
            Image black = Find<Image>("Ball Lost Fade To Black");
            Assert.True(black.color.a > 0.99f, "held black after the load");
            string overview = Run("wait 1.5", "show");
            Assert.InRange(black.color.a, 0.2f, 0.9f);
            Assert.Contains("Stage Intro Title: STAGE 1", overview);
            Assert.DoesNotContain("Score:", overview);
            string ready = Run("wait 3.6", "show");
            Assert.Equal(0f, black.color.a);
            Assert.DoesNotContain("Stage Intro Title", ready);
            Assert.Contains("Score: SCORE 000000", ready);

            Run("wait 0.3");
            Run(Launch);
            Manager.CompleteStage(1);
            string clear = Run("wait 0.5", "show");
            Assert.Contains("Guarded Title: GUARDED", clear);
            Assert.Contains("Guarded Detail: NEXT: STAGE 2", clear);
            Assert.DoesNotContain("Score:", clear);
            string next = Run("wait 5.2", "show");
            Assert.Equal(PinballGameState.Overview, Manager.State);
            Assert.DoesNotContain("Guarded", next);
            Assert.Contains("Stage Intro Title: STAGE 2", next);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void ResultsSayYouLoseAndRetryRestartsOrYouWonAndMainMenuLoadsTheMenuOnce()
        {
            Play();
            Manager.DamageDefense(100);
            string lost = Run("wait 0.3", "show");
            Assert.Contains("Results Heading: YOU LOSE", lost);
            Assert.Contains("Results Button Label: RETRY", lost);
            Assert.DoesNotContain("Results Detail", lost);
            int session = Manager.SessionNumber;
            Run("click Results Button");
            Assert.Equal((session + 1, PinballGameState.Overview, 100), (Manager.SessionNumber, Manager.State, Manager.DefenseHealth));
            Assert.DoesNotContain("Results", Run("wait 0.3", "show"));
            Assert.Contains("'Results Button' is not shown", Run("click Results Button"));

            for (int stage = 1; stage <= 4; stage++) ClearStage();
            Play();
            Manager.CompleteStage(5);
            Assert.Contains("Guarded Detail: THE GATE HOLDS", Run("wait 0.5", "show"));
            string won = Run("wait 5.3", "show");
            Assert.True(Manager.Victory);
            Assert.Contains("Results Heading: YOU WON", won);
            Assert.Contains("Results Detail: YOU SUCCESSFULLY DEFENDED THE GATE", won);
            Assert.Contains("Results Button Label: MAIN MENU", won);
            int loads = 0;
            UnityEngine.Events.UnityAction<Scene, LoadSceneMode> count = (scene, mode) => loads++;
            SceneManager.sceneLoaded += count;
            try
            {
                Run("click Results Button", "wait 0.5", "click Results Button", "wait 1");
                Assert.Equal(Scenes.MainMenu, SceneManager.GetActiveScene().name);
                Run("wait 1");
            }
            finally { SceneManager.sceneLoaded -= count; }
            Assert.Equal(1, loads);
            Assert.True(PinballSceneFade.ConsumeFadeIn()); // the load went through the fade (and no fade-in is left for the next test)
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void CameraPansPushesInToTheLaunchShotHoldsReadyBlendsBackAndFollowsAClearInSlowMotion()
        {
            Camera camera = Camera.main;
            Vector3 baseline = new Vector3(0f, 2.1f, -12f), launchShot = new Vector3(0f, -8.25f, -8.36f);
            void At(Vector3 position, float tilt, float fieldOfView)
            {
                Assert.True((camera.transform.position - position).magnitude < 0.02f, $"camera at {camera.transform.position.y}, {camera.transform.position.z}");
                Assert.Equal(tilt, Mathf.DeltaAngle(0f, camera.transform.rotation.eulerAngles.x), 1);
                Assert.Equal(fieldOfView, camera.fieldOfView, 1);
            }
            // The overview starts looking at the top of the table, pans down to the whole table, then pushes in and tilts.
            Assert.InRange(camera.transform.position.y, 4.9f, 5f);
            Run("wait 2.9");
            At(baseline, 0f, 60f);
            Run("wait 1.95");
            Assert.Equal(PinballGameState.Ready, Manager.State);
            At(launchShot, -35f, 48f);
            // Ready holds the shot and the launch waits 0.65 s for it.
            Run(Launch);
            Assert.Equal(PinballGameState.Ready, Manager.State);
            Run("wait 0.4");
            Run(Launch);
            Assert.Equal(PinballGameState.Playing, Manager.State);
            Run("wait 0.3");
            At(baseline, 0f, 60f);

            // A clear follows the ball in slow motion and gives the time back when the next stage opens.
            Manager.CompleteStage(1);
            for (int frame = 0; frame < 120; frame++) { Put(1.5f, 3f); Run("wait 0.01"); } // the ball held at (1.5, 3) for 2 s
            Assert.Equal(0.38f, Time.timeScale);
            Assert.Equal(0.0076f, Time.fixedDeltaTime, 5);
            Near(Ball.Body.position, camera.transform.position + camera.transform.forward * 9.5f, 0.05f);
            Run("wait 3.7");
            Assert.Equal((PinballGameState.Overview, 1f, 0.02f), (Manager.State, Time.timeScale, Time.fixedDeltaTime));

            // Game over blends back to the whole table; the 16:9 view rect is kept.
            Run("wait 5.5");
            Run(Launch);
            Manager.DamageDefense(100);
            Assert.Equal(PinballGameState.GameOver, Manager.State);
            Run("wait 0.3");
            At(baseline, 0f, 60f);
            camera.rect = new Rect(0f, 0f, 0.5f, 0.5f);
            Run("wait 0.02");
            Assert.Equal(new Rect(0f, 0f, 1f, 1f), camera.rect);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void ArtDimsFromTheOverviewUntilPlayAndWhileTheTutorialPausesThenGetsItsOwnColoursBack()
        {
            SpriteRenderer floor = Find<SpriteRenderer>("Table Floor"), ball = Find<SpriteRenderer>("Ball");
            TMP_Text score = Find<TMP_Text>("Score");
            Image dash = Find<Image>("Dash Charge");
            Color floorColour = new Color(0.09f, 0.07f, 0.1f, 1f);
            Run("wait 2");
            Colour(floorColour * 0.38f, floor.color);
            Colour(Color.white * 0.38f, score.color);
            Colour(Color.white, ball.color);
            Run("wait 3.6");
            Colour(floorColour * 0.38f, floor.color);
            // Play starting under a tutorial dim gives a lit HUD root its own colour back; the board stays dim until it ends.
            PinballOpeningDimming dimming = Manager.GetComponent<PinballOpeningDimming>();
            dimming.SetTutorialDim(true, score.transform);
            Run(Launch);
            Colour(Color.white, score.color);
            Colour(floorColour * 0.38f, floor.color);
            dimming.SetTutorialDim(false);
            Run("wait 0.02");
            Colour(floorColour, floor.color);
            Colour(Color.white, score.color);

            // The tutorial's pause dims the board and the HUD but not the dash icon it points at.
            BotHits(4);
            Run("wait 0.1");
            Assert.Equal(0f, Time.timeScale);
            Colour(floorColour * 0.38f, floor.color);
            Colour(Color.white * 0.38f, score.color);
            Colour(new Color(1f, 0.82f, 0.62f), dash.color);
            Run("press space", "wait 0.05", "release space");
            Colour(floorColour, floor.color);
            Colour(Color.white, score.color);
            Assert.Equal(1f, floor.color.a);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void BallGlowPulsesOnImpactSpawnsDropAndFlashAndFoliageSwaysAndFogRunsOnRealTime()
        {
            SpriteRenderer glow = Find<SpriteRenderer>("Ball Soft Glow");
            Transform[] plants = GameObject.Find("Decor").transform.Cast<Transform>().Where(t => t.name == "Foliage").ToArray();
            Vector3[] rest = plants.Select(p => p.localPosition).ToArray();
            Run("wait 1");
            // Foliage sways a little around its spot, each plant on its own phase; the fog's shader time is the real time.
            Assert.Equal(4, plants.Length);
            Assert.All(plants.Select((p, i) => (p.localPosition - new Vector3(rest[i].x, rest[i].y, 0f)).magnitude), d => Assert.InRange(d, 0f, 0.041f));
            Assert.Equal(4, plants.Select(p => Mathf.RoundToInt(p.localRotation.eulerAngles.z * 1000f)).Distinct().Count());
            Vector3 swayed = plants[0].localPosition;
            Run("wait 0.5");
            Assert.NotEqual(swayed, plants[0].localPosition);
            var properties = new MaterialPropertyBlock();
            Find<SpriteRenderer>("Ground Fog").GetPropertyBlock(properties);
            Assert.Equal(Time.unscaledTime, properties.GetFloat(Shader.PropertyToID("_FogTime")), 3);

            // Crates appear with the spawn animation: raised and flashing white, then settled in their own tint.
            Play();
            Park();
            PinballSpawnAnimation[] spawning = Object.FindObjectsByType<PinballSpawnAnimation>(FindObjectsSortMode.None);
            SpriteRenderer[] crates = spawning.Where(a => a.GetComponentInParent<PinballBreakable>() != null).Select(a => a.GetComponent<SpriteRenderer>()).ToArray();
            Assert.NotEmpty(crates);
            Assert.All(crates, art => Assert.True(art.transform.localPosition.y > 0.2f && art.color.b > 0.97f));
            Run("wait 0.7");
            Assert.All(crates, art => Assert.Null(art.GetComponent<PinballSpawnAnimation>()));
            Assert.All(crates, art => Assert.Equal(0f, art.transform.localPosition.magnitude));
            Assert.All(crates, art => Colour(new Color(0.62f, 0.8f, 0.96f), art.color));

            // Bots step out of their portals with the same drop and flash.
            PinballEnemy bot = null;
            for (int frame = 0; frame < 600 && bot == null; frame++) { Run("wait 0.01"); bot = Object.FindFirstObjectByType<PinballEnemy>(); }
            Assert.NotNull(bot.GetComponentInChildren<PinballSpawnAnimation>());
            Run("wait 0.7");
            Assert.Null(bot.GetComponentInChildren<PinballSpawnAnimation>());

            // The ball's glow doubles on an impact and settles back to 12% within a moment.
            Put(-3.15f, 4f, -6f, 0f);
            float brightest = 0f;
            for (int frame = 0; frame < 10; frame++) { Run("wait 0.01"); brightest = Mathf.Max(brightest, glow.color.a); }
            Assert.InRange(brightest, 0.2f, 0.24f);
            Run("wait 0.3");
            Assert.Equal(0.12f, glow.color.a, 3);

            // A broken crate drops its diamond with the spawn animation too.
            Transform crate = crates[0].transform.parent;
            Put(crate.position.x, crate.position.y - 0.7f, 0f, 8f);
            PinballDashDiamond diamond = null;
            for (int frame = 0; frame < 60 && diamond == null; frame++) { Run("wait 0.01"); diamond = Object.FindFirstObjectByType<PinballDashDiamond>(); }
            Assert.NotNull(diamond.GetComponentInChildren<PinballSpawnAnimation>());
            Assert.Equal(0, EngineHost.ErrorCount);
        }
    }
}
