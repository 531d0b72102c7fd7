/*
 * Builds the pinball game scene in code. It sets up the camera and audio, then lays out the walls,
 * funnels, drain, bumpers, flippers, ball, gems and decor in 2D table units. Next it adds the
 * gameplay components to one manager object and wires their references, either directly or through
 * Set with name–value pairs. BuildGame's order matters, because later steps need earlier results:
 * the manager needs the ball, flippers, gem root and spawn point, and the arena needs the bumper
 * root. The HUD and presentation canvases come last, since they need the manager, the arena and
 * the HUD's CanvasGroup. Layout comes from shared constants, so walls, floor, ball and spawn point
 * agree.
 */
using System.Linq;
using PinballPrototype;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PinballExample
{
    public static partial class Scenes
    {
        // Table numbers, from src: the arena is x ±3.45, y -4.25..8.4 (PinballArenaDynamics, PinballStageLayout); the
        // ball rests at the cradle point (PinballGameManager.DefaultSpawnPosition, PinballBall.DefaultCradlePosition).
        private const float ArenaHalfWidth = 3.45f, ArenaBottom = -4.25f, ArenaTop = 8.4f, WallThickness = 0.5f;
        /// <summary>
        /// Used for both the ball's authored position and the Ball Spawn Point, so the ball starts
        /// exactly where the manager is told to respawn it.
        /// </summary>
        private static readonly Vector2 CradlePoint = new Vector2(0f, -3.9188378f);
        /// <summary>
        /// Sets both the ball's collider radius and its sprite size (diameter 0.4), so what is
        /// drawn matches what collides.
        /// </summary>
        private const float BallRadius = 0.2f;
        // Flippers: hinged at their outer ends, they rest at -20° (left) and +20° (right, PinballFlipper), and their
        // upper faces then meet under the cradle point, holding a ball of BallRadius there.
        private static readonly Vector2 LeftPivot = new Vector2(-1.75f, -3.6025f);
        /// <summary>
        /// The flipper box is 1.76 + 0.12 = 1.88 long and its centre sits (1.76 - 0.12) / 2 = 0.82
        /// from the pivot. That leaves 0.94 - 0.82 = 0.12 of it behind the hinge and 0.82 + 0.94 =
        /// 1.76 in front.
        /// </summary>
        private const float FlipperReach = 1.76f, FlipperTail = 0.12f, FlipperThickness = 0.24f;

        /// <summary>"PinballPrototype": the table, ball, flippers, fixtures, gems, the manager's object and the HUD canvases.</summary>
        private static void BuildGame()
        {
            BeginScene("LiberationSans SDF");
            // The director's baseline: the whole table, looking along +z; it pans, tilts and pushes in from here.
            Camera camera = MainCamera(new Vector3(0f, 2.1f, -12f));
            camera.fieldOfView = 60f;
            camera.gameObject.AddComponent<PinballCameraAspect>();
            AudioHub();

            // The table and fixtures are built first because the manager and arena components
            // below are given their transforms and components.
            BuildTable();
            Transform bumpers = BuildBumpers();
            PinballFlipper left = Flipper("Left Flipper", true), right = Flipper("Right Flipper", false);
            PinballBall ball = Ball(camera);
            // An empty object at the cradle point; only its transform is kept, for the manager's
            // ballSpawnPoint.
            Transform spawn = Place("Ball Spawn Point", null, CradlePoint.x, CradlePoint.y).transform;
            Transform gems = Gems();
            Decor();

            // Every gameplay component goes on this one object; only those that need references
            // set below are kept in locals.
            GameObject managerObject = new GameObject("Game Manager");
            PinballGameManager manager = managerObject.AddComponent<PinballGameManager>();
            PinballEncounter encounter = managerObject.AddComponent<PinballEncounter>();
            managerObject.AddComponent<PinballCombat>();
            PinballArenaDynamics arena = managerObject.AddComponent<PinballArenaDynamics>();
            managerObject.AddComponent<PinballPaddleFocus>();
            PinballRunPresentation presentation = managerObject.AddComponent<PinballRunPresentation>();
            managerObject.AddComponent<PinballCinematicDirector>();
            PinballLootDirector loot = managerObject.AddComponent<PinballLootDirector>();
            managerObject.AddComponent<PinballTutorial>();
            managerObject.AddComponent<PinballOpeningDimming>();

            // Public fields are assigned directly; fields reached by name go through Set further
            // down.
            manager.ball = ball;
            manager.leftFlipper = left;
            manager.rightFlipper = right;
            manager.currencyParent = gems;
            manager.ballSpawnPoint = spawn;
            Set(manager, "activeGemCount", 2);
            Set(encounter, "easyEnemySprite", Art("Bot", 1.65f, 1.65f), "armoredEnemySprite", Art("Armored Bot", 1.65f, 1.65f),
                "easierBossSprite", Art("Artillery Elite", 2.4f, 2.4f), "finalBossSprite", Art("Artillery Boss", 2.8f, 2.8f),
                "groundShadowMaterial", new Material(Shader.Find("Pinball/SoftGlow")) { name = "Ground Shadow" });
            Set(loot, "crateSprite", Art("Crate", 1.2f, 1.2f));
            Set(arena, "obstacleRoot", bumpers);
            // The launcher was created inside Ball before the manager existed, so its manager
            // reference can only be set here.
            Set(ball.GetComponent<PinballLauncher>(), "manager", manager);

            // BuildHud returns the HUD canvas's CanvasGroup so the presentation can be given it as
            // gameplayHud.
            CanvasGroup hud = BuildHud(manager, arena);
            BuildPresentation(presentation, hud);
            BuildDoorHealth();
            BuildLaunchPrompt();
        }

        private static void BuildTable()
        {
            Transform table = new GameObject("Table").transform;
            // middle = (-4.25 + 8.4) / 2 = 2.075 and height = 12.65 + 1 = 13.65. Each side wall
            // then spans y -4.75 to 8.9, reaching the top wall's outer edge and going 0.5 below
            // ArenaBottom.
            float middle = (ArenaBottom + ArenaTop) * 0.5f, height = ArenaTop - ArenaBottom + 2f * WallThickness;
            // The centre is half a thickness outside the arena edge, -3.45 - 0.25 = -3.7, so the
            // wall's inner face lies on x = -3.45.
            Wall(table, "Left Wall", new Vector2(-ArenaHalfWidth - WallThickness * 0.5f, middle), new Vector2(WallThickness, height), 0f);
            Wall(table, "Right Wall", new Vector2(ArenaHalfWidth + WallThickness * 0.5f, middle), new Vector2(WallThickness, height), 0f);
            // Width 2 × (3.45 + 0.5) = 7.9 reaches the side walls' outer faces at x ±3.95, closing
            // the top corners.
            Wall(table, "Top Wall", new Vector2(0f, ArenaTop + WallThickness * 0.5f), new Vector2(2f * (ArenaHalfWidth + WallThickness), WallThickness), 0f);
            // Return funnels lead down to the flipper pivots (the launcher's input area narrows the same way), and the top
            // corners are chamfered (|x| <= 10.28 - y, PinballLauncher's shoulder).
            Slope(table, "Left Return", new Vector2(-3.6f, -2.42f), new Vector2(-1.95f, -3.375f));
            // Each return starts at x ±3.6, inside the side wall, and ends at ±1.95, just short of
            // the flipper pivot at ±1.75.
            Slope(table, "Right Return", new Vector2(3.6f, -2.42f), new Vector2(1.95f, -3.375f));
            // Both chamfer ends lie on |x| + y = 10.28 (3.6 + 6.68 and 1.73 + 8.55). They run past
            // the side wall face at 3.45 and the arena top at 8.4, so no gap opens at either end.
            Slope(table, "Left Top Chamfer", new Vector2(-3.6f, 6.68f), new Vector2(-1.73f, 8.55f));
            Slope(table, "Right Top Chamfer", new Vector2(3.6f, 6.68f), new Vector2(1.73f, 8.55f));

            // The drain lies below the flippers, across the gate.
            GameObject drain = Place("Drain", null, 0f, -4.75f);
            // Spans the full arena width, 6.9, and y -5.15 to -4.35, just below the floor's bottom
            // edge at -4.25.
            drain.AddComponent<BoxCollider2D>().size = new Vector2(2f * ArenaHalfWidth, 0.8f);
            drain.AddComponent<PinballDrain>();
        }

        /// <summary>
        /// Collider and sprite share one size on one object, so the drawn wall matches the solid
        /// one. Slope reuses this with a rotation in degrees.
        /// </summary>
        private static void Wall(Transform table, string name, Vector2 center, Vector2 size, float rotation)
        {
            GameObject wall = Place(name, table, center.x, center.y, rotation);
            wall.AddComponent<BoxCollider2D>().size = size;
            Paint(wall, Art(name, size.x, size.y), new Color(0.16f, 0.1f, 0.14f, 1f), -5);
        }

        /// <summary>A slanted wall whose face runs from a to b, solid on the side away from the table's middle.</summary>
        private static void Slope(Transform table, string name, Vector2 a, Vector2 b, float thickness = 0.3f)
        {
            Vector2 along = b - a;
            // Turning along by 90° gives a unit normal to the face; the next step fixes which of
            // its two directions is used.
            Vector2 normal = new Vector2(-along.y, along.x).normalized;
            // The normal is flipped if needed to point toward (0, 2), a point inside the table.
            // For Left Return, (0, 2) - a = (3.6, 4.42) has a positive dot with the normal (0.50,
            // 0.87), so it stays.
            if (Vector2.Dot(new Vector2(0f, 2f) - a, normal) < 0f) normal = -normal;
            // Moving the centre half a thickness against the normal keeps the a–b face as the
            // box's inner edge. For Left Return the midpoint (-2.775, -2.8975) moves to about
            // (-2.85, -3.03).
            Vector2 center = (a + b) * 0.5f - normal * (thickness * 0.5f);
            // The box is as long as a–b and turned to its angle: Left Return's along (1.65,
            // -0.955) is about 1.91 long at about -30°.
            Wall(table, name, center, new Vector2(along.magnitude, thickness), Mathf.Atan2(along.y, along.x) * Mathf.Rad2Deg);
        }

        /// <summary>The "Bumpers" root: every fixture PinballStageLayout places, at its authored pose.</summary>
        private static Transform BuildBumpers()
        {
            Transform root = new GameObject("Bumpers").transform;
            RoundBumper(root, "UpperLeft", -2f, 2f, 0.301f);
            RoundBumper(root, "UpperRight", 2f, 3.9f, 0.301f);
            RoundBumper(root, "Center", 0f, 4.4f, 0.288f);
            BarBumper(root, "LeftDeflector", -1.95f, 1.6f, -42f, new Vector2(0.85f, 0.22f), false);
            BarBumper(root, "RightDeflector", 2f, 2.4f, 42f, new Vector2(0.85f, 0.22f), false);
            BarBumper(root, "LeftSling", -2.35f, -1.9f, -60f, new Vector2(1f, 0.18f), true);
            BarBumper(root, "RightSling", 2.35f, -1.9f, 60f, new Vector2(1f, 0.18f), true);
            BarBumper(root, "UpperDeflector", 0f, 6f, 0f, new Vector2(1f, 0.22f), false);
            return root;
        }

        /// <summary>
        /// Round bumpers are always powered, kick 5 and score 25. Their visuals are sized from the
        /// collider radius, 2r and 2.6r wide: 0.602 and about 0.78 for UpperLeft.
        /// </summary>
        private static void RoundBumper(Transform root, string name, float x, float y, float radius)
        {
            GameObject go = Place(name, root, x, y);
            go.AddComponent<CircleCollider2D>().radius = radius;
            PinballBumper bumper = go.AddComponent<PinballBumper>();
            bumper.poweredBumper = true;
            bumper.kickStrength = 5f;
            bumper.scoreValue = 25;
            // The visual is a separate child without a collider, so a hit can squash it.
            bumper.visual = Paint(Place(name + " Visual", go.transform, 0f, 0f), Art(name, 2f * radius, 2f * radius), new Color(0.72f, 0.2f, 0.27f, 1f), 2);
            // The glow is a second collider-free child, larger than the visual and translucent at
            // alpha 0.35.
            bumper.accentVisuals = new[] { Paint(Place(name + " Glow", go.transform, 0f, 0f), Art(name + " Glow", 2.6f * radius, 2.6f * radius), new Color(1f, 0.3f, 0.35f, 0.35f), 1) };
        }

        /// <summary>
        /// Only powered bars kick, with strength 4; unpowered ones get 0. Every bar scores 10
        /// whether or not it kicks.
        /// </summary>
        private static void BarBumper(Transform root, string name, float x, float y, float rotation, Vector2 size, bool powered)
        {
            GameObject go = Place(name, root, x, y, rotation);
            go.AddComponent<BoxCollider2D>().size = size;
            PinballBumper bumper = go.AddComponent<PinballBumper>();
            bumper.poweredBumper = powered;
            bumper.kickStrength = powered ? 4f : 0f;
            bumper.scoreValue = 10;
            bumper.visual = Paint(Place(name + " Visual", go.transform, 0f, 0f), Art(name, size.x, size.y), new Color(0.91f, 0.63f, 0.3f, 1f), 2);
        }

        /// <summary>A flipper hinged at its outer end; authored level, PinballFlipper turns it to its resting angle.</summary>
        private static PinballFlipper Flipper(string name, bool isLeft)
        {
            // side is +1 for the left flipper and -1 for the right, mirroring LeftPivot's x so the
            // right pivot is (1.75, -3.6025).
            float side = isLeft ? 1f : -1f;
            Vector2 pivot = new Vector2(LeftPivot.x * side, LeftPivot.y);
            float anchorOffset = (FlipperReach - FlipperTail) * 0.5f;
            // The body's centre sits 0.82 inward of the pivot: -1.75 + 0.82 = -0.93 for the left
            // flipper, 0.93 for the right.
            GameObject go = Place(name, null, pivot.x + side * anchorOffset, pivot.y);
            Rigidbody2D body = go.AddComponent<Rigidbody2D>();
            body.mass = 1f;
            body.gravityScale = 4f; // gravity swings a released flipper back down onto its limit
            HingeJoint2D hinge = go.AddComponent<HingeJoint2D>();
            // The local anchor points from the centre back to the pivot. With no connected body,
            // connectedAnchor is a world point, so the flipper turns about a fixed pivot at its
            // outer end.
            hinge.anchor = new Vector2(-side * anchorOffset, 0f);
            hinge.connectedAnchor = pivot;
            Vector2 size = new Vector2(FlipperReach + FlipperTail, FlipperThickness);
            go.AddComponent<BoxCollider2D>().size = size;
            Paint(go, Art(name, size.x, size.y), new Color(0.96f, 0.88f, 0.77f, 1f), 5);
            PinballFlipper flipper = go.AddComponent<PinballFlipper>();
            flipper.isLeft = isLeft;
            return flipper;
        }

        /// <summary>
        /// The ball carries its physics, two stacked sprites (itself and a soft glow child), a
        /// trail child, and the launcher and visuals components. The launcher gets the ball and
        /// camera here and the manager later in BuildGame.
        /// </summary>
        private static PinballBall Ball(Camera camera)
        {
            GameObject go = Place("Ball", null, CradlePoint.x, CradlePoint.y);
            Rigidbody2D body = go.AddComponent<Rigidbody2D>();
            body.mass = 1f;
            body.gravityScale = 1.3f;
            CircleCollider2D circle = go.AddComponent<CircleCollider2D>();
            circle.radius = BallRadius;
            // The material is created once here and shared by the ball's collider.
            circle.sharedMaterial = new PhysicsMaterial2D("Ball") { friction = 0.1f, bounciness = 0.35f };
            Paint(go, Art("Shiny Ball", 2f * BallRadius, 2f * BallRadius), Color.white, 10);
            Paint(Place("Ball Soft Glow", go.transform, 0f, 0f), Art("Shiny Ball", 2f * BallRadius, 2f * BallRadius), Color.white, 9);
            TrailRenderer trail = Place("Ball Trail", go.transform, 0f, 0f).AddComponent<TrailRenderer>();
            trail.time = 0.2f;
            trail.sharedMaterial = spriteMaterial;
            PinballBall ball = go.AddComponent<PinballBall>();
            PinballLauncher launcher = go.AddComponent<PinballLauncher>();
            go.AddComponent<PinballBallVisuals>();
            Set(launcher, "ball", ball, "launchCamera", camera);
            return ball;
        }

        /// <summary>The currency gems under the manager's currencyParent, clear of every stage's fixtures.</summary>
        private static Transform Gems()
        {
            Transform root = new GameObject("Currency Gems").transform;
            // Six fixed spots; each gem gets a 0.22-radius circle collider, a 0.36-wide sprite and
            // a PinballCurrency.
            Vector2[] spots = { new(-1f, 0.4f), new(1f, 0.4f), new(0f, 2.2f), new(-0.9f, 4.1f), new(0.9f, 5.6f), new(0.3f, 6.2f) };
            for (int i = 0; i < spots.Length; i++)
            {
                // i + 1 makes the names run Gem 1 to Gem 6 in array order.
                GameObject gem = Place("Gem " + (i + 1), root, spots[i].x, spots[i].y);
                gem.AddComponent<CircleCollider2D>().radius = 0.22f;
                Paint(gem, Art("Gem", 0.36f, 0.36f), new Color(1f, 0.78f, 0.25f, 1f), 10);
                gem.AddComponent<PinballCurrency>();
            }
            return root;
        }

        /// <summary>Art without physics: floor, gate, the frenzy meter bars, foliage and fog.</summary>
        private static void Decor()
        {
            // The floor covers exactly the arena inside the walls, 6.9 by 12.65, centred at y
            // 2.075.
            Paint(Place("Table Floor", null, 0f, (ArenaBottom + ArenaTop) * 0.5f), Art("Table Floor", 2f * ArenaHalfWidth, ArenaTop - ArenaBottom), new Color(0.09f, 0.07f, 0.1f, 1f), -20);
            // The gate sits at y -4.45, between the floor's bottom edge at -4.25 and the drain's
            // centre at -4.75.
            Paint(Place("Gate", null, 0f, -4.45f), Art("Gate", 2f * ArenaHalfWidth, 0.3f), new Color(0.4f, 0.3f, 0.25f, 1f), -4);
            // One bar per side at x ±2.6, y -3.55. The right bar reuses the same art flipped
            // horizontally.
            foreach (bool isLeft in new[] { true, false })
            {
                GameObject bar = Place(isLeft ? "BARLEFT" : "BARRIGHT", null, isLeft ? -2.6f : 2.6f, -3.55f);
                Paint(bar, Art("Frenzy Bar", 1.4f, 1.4f), Color.white, -1).flipX = !isLeft;
                bar.AddComponent<PinballFrenzyMeterLayout>();
            }
            Transform decor = new GameObject("Decor").transform;
            // One foliage sprite near each corner of the table, two at the bottom and two at the
            // top.
            Vector2[] plants = { new(-3.15f, -4f), new(3.15f, -4f), new(-3.1f, 8.05f), new(3.1f, 8.05f) };
            foreach (Vector2 spot in plants)
            {
                GameObject plant = Place("Foliage", decor, spot.x, spot.y);
                Paint(plant, Art("Foliage", 0.8f, 0.8f), new Color(0.2f, 0.35f, 0.2f, 1f), 12);
                plant.AddComponent<FoliageSwayMotion>();
            }
            GameObject fog = Place("Ground Fog", decor, 0f, -3.9f);
            // The renderer Paint returns gets a new material on the Pinball/AnimatedFog shader in
            // place of the one Paint gave it.
            Paint(fog, Art("Fog", 7.5f, 1.2f), new Color(0.8f, 0.8f, 0.9f, 0.3f), 14).sharedMaterial = new Material(Shader.Find("Pinball/AnimatedFog")) { name = "Animated Fog" };
            fog.AddComponent<AnimatedFogMotion>();
        }

        /// <summary>The HUD canvas: the manager's texts, the minimal dash HUD, the projected frenzy meters and the damage edges.</summary>
        private static CanvasGroup BuildHud(PinballGameManager manager, PinballArenaDynamics arena)
        {
            Canvas hud = RootCanvas("HUD Canvas", 100);
            Transform h = hud.transform;
            CanvasGroup group = hud.gameObject.AddComponent<CanvasGroup>();
            // Score and Enemies Left share the top-left anchor and x 220, stacked at y -50 and
            // -105. Run Time mirrors them at top-right with x -220.
            Vector2 topLeft = new Vector2(0f, 1f), topRight = Vector2.one, top = new Vector2(0.5f, 1f);
            manager.scoreText = AddText("Score", h, "SCORE 000000", 40f, topLeft, new Vector2(220f, -50f), new Vector2(400f, 60f));
            manager.livesText = AddText("Enemies Left", h, "", 30f, topLeft, new Vector2(220f, -105f), new Vector2(400f, 50f));
            TMP_Text stage = AddText("Stage", h, "", 36f, top, new Vector2(0f, -50f), new Vector2(400f, 60f));
            TMP_Text record = AddText("Run Time", h, "", 30f, topRight, new Vector2(-220f, -50f), new Vector2(400f, 50f));
            TMP_Text combo = AddText("Combo", h, "", 30f, new Vector2(0f, 0.5f), new Vector2(220f, 120f), new Vector2(400f, 100f));
            TMP_Text route = AddText("Route", h, "", 24f, new Vector2(1f, 0.5f), new Vector2(-260f, 60f), new Vector2(460f, 420f));
            manager.statusText = AddText("Status", h, "", 40f, Center, new Vector2(0f, 200f), new Vector2(1000f, 80f));
            TMP_Text skill = AddText("Skill", h, "", 28f, Center, new Vector2(0f, 140f), new Vector2(1000f, 60f));
            // These texts are set by name on the manager; the same objects are handed to the
            // minimal HUD below as well.
            Set(manager, "comboText", combo, "skillText", skill, "stageText", stage, "recordText", record, "routeText", route);

            // The dash ability: PinballTutorial finds the icon by its object name.
            RectTransform icon = UiRect("Dash Ability Icon", h, Vector2.zero, new Vector2(150f, 170f), new Vector2(140f, 140f));
            // Background, charge and glow all stretch over the icon. As later siblings draw over
            // earlier ones, the glow is on top and the background at the bottom.
            Image background = AddImage(Stretch("Dash Charge Background", icon), new Color(0f, 0f, 0f, 0.5f));
            Image charge = AddImage(Stretch("Dash Charge", icon), Color.white);
            Image glow = AddImage(Stretch("Dash Glow", icon), Color.white);
            // The title sits above the icon and the SPACE hint below it, both children of the icon
            // so they move with it.
            TMP_Text dashTitle = AddText("Dash Title", icon, "DASH", 30f, top, new Vector2(0f, 25f), new Vector2(200f, 40f));
            TMP_Text chargeHint = AddText("Dash Charge Hint", icon, "SPACE", 22f, new Vector2(0.5f, 0f), new Vector2(0f, -22f), new Vector2(200f, 34f));
            TMP_Text controls = AddText("Controls Hint", h, "A / D  FLIPPERS    SPACE  DASH", 24f, new Vector2(0.5f, 0f), new Vector2(0f, 30f), new Vector2(900f, 40f));
            PinballMinimalHud minimal = hud.gameObject.AddComponent<PinballMinimalHud>();
            // The minimal HUD gets six texts as visible during play and the skill text as its one
            // contextual text. The status text is in neither list.
            Set(minimal, "chargeBackgroundImage", background, "chargeImage", charge, "glowImage", glow, "dashTitle", dashTitle,
                "chargeHint", chargeHint, "dashAbilitySprite", Art("Dash Ability", 2f, 2f), "controlsText", controls,
                "visibleTextDuringPlay", new[] { manager.scoreText, manager.livesText, stage, record, combo, route },
                "hiddenContextualText", new[] { skill });

            // Frenzy meters: 48 track and 48 fill Images a side, direct children of one full-stretch projection rect.
            RectTransform projection = Stretch("Frenzy Meter Projection", h);
            // The projection rect gets its own nested Canvas, holding the 4 × 48 = 192 segment
            // images.
            projection.gameObject.AddComponent<Canvas>();
            // Builds 48 Images of 4 by 10, named with a two-digit index (Left Track 00 to Left
            // Track 47), all at the centre with zero offset.
            Image[] Segments(string kind) => Enumerable.Range(0, 48)
                .Select(i => AddImage(UiRect($"{kind} {i:00}", projection, Center, Vector2.zero, new Vector2(4f, 10f)), Color.white)).ToArray();
            // Each side's fills are created after its tracks, so they come later among the
            // projection's children and draw over them.
            Image[] leftTracks = Segments("Left Track"), leftFills = Segments("Left Fill");
            Image[] rightTracks = Segments("Right Track"), rightFills = Segments("Right Fill");

            // The damage vignette's edges, ordered bottom, top, left, right.
            RectTransform vignette = Stretch("Damage Vignette", h);
            // Each edge stretches over the whole vignette and starts fully transparent.
            Image[] edges = new[] { "Bottom", "Top", "Left", "Right" }.Select(edge => AddImage(Stretch("Vignette " + edge, vignette), Color.clear)).ToArray();
            Set(arena, "frenzyMeterProjectionRect", projection, "leftFrenzyTrackImages", leftTracks, "leftFrenzyFillImages", leftFills,
                "rightFrenzyTrackImages", rightTracks, "rightFrenzyFillImages", rightFills, "vignetteEdges", edges);
            return group;
        }

        /// <summary>The presentation canvas: stage title card, GUARDED card, fades, ball-lost flash and the results pop-up.</summary>
        private static void BuildPresentation(PinballRunPresentation presentation, CanvasGroup hud)
        {
            Canvas canvas = RootCanvas("Run Presentation Canvas", 200);
            Transform c = canvas.transform;
            // All three overlays start clear; sibling order puts the fade to black over the red
            // flash, and both over the cinematic black.
            Image cinematic = AddImage(Stretch("Cinematic Black", c), Color.clear);
            Image flash = AddImage(Stretch("Ball Lost Red Flash", c), Color.clear);
            Image fade = AddImage(Stretch("Ball Lost Fade To Black", c), Color.clear);

            RectTransform modal = Stretch("Results Modal", c);
            // The modal and everything under it start at alpha 0 through this group, so its panel,
            // texts and button start unseen.
            CanvasGroup modalGroup = Hidden(modal);
            Image backdrop = AddImage(Stretch("Results Backdrop", modal), new Color(0f, 0f, 0f, 0.58f));
            RectTransform panel = UiRect("Results Panel", modal, Center, Vector2.zero, new Vector2(1040f, 700f));
            Image panelImage = AddImage(panel, Color.white);
            Image accent = AddImage(UiRect("Results Accent", panel, Center, new Vector2(0f, 200f), new Vector2(600f, 6f)), Color.white);
            TMP_Text heading = AddText("Results Heading", panel, "", 52f, Center, new Vector2(0f, 248f), new Vector2(900f, 90f));
            TMP_Text detail = AddText("Results Detail", panel, "", 28f, Center, new Vector2(0f, -24f), new Vector2(900f, 430f));
            TMP_Text footer = AddText("Results Footer", panel, "", 24f, Center, new Vector2(0f, -300f), new Vector2(900f, 40f));
            Button results = AddButton("Results Button", panel, "PLAY AGAIN", new Vector2(0f, -432f), new Vector2(430f, 144f), Art("Results Button", 4.3f, 1.44f));
            // The label is found by its child name; if AddButton made no child named Results
            // Button Label, Find returns null and GetComponent throws.
            TMP_Text resultsLabel = results.transform.Find("Results Button Label").GetComponent<TMP_Text>();

            RectTransform intro = Stretch("Stage Intro", c);
            CanvasGroup introGroup = Hidden(intro);
            Image introBackdrop = AddImage(intro, new Color(0f, 0f, 0f, 0.78f));
            TMP_Text introText = AddText("Stage Intro Title", intro, "", 112f, Center, Vector2.zero, new Vector2(1400f, 200f));
            RectTransform guarded = Stretch("Guarded Card", c);
            CanvasGroup guardedGroup = Hidden(guarded);
            // The guarded card's backdrop is not handed to the presentation; it fades with the
            // card's CanvasGroup.
            AddImage(guarded, new Color(0f, 0f, 0f, 0.6f));
            TMP_Text guardedTitle = AddText("Guarded Title", guarded, "GUARDED", 126f, Center, new Vector2(0f, 40f), new Vector2(1400f, 200f));
            TMP_Text guardedDetail = AddText("Guarded Detail", guarded, "", 32f, Center, new Vector2(0f, -90f), new Vector2(1400f, 60f));

            Set(presentation, "presentationCanvas", canvas, "gameplayHud", hud,
                "modal", modalGroup, "panel", panel, "heading", heading, "detail", detail, "footer", footer,
                "intro", introGroup, "introBackdrop", introBackdrop, "introText", introText,
                "guarded", guardedGroup, "guardedTitle", guardedTitle, "guardedDetail", guardedDetail,
                "cinematicFade", cinematic, "modalBackdrop", backdrop, "panelImage", panelImage, "accentImage", accent,
                "ballLossFlash", flash, "ballLossFade", fade, "retryButton", results, "retryButtonRect", results.transform,
                "retryButtonImage", results.GetComponent<Image>(), "retryButtonLabel", resultsLabel,
                "gothicButtonSprite", Art("Gothic Button", 4.3f, 1.44f), "popupBoxSprite", Art("PopUpBox", 10f, 7f),
                "popupFont", new TMP_FontAsset { name = "MedievalSharp SDF" });
        }

        /// <summary>A CanvasGroup authored faded out (its script fades it in when due).</summary>
        private static CanvasGroup Hidden(RectTransform rect)
        {
            // Only alpha is set; the group's other settings keep their defaults.
            CanvasGroup group = rect.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            return group;
        }

        /// <summary>The gate's health bar panel, bottom centre.</summary>
        private static void BuildDoorHealth()
        {
            Canvas canvas = RootCanvas("Persistent Door Health Panel", 165);
            RectTransform content = UiRect("Door Health Panel Content", canvas.transform, new Vector2(0.5f, 0f), new Vector2(0f, 16f), new Vector2(440f, 134f));
            CanvasGroup group = Hidden(content);
            RectTransform track = UiRect("Door Health Empty Track", content, Center, Vector2.zero, new Vector2(346f, 16f));
            RectTransform fill = UiRect("Door Health Fill", content, Center, Vector2.zero, new Vector2(346f, 16f));
            // With the pivot at the left edge, a change in width keeps each bar's left end where
            // it is.
            track.pivot = fill.pivot = new Vector2(0f, 0.5f);
            Image frame = AddImage(Stretch("Door Health Gothic Frame", content), Color.white);
            TMP_Text label = AddText("Door Health Label", content, "GATE", 24f, Center, Vector2.zero, new Vector2(346f, 20f));
            PinballDoorHealthUI door = canvas.gameObject.AddComponent<PinballDoorHealthUI>();
            // The CanvasScaler is read from the canvas RootCanvas built; if it had none, null is
            // passed.
            Set(door, "panelCanvas", canvas, "panelCanvasScaler", canvas.GetComponent<CanvasScaler>(), "panelRect", content,
                "panelGroup", group, "trackImage", AddImage(track, Color.black), "fillImage", AddImage(fill, Color.white),
                "frameImage", frame, "healthLabel", label, "doorFrameSprite", Art("DoorHealthbar", 4.4f, 1.34f));
        }

        /// <summary>The launch prompt that follows the ball while a launch is possible.</summary>
        private static void BuildLaunchPrompt()
        {
            // The prompt text starts empty, centred on its own canvas in a 560 by 132 box.
            Canvas canvas = RootCanvas("Launch Prompt Overlay", 240);
            TMP_Text prompt = AddText("Launch Prompt", canvas.transform, "", 32f, Center, Vector2.zero, new Vector2(560f, 132f));
            PinballLaunchPrompt launchPrompt = canvas.gameObject.AddComponent<PinballLaunchPrompt>();
            Set(launchPrompt, "promptCanvas", canvas, "promptText", prompt, "promptCanvasScaler", canvas.GetComponent<CanvasScaler>());
        }
    }
}
