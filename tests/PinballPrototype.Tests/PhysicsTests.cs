/*
 * Builds bare scenes from GameObjects for the ball, a drain, a bumper and a hinged flipper, hands
 * them to a manager that Manager runs to Ready, then launches and steps frames to check positions,
 * velocities, score and gate health. Ball and any fixtures are made first, so the manager can be
 * given them before it activates.
 */
using UnityEngine;
using Xunit;

namespace PinballPrototype.Tests
{
    /// <summary>The game's ball, drain, bumper and flipper on the stand-in's physics: gravity, contacts, the hinge.</summary>
    public class PhysicsTests : EngineTest
    {
        private static readonly Vector2 Spawn = new Vector2(0f, -3.9188378f); // the manager's default spawn point

        [Fact]
        public void LaunchedBallFallsIntoTheDrainWhichCostsGateHealthAndRearmsTheBall()
        {
            PinballBall ball = Ball();
            GameObject drain = Solid("Drain", new Vector2(0f, -4.55f), new Vector2(7f, 0.4f));
            drain.AddComponent<PinballDrain>();
            PinballGameManager manager = Manager(ball);

            Assert.True(manager.TryLaunch(new Vector2(0f, 14f))); // PinballBall.Launch from the spawn point
            // Steps a copy of the launch with the same gravity, damping and fixed step until it
            // stops rising, so position ends at the predicted apex checked below.
            Vector2 position = Spawn, velocity = ball.Body.linearVelocity;
            while (velocity.y > 0f)
                PinballBall.AdvanceShotStep(ref position, ref velocity, Physics2D.gravity, ball.Body.linearDamping, Time.fixedDeltaTime);
            float highest = float.MinValue, lowest = float.MaxValue;
            // Samples the ball before each frame and stops as soon as the drain takes health,
            // capped at 360 frames.
            for (int frame = 0; frame < 360 && manager.DefenseHealth == 100; frame++)
            {
                highest = Mathf.Max(highest, ball.Body.position.y);
                lowest = Mathf.Min(lowest, ball.Body.position.y);
                EngineHost.Frame();
            }

            Assert.InRange(highest, position.y - 0.05f, position.y + 0.05f); // the apex AdvanceShotStep predicts
            Assert.True(lowest > -5f, "drained by the trigger, not by leaving the arena");
            // One drain costs 8: 100 becomes 92.
            Assert.Equal(92, manager.DefenseHealth);
            Assert.Equal(PinballGameState.Ready, manager.State);
            // The drained ball is parked back at the spawn point and no longer simulated, waiting
            // for the next launch.
            Assert.False(ball.IsSimulated);
            Assert.Equal(Spawn, ball.Body.position);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void BallSentIntoAPoweredBumperScoresAndLeavesWithTheKick()
        {
            PinballBall ball = Ball();
            var bumperObject = new GameObject("Bumper");
            bumperObject.AddComponent<CircleCollider2D>().radius = 0.5f;
            PinballBumper bumper = bumperObject.AddComponent<PinballBumper>();
            bumper.kickStrength = 6f;
            bumper.scoreValue = 10;
            PinballGameManager manager = Manager(ball);

            Assert.True(manager.TryLaunch(new Vector2(0f, 14f)));
            for (int frame = 0; frame < 120 && manager.Score == 0; frame++) EngineHost.Frame();

            Assert.Equal(10, manager.Score);
            // The ball met the bumper's underside, lost its speed into it and took the kick straight back down.
            Assert.InRange(ball.Body.position.y, -0.75f, -0.65f);
            Assert.InRange(ball.Body.linearVelocity.y, -6.3f, -5.7f);
            Assert.InRange(ball.Body.linearVelocity.x, -0.01f, 0.01f);
            // A further 0.1 s carries the ball below -1 with the score still 10, so the kick does
            // not hit twice.
            Frames(0.1f);
            Assert.True(ball.Body.position.y < -1f);
            Assert.Equal(10, manager.Score);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void HeldFlipperSwingsToItsLimitAndShootsTheRestingBallAlongGetShotVelocity()
        {
            var hingePoint = new Vector2(-1.6f, -3.4f);
            GameObject flipperObject = Solid("Left Flipper", hingePoint, new Vector2(1.9f, 0.3f));
            // The flipper's parts are added while it is inactive, so its own setup sees the hinge
            // and isLeft already set.
            flipperObject.SetActive(false);
            // Offsetting the box by half its 1.9 length puts the hinge at the paddle's end rather
            // than its middle.
            flipperObject.GetComponent<BoxCollider2D>().offset = new Vector2(0.95f, 0f);
            Rigidbody2D flipperBody = flipperObject.AddComponent<Rigidbody2D>();
            HingeJoint2D hinge = flipperObject.AddComponent<HingeJoint2D>();
            hinge.connectedAnchor = hingePoint;
            PinballFlipper flipper = flipperObject.AddComponent<PinballFlipper>();
            flipper.isLeft = true;
            flipperObject.SetActive(true);
            PinballBall ball = Ball();
            PinballGameManager manager = Manager(ball, flipper);
            Assert.Equal(0f, Mathf.DeltaAngle(flipperBody.rotation, -20f), 2); // resting on its lower limit

            // Drop the ball onto the paddle's upper face, 0.9 along it.
            Vector2 up = flipperObject.transform.up;
            Vector2 along = flipperObject.transform.TransformPoint(new Vector2(0.9f, 0f));
            Assert.True(manager.TryLaunch(new Vector2(0f, 14f)));
            // After TryLaunch succeeds, Launch re-places the ball 0.4 above the paddle point with
            // no speed, so it drops and comes to rest.
            ball.Launch(along + up * 0.4f, Vector2.zero);
            Frames(0.2f);
            Assert.True(flipper.IsBallInShotRange(ball));
            Assert.True(ball.Body.linearVelocity.magnitude < 2f);

            EngineHost.SetKey("a", true);
            // Holding a swings the left flipper; frames run until the ball passes 15 or ten frames
            // go by.
            for (int frame = 0; frame < 10 && ball.Body.linearVelocity.magnitude < 15f; frame++) EngineHost.Frame();
            Vector2 expected = flipper.GetShotVelocity(ball.Body.position);
            Assert.Equal(expected.x, ball.Body.linearVelocity.x, 3);
            Assert.Equal(expected.y, ball.Body.linearVelocity.y, 3);
            // Atan2 of x over y is the angle from straight up toward +x, so the shot leans 20 to
            // 35 degrees right.
            Assert.InRange(Mathf.Atan2(expected.x, expected.y) * Mathf.Rad2Deg, 20f, 35f);
            Assert.Equal(0f, Mathf.DeltaAngle(flipperBody.rotation, 15f), 1); // up at its limit
            Assert.Equal(hinge.limits.min, hinge.jointAngle, 1);
            Assert.Equal(0f, flipperBody.angularVelocity);

            Vector2 shotFrom = ball.Body.position;
            Frames(0.2f);
            Assert.True(ball.Body.position.y > shotFrom.y + 2f && ball.Body.position.x > shotFrom.x + 1f);
            // The hinge anchor stays within 0.001 of its connected point after the swing and shot.
            Assert.True(Vector2.Distance(hingePoint, flipperObject.transform.TransformPoint(hinge.anchor)) < 1e-3f);

            EngineHost.SetKey("a", false);
            Frames(1f);
            Assert.Equal(0f, Mathf.DeltaAngle(flipperBody.rotation, -20f), 1); // fell back under gravity
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        private static PinballBall Ball()
        {
            var ballObject = new GameObject("Ball");
            ballObject.AddComponent<Rigidbody2D>();
            ballObject.AddComponent<CircleCollider2D>().radius = 0.2f;
            return ballObject.AddComponent<PinballBall>();
        }

        /// <summary>
        /// Solid gives a box collider with no Rigidbody2D, so it does not move.
        /// </summary>
        private static GameObject Solid(string name, Vector2 position, Vector2 size)
        {
            var solid = new GameObject(name);
            solid.transform.position = position;
            solid.AddComponent<BoxCollider2D>().size = size;
            return solid;
        }

        /// <summary>The manager after its stage overview, ready to launch.</summary>
        private static PinballGameManager Manager(PinballBall ball, PinballFlipper leftFlipper = null)
        {
            var managerObject = new GameObject("Pinball Manager");
            managerObject.SetActive(false);
            PinballGameManager manager = managerObject.AddComponent<PinballGameManager>();
            manager.ball = ball;
            manager.leftFlipper = leftFlipper;
            managerObject.SetActive(true);
            // Five seconds of frames passes the overview, which GameSessionTests finds ends
            // between 4.7 and 4.9 s.
            Frames(5f);
            Assert.Equal(PinballGameState.Ready, manager.State);
            return manager;
        }
    }
}
