/*
 * Keeps a set of breakable crates at random clear spots on the playfield, and places a pickup
 * where each one breaks. LateUpdate watches the game manager's session and stage numbers. When
 * either changes while the state is not Playing, StageClear or GameOver, RefreshStageLoot clears
 * everything owned and re-arms the stage's crate quota, which is spawned on the first frame with
 * an active encounter. During the encounter, a ten-second timer tops crates back up toward the
 * quota, with crates and diamonds capped together. Breaking a crate emits a ring of fading sparks
 * and starts a coroutine that places a diamond once the crate has gone. Every spawned object sits
 * under one runtime root and shares one generated white-pixel sprite and one material, both
 * created lazily by EnsureResources.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PinballPrototype
{
    /// <summary>
    /// Owns the stage's breakable crates and the blue dash diamonds they drop.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(150)]
    public sealed class PinballLootDirector : MonoBehaviour
    {
        /// <summary>
        /// Feeds TargetCrates: stage 1 targets 3 crates, and each later stage adds one until
        /// MaximumCrates is reached.
        /// </summary>
        private const int FirstStageCrates = 3;
        private const int MaximumCrates = 5;
        /// <summary>
        /// Hard cap on live diamonds. The replenish check also counts active crates toward it,
        /// since each crate can become a diamond.
        /// </summary>
        private const int MaximumDiamonds = 20;
        /// <summary>
        /// Upper bound on how long the diamond coroutine waits for a broken crate to disappear
        /// before spawning anyway.
        /// </summary>
        private const float MaximumCrateVanishWaitSeconds = 0.5f;
        /// <summary>
        /// Random positions tried per TrySpawnCrate call; if all fail, that call spawns nothing.
        /// </summary>
        private const int CandidateAttempts = 30;
        /// <summary>
        /// Size of the reusable overlap buffer. IsSafePosition treats a completely full buffer as a
        /// rejection.
        /// </summary>
        private const int OverlapCapacity = 128;
        /// <summary>
        /// SparkCount sparks per break; MaximumSparks caps the sparks alive at once, so a burst can
        /// be cut short.
        /// </summary>
        private const int SparkCount = 8, MaximumSparks = 40;
        /// <summary>
        /// CrateSize is the world-unit length of a crate's longest side after NormalizeCrateSize,
        /// and CrateHalfSize is added to every clearance radius. X candidates are drawn uniformly
        /// from -2.7 to 2.7.
        /// </summary>
        private const float ReplenishSeconds = 10f, CrateSize = 1.2f, CrateHalfSize = 0.6f,
            MinimumColliderDimension = 0.1f, MinimumX = -2.7f, MaximumX = 2.7f;
        /// <summary>
        /// Clearances are measured from a candidate's centre to the nearest point of another
        /// object, then increased by CrateHalfSize.
        /// </summary>
        private const float MinimumY = -1.9f, MaximumY = 6.6f, SolidClearance = 0.55f,
            BallClearance = 0.8f, EnemyClearance = 0.6f, EntranceClearance = 0.85f,
            CrateCorridorClearance = 0.38f;
        /// <summary>
        /// PortalX combined with the stage's SpawnY gives the two side portal centres. Above
        /// ChamferStartY, any x beyond ChamferMaximumX is rejected to keep crates out of the upper
        /// corners.
        /// </summary>
        private const float PortalX = 1.25f, ElitePortalY = 7.2f, ChamferStartY = 5.7f,
            ChamferMaximumX = 2.25f, SparkLifetime = 0.25f, SparkSpeed = 1.3f, SparkSize = 0.055f;
        /// <summary>
        /// Crates draw at this order, diamonds at +1 and sparks at +2, so sparks appear over
        /// pickups and pickups over crates.
        /// </summary>
        private const int ArtSortingOrder = 22;

        /// <summary>
        /// When unassigned, crates fall back to the generated white square sprite.
        /// </summary>
        [SerializeField] private Sprite crateSprite;
        /// <summary>
        /// Polled each LateUpdate by ApplyCrateTintIfChanged, so inspector edits reach live crates.
        /// </summary>
        [SerializeField, Tooltip("Tint applied to every spawned crate. Changing this updates existing intact crates immediately.")]
        private Color crateTint = new Color(0.62f, 0.8f, 0.96f, 1f);

        /// <summary>
        /// Counts crates that are not destroyed, not broken and active in the hierarchy. Broken
        /// crates still waiting in the list to be pruned do not count.
        /// </summary>
        public int ActiveCrateCount
        {
            get
            {
                int count = 0;
                foreach (PinballBreakable crate in crates)
                {
                    if (crate != null && !crate.IsBroken && crate.gameObject.activeInHierarchy)
                    {
                        count++;
                    }
                }
                return count;
            }
        }
        private static readonly Color SparkColor = new Color(0.4f, 0.78f, 1f);

        private readonly List<PinballBreakable> crates = new List<PinballBreakable>();
        private readonly List<PinballDashDiamond> diamonds = new List<PinballDashDiamond>();
        private readonly List<Spark> sparks = new List<Spark>();
        /// <summary>
        /// Shared non-allocating buffer for Physics2D.OverlapCircle in IsSafePosition; it is
        /// overwritten on every candidate check.
        /// </summary>
        private readonly Collider2D[] overlaps = new Collider2D[OverlapCapacity];
        /// <summary>
        /// Placement randomness comes from this instance, separate from UnityEngine.Random's state.
        /// </summary>
        private readonly System.Random random = new System.Random();
        private PinballGameManager manager;
        /// <summary>
        /// -1 never matches a real session or stage, so the first eligible LateUpdate always
        /// refreshes. OnDisable restores -1.
        /// </summary>
        private int observedSession = -1;
        private int observedStage = -1;
        private GameObject runtimeRoot;
        private Sprite squareSprite;
        private Texture2D squareTexture;
        private Material lootMaterial;
        /// <summary>
        /// Counts down only while an encounter is active, and is reset to the full period on every
        /// refresh.
        /// </summary>
        private float replenishRemaining = ReplenishSeconds;
        private int sortingLayerId;
        private Color observedCrateTint;
        /// <summary>
        /// Makes the first ApplyCrateTintIfChanged call apply the tint even when it equals the
        /// default-initialised observedCrateTint.
        /// </summary>
        private bool hasObservedCrateTint;
        /// <summary>
        /// Set once the stage quota has been placed, so the quota spawn runs once per refresh.
        /// Crates lost after that return only through the replenish timer.
        /// </summary>
        private bool stageCratesSpawned;

        /// <summary>
        /// Per-spark motion and age, advanced and faded by UpdateSparks.
        /// </summary>
        private sealed class Spark
        {
            public SpriteRenderer Renderer;
            public Vector2 Velocity;
            public float Age;
        }

        private void Awake()
        {
            // The game manager must be on the same GameObject; LateUpdate and RefreshStageLoot
            // retry this lookup if it was missing.
            manager = GetComponent<PinballGameManager>();
        }

        /// <summary>
        /// Falls back to stage 1 when there is no manager or encounter, so TargetCrates and the
        /// stage lookup stay valid.
        /// </summary>
        private int CurrentStage => manager != null && manager.Encounter != null
            ? manager.Encounter.StageNumber : 1;

        /// <summary>
        /// Stage 1: 3 crates; stage 2: 4 crates; stage 3 and later: 5 crates.
        /// </summary>
        private int TargetCrates => Mathf.Clamp(
            FirstStageCrates + CurrentStage - 1, FirstStageCrates, MaximumCrates);

        /// <summary>
        /// DefaultExecutionOrder(150) runs this after default-order scripts, and LateUpdate runs
        /// after every Update, so it sees this frame's state and ball position.
        /// </summary>
        private void LateUpdate()
        {
            if (manager == null)
            {
                manager = GetComponent<PinballGameManager>();
            }
            if (manager == null || !manager.isActiveAndEnabled)
            {
                return;
            }
            // Tint sync runs even when no encounter is active, so idle crates also pick up edits.
            ApplyCrateTintIfChanged();

            // Loot is only swapped between play phases. A stage or session change seen during
            // Playing, StageClear or GameOver is applied once the state leaves those phases,
            // unless RefreshStageLoot is called directly.
            if (manager.State is not PinballGameState.Playing and not PinballGameState.StageClear
                and not PinballGameState.GameOver)
            {
                if (observedSession != manager.SessionNumber
                    || observedStage != CurrentStage)
                {
                    RefreshStageLoot();
                }
            }
            if (!manager.EncounterActive)
            {
                return;
            }
            // Covers a refresh that happened before the encounter became active: the quota spawns
            // on the first active frame.
            if (!stageCratesSpawned)
            {
                SpawnStageCrates();
            }

            // Pruning and removal of destroyed diamonds run before the replenish check, so the
            // counts below reflect live objects only.
            UpdateSparks();
            PruneBrokenCrates();
            diamonds.RemoveAll(diamond => diamond == null);

            // At most one crate is attempted per ten-second expiry, and the timer restarts even if
            // no free position is found.
            replenishRemaining -= Time.deltaTime;
            if (replenishRemaining > 0f)
            {
                return;
            }
            replenishRemaining = ReplenishSeconds;
            // Example: target 5, 3 active crates and 17 diamonds gives 17 + 3 = 20, which is not
            // below 20, so no crate is added.
            if (ActiveCrateCount < TargetCrates
                && diamonds.Count + ActiveCrateCount < MaximumDiamonds)
            {
                TrySpawnCrate();
            }
        }

        /// <summary>
        /// Idempotently replaces all owned loot for the current session and stage.
        /// Diamonds are per-stage pickups and must not persist into the next room.
        /// </summary>
        public void RefreshStageLoot()
        {
            if (manager == null)
            {
                manager = GetComponent<PinballGameManager>();
            }
            // Idempotence guard: a repeat call for the same session and stage returns without
            // touching existing loot.
            if (manager == null
                || (observedSession == manager.SessionNumber && observedStage == CurrentStage))
            {
                return;
            }

            // Clearing first also stops pending diamond coroutines, so no pickup from the previous
            // stage appears after the switch.
            ClearOwnedLoot();
            observedSession = manager.SessionNumber;
            observedStage = CurrentStage;
            replenishRemaining = ReplenishSeconds;
            stageCratesSpawned = false;
            // If the encounter is not yet active, stageCratesSpawned stays false and LateUpdate
            // spawns the quota later.
            if (manager.EncounterActive)
            {
                SpawnStageCrates();
            }
        }

        /// <summary>
        /// Calls TrySpawnCrate TargetCrates times. Each call can still fail to find room, so fewer
        /// crates may result, and the stage is marked spawned either way.
        /// </summary>
        private void SpawnStageCrates()
        {
            EnsureResources();
            // Pushes pending transform changes into physics so the overlap queries in
            // IsSafePosition see current positions.
            Physics2D.SyncTransforms();
            for (int i = 0; i < TargetCrates; i++)
            {
                TrySpawnCrate();
            }
            stageCratesSpawned = true;
        }

        /// <summary>
        /// Creates the runtime root whenever it is missing. The sprite, texture and material are
        /// built only once, guarded by squareSprite.
        /// </summary>
        private void EnsureResources()
        {
            if (runtimeRoot == null)
            {
                runtimeRoot = new GameObject("Runtime Stage Loot");
                runtimeRoot.transform.SetParent(transform, false);
                runtimeRoot.SetActive(true);
            }
            if (squareSprite != null)
            {
                return;
            }

            // A 1x1 white texture at 1 pixel per unit gives a one-world-unit square sprite with a
            // centred pivot, which can be tinted to any colour.
            squareTexture = new Texture2D(1, 1) { name = "Loot White Pixel" };
            squareTexture.SetPixel(0, 0, Color.white);
            squareTexture.Apply();
            squareSprite = Sprite.Create(squareTexture, new Rect(0f, 0f, 1f, 1f),
                Vector2.one * 0.5f, 1f);

            // Copies the ball's sorting layer and material so loot renders in the same layer and
            // style as the ball.
            SpriteRenderer ballVisual = manager.ball != null
                ? manager.ball.GetComponent<SpriteRenderer>() : null;
            if (ballVisual != null)
            {
                sortingLayerId = ballVisual.sortingLayerID;
            }
            if (ballVisual != null && ballVisual.sharedMaterial != null)
            {
                lootMaterial = new Material(ballVisual.sharedMaterial)
                {
                    name = "Shared Loot Glow",
                };
            }
            else
            {
                // Tries the URP 2D unlit sprite shader, then the built-in sprite shader. If
                // neither is found, lootMaterial stays null.
                Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
                if (shader == null)
                {
                    shader = Shader.Find("Sprites/Default");
                }
                if (shader != null)
                {
                    lootMaterial = new Material(shader)
                    {
                        name = "Shared Loot Glow",
                    };
                }
            }
            // Property checks avoid setting values the chosen shader does not declare.
            if (lootMaterial != null && lootMaterial.HasProperty("_MainTex"))
            {
                lootMaterial.SetTexture("_MainTex", squareTexture);
            }
            if (lootMaterial != null && lootMaterial.HasProperty("_Color"))
            {
                lootMaterial.SetColor("_Color", Color.white);
            }
        }

        private void ApplyCrateTintIfChanged()
        {
            // The first call always applies. After that, a tint is applied only when the colour
            // compares unequal to the last one applied.
            if (hasObservedCrateTint && observedCrateTint == crateTint)
            {
                return;
            }
            observedCrateTint = crateTint;
            hasObservedCrateTint = true;
            foreach (PinballBreakable crate in crates)
            {
                // Broken crates are skipped so their break visuals keep whatever tint they have.
                if (crate != null && !crate.IsBroken)
                {
                    crate.SetVisualTint(crateTint);
                }
            }
        }

        private void TrySpawnCrate()
        {
            // Relies on EnsureResources having created runtimeRoot, and respects the quota even
            // when called from the replenish path.
            if (runtimeRoot == null || ActiveCrateCount >= TargetCrates)
            {
                return;
            }

            Vector2 position = Vector2.zero;
            bool found = false;
            for (int attempt = 0; attempt < CandidateAttempts; attempt++)
            {
                // Candidate is uniform over the X and Y rectangle; corner, portal, object and
                // collider rules are applied by IsSafePosition.
                position = new Vector2(
                    Mathf.Lerp(MinimumX, MaximumX, (float)random.NextDouble()),
                    Mathf.Lerp(MinimumY, MaximumY, (float)random.NextDouble()));
                if (IsSafePosition(position))
                {
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                return;
            }

            // Builds a parent object holding the collider and the breakable, with a child holding
            // the art and the spawn animation, so the animation can scale the art without touching
            // the collider.
            GameObject crateObject = new GameObject("Loot Crate");
            crateObject.transform.SetParent(runtimeRoot.transform, false);
            crateObject.transform.position = position;
            GameObject visualObject = new GameObject("Crate Art");
            visualObject.transform.SetParent(crateObject.transform, false);
            SpriteRenderer visual = visualObject.AddComponent<SpriteRenderer>();
            visual.sprite = crateSprite != null ? crateSprite : squareSprite;
            visual.sharedMaterial = lootMaterial;
            visual.color = crateTint;
            visual.sortingLayerID = sortingLayerId;
            visual.sortingOrder = ArtSortingOrder;

            BoxCollider2D collider = crateObject.AddComponent<BoxCollider2D>();
            collider.isTrigger = false;
            PinballBreakable crate = crateObject.AddComponent<PinballBreakable>();
            crate.visual = visual;
            crate.PrepareForLootSpawn(1, crateTint);
            // Runs after the collider and visual are attached, because it measures both to scale
            // the crate.
            NormalizeCrateSize(crate);

            PinballSpawnAnimation animation = visualObject.AddComponent<PinballSpawnAnimation>();
            animation.Play();
            // Unsubscribed again in HandleCrateBroken, PruneBrokenCrates and ClearOwnedLoot.
            crate.Broken += HandleCrateBroken;
            crates.Add(crate);
            // Syncs so the next placement check in the same frame sees this crate's collider.
            Physics2D.SyncTransforms();
        }

        /// <summary>
        /// Takes the union of the collider bounds and every enabled child sprite's bounds, then
        /// scales uniformly so the longest side equals CrateSize. Example: art 2.4 by 1.8 units
        /// gives a factor of 1.2 / 2.4 = 0.5, leaving 1.2 by 0.9. It then refits the collider to
        /// the scaled art.
        /// </summary>
        private static void NormalizeCrateSize(PinballBreakable crate)
        {
            BoxCollider2D collider = crate.GetComponent<BoxCollider2D>();
            if (collider == null)
            {
                return;
            }

            Physics2D.SyncTransforms();
            Bounds bounds = collider.bounds;
            SpriteRenderer[] renderers = crate.GetComponentsInChildren<SpriteRenderer>();
            foreach (SpriteRenderer renderer in renderers)
            {
                if (renderer.enabled)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            float largestSide = Mathf.Max(bounds.size.x, bounds.size.y);
            // Skips scaling when the bounds are empty, which avoids dividing by zero.
            if (largestSide > Mathf.Epsilon)
            {
                crate.transform.localScale *= CrateSize / largestSide;
            }

            Physics2D.SyncTransforms();
            FitColliderToVisibleArt(crate.transform, collider, renderers);
        }

        /// <summary>
        /// Converts the collider and visible-sprite bounds into the crate's local space, then sets
        /// the box offset and size from their union, keeping each side at least
        /// MinimumColliderDimension.
        /// </summary>
        private static void FitColliderToVisibleArt(Transform crateTransform,
            BoxCollider2D targetCollider, SpriteRenderer[] renderers)
        {
            Bounds localVisibleBounds = default;
            bool hasBounds = false;
            EncapsulateLocalBounds(crateTransform, targetCollider.bounds,
                ref localVisibleBounds, ref hasBounds);
            foreach (SpriteRenderer renderer in renderers)
            {
                if (renderer != null && renderer.enabled)
                {
                    EncapsulateLocalBounds(crateTransform, renderer.bounds,
                        ref localVisibleBounds, ref hasBounds);
                }
            }
            if (!hasBounds)
            {
                return;
            }

            targetCollider.offset = new Vector2(localVisibleBounds.center.x,
                localVisibleBounds.center.y);
            targetCollider.size = new Vector2(
                Mathf.Max(MinimumColliderDimension, localVisibleBounds.size.x),
                Mathf.Max(MinimumColliderDimension, localVisibleBounds.size.y));
        }

        /// <summary>
        /// Transforms all eight corners of a world axis-aligned box into root's local space and
        /// grows localBounds around them. Bits 0, 1 and 2 of the corner index pick max over min for
        /// x, y and z; for example, corner 5 (binary 101) is (max.x, min.y, max.z). The first
        /// corner seeds a zero-size box.
        /// </summary>
        private static void EncapsulateLocalBounds(Transform root, Bounds worldBounds,
            ref Bounds localBounds, ref bool hasBounds)
        {
            Vector3 min = worldBounds.min, max = worldBounds.max;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 worldCorner = new Vector3(
                    (corner & 1) == 0 ? min.x : max.x,
                    (corner & 2) == 0 ? min.y : max.y,
                    (corner & 4) == 0 ? min.z : max.z);
                Vector3 localCorner = root.InverseTransformPoint(worldCorner);
                if (!hasBounds)
                {
                    localBounds = new Bounds(localCorner, Vector3.zero);
                    hasBounds = true;
                }
                else
                {
                    localBounds.Encapsulate(localCorner);
                }
            }
        }

        /// <summary>
        /// Checks in order of cost: fixed geometry first, then scene objects and owned loot, then a
        /// physics overlap query. Any hit rejects the candidate.
        /// </summary>
        private bool IsSafePosition(Vector2 position)
        {
            if (position.y > ChamferStartY
                && Mathf.Abs(position.x) > ChamferMaximumX)
            {
                return false;
            }

            // The stage is clamped to the defined range so stages beyond the last still find a
            // spawn height.
            float spawnY = PinballStageDefinition.Get(
                Mathf.Clamp(CurrentStage, 1, PinballEncounter.StageCount)).SpawnY;
            // Shared radius for portals and diamonds, and for the overlap query below.
            const float portalPadding = 1.45f;
            if (Vector2.Distance(position, new Vector2(-PortalX, spawnY)) < portalPadding
                || Vector2.Distance(position, new Vector2(PortalX, spawnY)) < portalPadding
                || Vector2.Distance(position, new Vector2(0f, ElitePortalY)) < portalPadding)
            {
                return false;
            }
            // Keeps the crate centre at least 0.8 + 0.6 = 1.4 units from the ball.
            if (manager.ball != null
                && Vector2.Distance(position, manager.ball.Body.position) < (BallClearance + CrateHalfSize))
            {
                return false;
            }

            PinballEnemy[] enemies = FindObjectsByType<PinballEnemy>(FindObjectsSortMode.None);
            foreach (PinballEnemy enemy in enemies)
            {
                if (enemy.isActiveAndEnabled
                    && Vector2.Distance(position, enemy.Position) < CrateSize)
                {
                    return false;
                }
            }
            PinballElite[] elites = FindObjectsByType<PinballElite>(FindObjectsSortMode.None);
            foreach (PinballElite elite in elites)
            {
                if (elite.IsAlive && Vector2.Distance(position, elite.Position) < CrateSize)
                {
                    return false;
                }
            }

            // Centre spacing of 1.2 + 0.38 = 1.58 leaves roughly a 0.38-unit corridor between
            // neighbouring 1.2-unit crates.
            foreach (PinballBreakable crate in crates)
            {
                if (crate != null && !crate.IsBroken
                    && Vector2.Distance(position, crate.transform.position)
                        < (CrateSize + CrateCorridorClearance))
                {
                    return false;
                }
            }
            foreach (PinballDashDiamond diamond in diamonds)
            {
                if (diamond != null
                    && Vector2.Distance(position, diamond.transform.position)
                        < portalPadding)
                {
                    return false;
                }
            }

            // Triggers are included so arena entrance triggers are found; other triggers are
            // skipped below.
            ContactFilter2D filter = ContactFilter2D.noFilter;
            filter.useTriggers = true;
            int overlapCount = Physics2D.OverlapCircle(position, portalPadding, filter, overlaps);
            // A full buffer may have dropped colliders, so clearance cannot be confirmed.
            if (overlapCount == overlaps.Length)
            {
                // The buffer may truncate matches. Reject unknown clearance.
                return false;
            }
            for (int i = 0; i < overlapCount; i++)
            {
                Collider2D overlap = overlaps[i];
                if (overlap == null || !overlap.enabled
                    || !overlap.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // Parent lookups let child colliders of enemies, elites and arena triggers be
                // classified by their owner.
                bool isLiveEnemy = overlap.GetComponentInParent<PinballEnemy>() != null
                    || overlap.GetComponentInParent<PinballElite>() != null;
                bool isEntrance = !isLiveEnemy
                    && overlap.GetComponentInParent<PinballArenaTrigger>() != null;
                float clearance = isLiveEnemy
                    ? EnemyClearance
                    : isEntrance
                        ? EntranceClearance : SolidClearance;
                // Triggers that are neither enemies nor entrances do not block placement.
                if (!isLiveEnemy && !isEntrance && overlap.isTrigger)
                {
                    continue;
                }
                // ClosestPoint gives a distance of 0 when the candidate lies inside a collider.
                // Solid colliders need 0.55 + 0.6 = 1.15. Entrances need 0.85 + 0.6 = 1.45, which
                // matches the query radius, so nearly any entrance found rejects the spot.
                if (Vector2.Distance(position, overlap.ClosestPoint(position))
                    < (clearance + CrateHalfSize))
                {
                    return false;
                }
            }

            return true;
        }

        private void HandleCrateBroken(PinballBreakable crate)
        {
            // Unsubscribing first means a crate can start at most one diamond spawn through this
            // handler.
            crate.Broken -= HandleCrateBroken;
            if (manager == null || !manager.EncounterActive)
            {
                return;
            }
            // The position is captured now because the crate may be destroyed before the coroutine
            // finishes.
            Vector2 position = crate.transform.position;
            SpawnBreakSparks(position);
            // Wait for the broken crate to vanish before exposing the pickup.
            StartCoroutine(SpawnDiamondAfterCrateVanishes(crate, position));
        }

        /// <summary>
        /// Spawns after the broken crate has vanished, waiting no longer than a
        /// short bound.
        /// </summary>
        private IEnumerator SpawnDiamondAfterCrateVanishes(
            PinballBreakable crate, Vector2 position)
        {
            float waited = 0f;
            // Loops once per frame until the crate is destroyed or deactivated, or 0.5 seconds
            // have passed.
            while (crate != null && crate.gameObject.activeSelf
                   && waited < MaximumCrateVanishWaitSeconds)
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // The encounter may have ended during the wait, in which case no diamond is spawned.
            if (manager == null || !manager.EncounterActive)
            {
                yield break;
            }
            diamonds.RemoveAll(diamond => diamond == null);
            // Diamonds beyond the cap are dropped rather than queued.
            if (diamonds.Count >= MaximumDiamonds)
            {
                yield break;
            }

            GameObject diamondObject = new GameObject("Dash Diamond");
            diamondObject.transform.SetParent(runtimeRoot.transform, false);
            diamondObject.transform.position = position;
            PinballDashDiamond diamond = diamondObject.AddComponent<PinballDashDiamond>();
            // Diamonds reuse the shared sprite and material and draw one order above crates.
            diamond.Initialize(manager, this, squareSprite, lootMaterial, sortingLayerId,
                ArtSortingOrder + 1);
            diamonds.Add(diamond);
        }

        /// <summary>
        /// Stops tracking a collected diamond; entries that are destroyed without this call are
        /// pruned as nulls instead.
        /// </summary>
        public void NotifyDiamondCollected(PinballDashDiamond diamond)
        {
            diamonds.Remove(diamond);
        }

        private void SpawnBreakSparks(Vector2 position)
        {
            for (int i = 0; i < SparkCount && sparks.Count < MaximumSparks; i++)
            {
                // Spreads sparks evenly around a circle: with 8 sparks, they are 45 degrees apart.
                float angle = i / (float)SparkCount * Mathf.PI * 2f;
                GameObject sparkObject = new GameObject("Crate Spark");
                sparkObject.transform.SetParent(runtimeRoot.transform, false);
                sparkObject.transform.position = position;
                sparkObject.transform.localScale = Vector3.one * SparkSize;
                SpriteRenderer renderer = sparkObject.AddComponent<SpriteRenderer>();
                renderer.sprite = squareSprite;
                renderer.sharedMaterial = lootMaterial;
                renderer.color = SparkColor;
                renderer.sortingLayerID = sortingLayerId;
                renderer.sortingOrder = ArtSortingOrder + 2;

                sparks.Add(new Spark
                {
                    Renderer = renderer,
                    Velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * SparkSpeed,
                });
            }
        }

        private void UpdateSparks()
        {
            // Iterates backward so RemoveAt does not skip the following entry.
            for (int i = sparks.Count - 1; i >= 0; i--)
            {
                Spark spark = sparks[i];
                spark.Age += Time.deltaTime;
                if (spark.Renderer == null || spark.Age >= SparkLifetime)
                {
                    if (spark.Renderer != null)
                    {
                        Destroy(spark.Renderer.gameObject);
                    }
                    sparks.RemoveAt(i);
                    continue;
                }

                // Each spark travels 1.3 × 0.25 = 0.325 units over its life.
                spark.Renderer.transform.position +=
                    (Vector3)(spark.Velocity * Time.deltaTime);
                Color color = SparkColor;
                // Alpha falls linearly with age; at 0.125 seconds it is half of SparkColor's
                // alpha.
                color.a *= 1f - spark.Age / SparkLifetime;
                spark.Renderer.color = color;
            }
        }

        private void PruneBrokenCrates()
        {
            for (int i = crates.Count - 1; i >= 0; i--)
            {
                PinballBreakable crate = crates[i];
                // Only crates that are broken and already deactivated are removed. Broken crates
                // still active stay listed while they finish breaking.
                if (crate == null || (crate.IsBroken && !crate.gameObject.activeSelf))
                {
                    if (crate != null)
                    {
                        crate.Broken -= HandleCrateBroken;
                        Destroy(crate.gameObject);
                    }
                    crates.RemoveAt(i);
                }
            }
        }

        private void ClearOwnedLoot()
        {
            // Stops pending diamond coroutines so none spawn into cleared loot.
            StopAllCoroutines();
            foreach (PinballBreakable crate in crates)
            {
                if (crate != null)
                {
                    crate.Broken -= HandleCrateBroken;
                    // Destroy takes effect at the end of the frame, so deactivating first hides
                    // the object and disables its collider immediately.
                    crate.gameObject.SetActive(false);
                    Destroy(crate.gameObject);
                }
            }
            foreach (PinballDashDiamond diamond in diamonds)
            {
                if (diamond != null)
                {
                    diamond.gameObject.SetActive(false);
                    Destroy(diamond.gameObject);
                }
            }
            foreach (Spark spark in sparks)
            {
                if (spark.Renderer != null)
                {
                    Destroy(spark.Renderer.gameObject);
                }
            }
            crates.Clear();
            diamonds.Clear();
            sparks.Clear();
        }

        private void OnDisable()
        {
            ClearOwnedLoot();
            // Restoring the -1 sentinels makes the next enabled LateUpdate refresh and respawn the
            // loot.
            observedSession = -1;
            observedStage = -1;
            stageCratesSpawned = false;
        }

        private void OnDestroy()
        {
            ClearOwnedLoot();
            if (runtimeRoot != null)
            {
                Destroy(runtimeRoot);
            }
            // The material, sprite and texture were created at runtime and are not released with
            // the GameObjects, so they are destroyed explicitly.
            if (lootMaterial != null)
            {
                Destroy(lootMaterial);
            }
            if (squareSprite != null)
            {
                Destroy(squareSprite);
            }
            if (squareTexture != null)
            {
                Destroy(squareTexture);
            }
        }
    }
}
