/*
 * Runs the enemy encounter of a pinball stage: it spawns grunts through two telegraphed side
 * portals and at most one elite or boss per stage, tracks defeats, and reports stage completion to
 * the game manager. Update drives everything from the manager's state; GameplayActive gates
 * simulation, spawning and kill handling. Any change in the manager's session number wipes the
 * encounter and restarts it at stage 1. All sprites, textures and materials it needs are generated
 * at runtime, and the ones it creates are destroyed with it. Death bursts and floating damage
 * numbers come from small reusable pools under a runtime root object.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    public sealed class PinballEncounter : MonoBehaviour
    {
        /// <summary>
        /// Looks for the manager only on the same GameObject; EnsureInitialized later falls back to
        /// the static instance if this finds nothing.
        /// </summary>
        private void Awake() { manager = GetComponent<PinballGameManager>(); }
        /// <summary>
        /// Without a manager the component turns itself off, so Update never runs against null
        /// runtime resources.
        /// </summary>
        private void Start() { if (!EnsureInitialized()) { Debug.LogError("PinballEncounter requires a PinballGameManager.", this); enabled = false; } }

        /// <summary>
        /// Resolves the manager, builds runtime resources once, and resets the encounter when the
        /// manager's session has changed. Returns false only when no manager can be found, and
        /// every public entry point bails out in that case.
        /// </summary>
        private bool EnsureInitialized() {
            if (manager == null) manager = GetComponent<PinballGameManager>();
            if (manager == null) manager = PinballGameManager.Instance;
            if (manager == null) return false;
            if (runtimeRoot == null) CreateRuntimeResources();
            // On first use observedSessionNumber is -1, so unless the manager's session is also -1
            // this performs the initial reset to stage 1.
            if (observedSessionNumber != manager.SessionNumber) ResetEncounter();
            return true;
        }

        /// <summary>
        /// Jumps to a given stage (1 to StageCount), removing living enemies, elites and
        /// projectiles while keeping the running DefeatedCount and spawnedTotal. If a session
        /// change is pending, EnsureInitialized resets to stage 1 first and the requested stage
        /// then replaces it.
        /// </summary>
        public void BeginStage(int stageNumber) {
            if (stageNumber < 1 || stageNumber > StageCount) throw new ArgumentOutOfRangeException(nameof(stageNumber));
            if (!EnsureInitialized()) return;
            ClearLivingObjects();
            PrepareStage(stageNumber);
        }
        /// <summary>
        /// A spawn point is clear when no tracked enemy or elite body overlaps the circle and no
        /// solid collider on a layer that collides with the runtime root's layer touches it.
        /// Example: an enemy 1.0 units from a grunt portal blocks it, since 1.0 &lt; 0.65 + 0.38 =
        /// 1.03.
        /// </summary>
        private bool SpawnPositionIsClear(Vector2 position, float radius)
        {
            foreach (PinballEnemy enemy in enemies)
            {
                if (enemy != null && Vector2.Distance(enemy.Position, position) < radius + EnemyBodyRadius) return false;
            }
            foreach (PinballElite elite in elites)
            {
                if (elite != null && Vector2.Distance(elite.Position, position) < radius + EliteBodyRadius) return false;
            }
            var filter = new ContactFilter2D();
            filter.SetLayerMask(Physics2D.GetLayerCollisionMask(runtimeRoot.layer));
            // Trigger colliders are excluded both by the filter and again in the loop, so only
            // solid bodies block a spawn.
            filter.useTriggers = false;
            int contacts = Physics2D.OverlapCircle(position, radius, filter, spawnOverlaps);
            for (int index = 0; index < contacts; index++)
            {
                if (spawnOverlaps[index] != null && !spawnOverlaps[index].isTrigger) return false;
            }
            // A full result buffer counts as blocked, because colliders beyond its capacity could
            // have been cut off.
            return contacts < spawnOverlaps.Length;
        }

        /// <summary>
        /// Each frame it pushes the current active flag to every enemy and elite, advances effects,
        /// and only spawns while gameplay is active. Portals keep animating even when inactive so
        /// open ones can close smoothly.
        /// </summary>
        private void Update()
        {
            if (runtimeRoot == null || manager == null) return;
            // Detects a new session started by the manager mid-scene and restarts the encounter
            // before anything else reads stale state.
            if (observedSessionNumber != manager.SessionNumber) ResetEncounter();
            bool active = GameplayActive;
            foreach (PinballEnemy enemy in enemies) enemy.SetSimulationActive(active);
            foreach (PinballElite elite in elites) elite.SetSimulationActive(active);
            UpdateDeathEffects(Time.deltaTime);
            UpdateDamageEffects(Time.deltaTime);
            if (!active)
            {
                // Projectiles are removed every inactive frame, so none survive a pause or stage
                // clear.
                ClearProjectiles();
                UpdatePortals(Time.deltaTime);
                return;
            }
            float deltaTime = Time.deltaTime;
            UpdateSpawning(deltaTime);
            UpdatePortals(deltaTime);
        }

        /// <summary>
        /// Stops simulation of every enemy and elite and removes projectiles, but leaves the
        /// objects in place so re-enabling can resume them.
        /// </summary>
        private void OnDisable()
        {
            ClearProjectiles();
            foreach (PinballElite elite in elites) if (elite != null) elite.SetSimulationActive(false);
            foreach (PinballEnemy enemy in enemies) if (enemy != null) enemy.SetSimulationActive(false);
        }

        /// <summary>
        /// Destroys everything the encounter made: living objects, the runtime root with its
        /// children, and every generated asset in ownedResources. Borrowed assets such as the
        /// ball's material are never added to that list, so they survive.
        /// </summary>
        private void OnDestroy()
        {
            ClearRuntimeObjects();
            if (runtimeRoot != null) Destroy(runtimeRoot);
            foreach (UnityEngine.Object resource in ownedResources) if (resource != null) Destroy(resource);
            ownedResources.Clear();
        }

        /// <summary>
        /// Full restart for a new session: clears all runtime objects, adopts the manager's session
        /// number and zeroes both defeat and spawn totals before preparing stage 1.
        /// </summary>
        private void ResetEncounter()
        {
            ClearRuntimeObjects();
            observedSessionNumber = manager.SessionNumber;
            DefeatedCount = 0;
            spawnedTotal = 0;
            PrepareStage(1);
        }

        /// <summary>
        /// Resets per-stage spawn state only; enemies already alive are not touched here, so
        /// callers clear them first. The first grunt telegraph starts 2.4 seconds after this.
        /// </summary>
        private void PrepareStage(int stageNumber)
        {
            StageNumber = stageNumber;
            StageDefeatedCount = 0;
            spawnedThisWave = 0;
            spawnTimer = FirstSpawnDelay;
            pendingPortal = -1;
            telegraphRemaining = 0f;
            completed = false;
            eliteSpawnedThisWave = false;
            eliteWarning = false;
            eliteTelegraphRemaining = 0f;
            HideSpawnPortals();
        }

        /// <summary>
        /// Death effects are destroyed and their pool emptied, while damage numbers are only hidden
        /// and stay pooled for reuse.
        /// </summary>
        private void ClearRuntimeObjects()
        {
            ClearLivingObjects();
            foreach (DeathEffect effect in deathEffects)
            {
                if (effect.Root != null)
                {
                    effect.Root.SetActive(false);
                    Destroy(effect.Root);
                }
            }
            deathEffects.Clear();
            foreach (DamageEffect effect in damageEffects) if (effect.Root != null) effect.Root.SetActive(false);
        }
        /// <summary>
        /// Retires each enemy and elite before destroying its object, skipping entries already
        /// destroyed elsewhere.
        /// </summary>
        private void ClearLivingObjects()
        {
            ClearProjectiles();
            foreach (PinballElite elite in elites)
            {
                if (elite == null) continue;
                elite.Retire();
                Destroy(elite.gameObject);
            }
            elites.Clear();
            foreach (PinballEnemy enemy in enemies)
            {
                if (enemy == null) continue;
                enemy.Retire();
                Destroy(enemy.gameObject);
            }
            enemies.Clear();
        }

        /// <summary>
        /// Grunt spawning cycle: count spawnTimer down, pick a portal and open its telegraph, then
        /// after TelegraphDuration spawn once the portal is clear. While the grunt quota or active
        /// limit is reached, the whole cycle, including any running telegraph, pauses.
        /// </summary>
        private void UpdateSpawning(float deltaTime)
        {
            if (TryCompleteStage()) return;
            UpdateEliteSpawning(deltaTime);
            if (spawnedThisWave >= Stage.GruntCount || ActiveEnemyCount >= Stage.ActiveLimit) return;
            if (pendingPortal >= 0)
            {
                telegraphRemaining = Mathf.Max(0f, telegraphRemaining - deltaTime);
                // A finished telegraph waits here while the portal is blocked, keeping the portal
                // open until the space frees up.
                if (telegraphRemaining > 0f || !PortalIsClear(pendingPortal)) return;
                SpawnEnemy(pendingPortal);
                pendingPortal = -1;
                // The next interval starts only after an actual spawn, so a blocked portal delays
                // all later spawns too.
                spawnTimer = Stage.SpawnInterval;
                return;
            }
            spawnTimer -= deltaTime;
            if (spawnTimer <= 0f)
            {
                // Portals alternate by running total: with two portals, total 0 picks west, 1
                // picks east, 2 west again, carrying across stages.
                pendingPortal = (spawnedTotal % spawnPortals.Length);
                telegraphRemaining = TelegraphDuration;
            }
        }

        /// <summary>
        /// Returns true once the stage is done, which also stops UpdateSpawning. A stage completes
        /// when its full grunt quota has spawned, nothing is alive, and its elite (if EliteHealth
        /// &gt; 0) has been spawned; since ActiveEnemyCount includes elites, the elite must also be
        /// dead.
        /// </summary>
        private bool TryCompleteStage()
        {
            if (completed) return true;
            if (spawnedThisWave != Stage.GruntCount || ActiveEnemyCount != 0 || (Stage.EliteHealth > 0 && !eliteSpawnedThisWave)) return false;
            completed = true;
            pendingPortal = -1;
            eliteWarning = false;
            ClearProjectiles();
            HideSpawnPortals();
            // Called at most once per stage, because completed is set just above and only
            // PrepareStage clears it.
            manager.CompleteStage(StageNumber);
            return true;
        }

        /// <summary>
        /// Elite cycle: once enough grunts have spawned and there is room under the active limit,
        /// the first call raises the warning and starts the telegraph, later calls count it down,
        /// and the elite appears when the countdown ends and the centre spawn point is clear.
        /// </summary>
        private void UpdateEliteSpawning(float deltaTime)
        {
            if (Stage.EliteHealth == 0 || eliteSpawnedThisWave || spawnedThisWave < Stage.EliteAfterGrunts || ActiveEnemyCount >= Stage.ActiveLimit) return;
            if (!eliteWarning) { eliteWarning = true; eliteTelegraphRemaining = TelegraphDuration; return; }
            eliteTelegraphRemaining = Mathf.Max(0f, eliteTelegraphRemaining - deltaTime);
            if (eliteTelegraphRemaining > 0f || !SpawnPositionIsClear(new Vector2(0f, EliteSpawnY), EliteClearance)) return;
            SpawnElite();
        }
        private void SpawnElite()
        {
            // Repeats the spawn preconditions so a call can never create a second elite in one
            // wave or exceed the active limit.
            if (eliteSpawnedThisWave || Stage.EliteHealth <= 0 || ActiveEnemyCount >= Stage.ActiveLimit) return;
            var go = new GameObject(Stage.IsBoss ? "Last Stand Boss" : "Crossover Elite");
            go.transform.SetParent(runtimeRoot.transform, false);
            go.transform.position = new Vector2(0f, EliteSpawnY);
            var elite = go.AddComponent<PinballElite>();
            elite.Initialize(this, Stage.EliteHealth, Stage.IsBoss);
            elites.Add(elite);
            eliteSpawnedThisWave = true;
            eliteWarning = false;
        }
        /// <summary>
        /// Counts an elite kill only while gameplay is active and only if the elite is still
        /// tracked, so duplicate or late reports are ignored. Its projectiles are removed and
        /// completion is checked right away.
        /// </summary>
        internal void EliteDefeated(PinballElite elite)
        {
            if (!GameplayActive || !elites.Remove(elite)) return;
            DefeatedCount++;
            StageDefeatedCount++;
            CreateDeathEffect(elite.Position);
            PinballAudio.Play(elite.IsBoss ? PinballSound.BossDeath : PinballSound.EliteDeath);
            ClearProjectilesFrom(elite);
            TryCompleteStage();
        }
        /// <summary>
        /// Creates a projectile for a living elite and tracks it so stage clears, pauses and the
        /// elite's death can remove it.
        /// </summary>
        internal void SpawnProjectile(PinballElite source, Vector2 position, float speed, int damage)
        {
            if (!GameplayActive || source == null || !source.IsAlive) return;
            var go = new GameObject("Elite Gate Shot");
            go.transform.SetParent(runtimeRoot.transform, false);
            go.transform.position = position;
            var projectile = go.AddComponent<PinballProjectile>();
            projectile.Initialize(this, source, speed, damage);
            projectiles.Add(projectile);
        }
        internal void ProjectileRetired(PinballProjectile projectile) { projectiles.Remove(projectile); }
        /// <summary>
        /// Walks from the end so removals during the loop, including the null entries dropped here,
        /// do not shift entries still to be visited.
        /// </summary>
        private void ClearProjectilesFrom(PinballElite source)
        {
            for (int index = projectiles.Count - 1; index >= 0; index--)
            {
                if (projectiles[index] == null) { projectiles.RemoveAt(index); continue; }
                if (projectiles[index].Source == source) projectiles[index].Retire();
            }
        }
        /// <summary>
        /// Retires every live projectile, then clears the list so nothing remains tracked even if
        /// Retire did not remove an entry.
        /// </summary>
        private void ClearProjectiles()
        {
            for (int index = projectiles.Count - 1; index >= 0; index--)
                if (projectiles[index] != null) projectiles[index].Retire();
            projectiles.Clear();
        }
        private bool PortalIsClear(int portalIndex) { return SpawnPositionIsClear(PortalPosition(portalIndex), PortalClearance); }
        /// <summary>
        /// Portal 0 is west at negative x and any other index is east; e.g. index 0 gives (-1.25,
        /// SpawnY) for the current stage.
        /// </summary>
        private Vector2 PortalPosition(int index) { return new Vector2(index == 0 ? -PortalHorizontalPosition : PortalHorizontalPosition, Stage.SpawnY); }
        private void SpawnEnemy(int portalIndex) { SpawnEnemyAt(PortalPosition(portalIndex)); }

        /// <summary>
        /// Health and speed come from the grunt's index within the wave, so the Nth grunt of a
        /// stage gets the same values every run. Example: with two grunts already spawned in stage
        /// 2 the object is named "Stage 2 Bot 3".
        /// </summary>
        private void SpawnEnemyAt(Vector2 position)
        {
            if (spawnedThisWave >= Stage.GruntCount || ActiveEnemyCount >= Stage.ActiveLimit) return;
            var go = new GameObject($"Stage {StageNumber} Bot {spawnedThisWave + 1}");
            go.transform.SetParent(runtimeRoot.transform, false);
            go.transform.position = position;
            var enemy = go.AddComponent<PinballEnemy>();
            enemy.Initialize(this, Stage.GruntHealthFor(spawnedThisWave), Stage.GruntSpeedFor(spawnedThisWave), spawnedThisWave);
            enemies.Add(enemy);
            spawnedThisWave++;
            spawnedTotal++;
        }

        /// <summary>
        /// Same guard as EliteDefeated: kills outside active gameplay or for untracked enemies are
        /// ignored, which prevents double counting.
        /// </summary>
        internal void EnemyDefeated(PinballEnemy enemy)
        {
            if (!GameplayActive || !enemies.Remove(enemy)) return;
            DefeatedCount++;
            StageDefeatedCount++;
            CreateDeathEffect(enemy.Position);
            PinballAudio.Play(PinballSound.EnemyDeath);
            TryCompleteStage();
        }

        /// <summary>
        /// Builds a child sprite object whose local scale equals its world size, because generated
        /// sprites are one unit wide. Sorting sits relative to the ball's order, so offsets such as
        /// -4 or +7 layer encounter visuals around it.
        /// </summary>
        internal SpriteRenderer CreateVisual(Transform parent, string objectName, Sprite sprite,
            Vector2 localPosition, Vector2 size, Color color, int orderOffset)
        {
            var go = new GameObject(objectName);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localScale = new Vector3(size.x, size.y, 1f);
            var renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = color;
            renderer.sharedMaterial = spriteMaterial;
            renderer.sortingLayerID = sortingLayerId;
            renderer.sortingOrder = sortingOrder + orderOffset;
            return renderer;
        }

        /// <summary>
        /// Runs once per component lifetime. Sorting layer, order and material are copied from the
        /// ball's sprite when one exists so encounter visuals share its render setup; otherwise
        /// layer 0, order 20 and a newly made sprite material are used.
        /// </summary>
        private void CreateRuntimeResources()
        {
            runtimeRoot = new GameObject("Pinball Encounter Runtime");
            SceneManager.MoveGameObjectToScene(runtimeRoot, gameObject.scene);
            SpriteRenderer ballVisual = manager.ball != null
                ? manager.ball.GetComponentInChildren<SpriteRenderer>() : null;
            sortingLayerId = ballVisual != null ? ballVisual.sortingLayerID : 0;
            sortingOrder = ballVisual != null ? ballVisual.sortingOrder : FallbackSortingOrder;
            // The ball's material is only borrowed and is not added to ownedResources, so
            // OnDestroy leaves it alone.
            if (ballVisual != null) spriteMaterial = ballVisual.sharedMaterial;
            if (spriteMaterial == null)
            {
                Shader spriteShader = Shader.Find(SpriteShaderName);
                if (spriteShader == null) spriteShader = Shader.Find(FallbackShaderName);
                spriteMaterial = new Material(spriteShader) { name = "Encounter Sprite Material" };
                ownedResources.Add(spriteMaterial);
            }
            circleSprite = CreateSprite("Encounter Disc", ring: false, square: false);
            ringSprite = CreateSprite("Encounter Ring", ring: true, square: false);
            squareSprite = CreateSprite("Encounter Pixel", ring: false, square: true);
            groundShadowMaterialInstance = CreateGroundShadowMaterial();
            deathGlowMaterialInstance = CreateDeathGlowMaterial(0f,
                "Encounter Death Particle Glow Material");
            deathRingGlowMaterialInstance = CreateDeathGlowMaterial(
                RingInnerRadius,
                "Encounter Death Ring Glow Material");
            // Zero bounciness with moderate friction is given to every enemy body through
            // EnemyMaterial.
            enemyMaterial = new PhysicsMaterial2D("Encounter Heavy Bot")
            { friction = EnemyFriction, bounciness = 0f };
            ownedResources.Add(enemyMaterial);
            elitePortal = CreateSpawnPortal("Elite Spawn Circle");
            // Portal 0 becomes the west circle and portal 1 the east circle, matching the sign
            // used by PortalPosition.
            for (int index = 0; index < spawnPortals.Length; index++)
                spawnPortals[index] = CreateSpawnPortal(index == 0 ? "West Spawn Circle" : "East Spawn Circle");
        }
        /// <summary>
        /// Portals start hidden with transparent visuals; UpdateSpawnPortal sets their colours and
        /// scale once they are requested.
        /// </summary>
        private SpawnPortal CreateSpawnPortal(string portalName)
        {
            var go = new GameObject(portalName);
            go.transform.SetParent(runtimeRoot.transform, false);
            var portal = new SpawnPortal { Root = go };
            portal.Fill = CreateVisual(go.transform, "Black Center", circleSprite,
                Vector2.zero, Vector2.one, Color.clear, -4);
            portal.Ring = CreateVisual(go.transform, "Red Outline", ringSprite,
                Vector2.zero, Vector2.one, Color.clear, -3);
            go.SetActive(false);
            return portal;
        }
        /// <summary>
        /// Rasterises a white 64x64 shape with alpha for soft edges: a filled disc, a ring, or a
        /// solid square. Each pixel centre is mapped to -1..1; disc alpha ramps to zero over two
        /// pixels at radius 1, e.g. distance 1 - 1/64 gives (1/64) * 64 / 2 = 0.5.
        /// </summary>
        private Sprite CreateSprite(string spriteName, bool ring, bool square)
        {
            const int resolution = SpriteResolution;
            var texture = new Texture2D(resolution, resolution, TextureFormat.RGBA32, false)
            { name = spriteName + " Texture" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color[resolution * resolution];
            for (int y = 0; y < resolution; y++)
            {
                for (int x = 0; x < resolution; x++)
                {
                    var point = new Vector2((x + .5f) / resolution * 2f - 1f,
                        (y + .5f) / resolution * 2f - 1f);
                    float distance = point.magnitude;
                    float alpha = square
                        ? 1f
                        : Mathf.Clamp01((1f - distance) * resolution / PixelAntialiasWidth);
                    // The ring also fades out inward across the same two-pixel band around radius
                    // 0.78, leaving a hollow centre.
                    if (ring) alpha *= Mathf.Clamp01((distance - RingInnerRadius) * resolution / PixelAntialiasWidth);
                    pixels[y * resolution + x] = new Color(1f, 1f, 1f, alpha);
                }
            }
            texture.SetPixels(pixels);
            // Uploads without mipmaps and marks the texture no longer readable, which releases its
            // CPU-side pixel copy.
            texture.Apply(false, true);
            // With 64 pixels per unit the sprite spans exactly one world unit and pivots at its
            // centre.
            var sprite = Sprite.Create(texture, new Rect(0f, 0f, resolution, resolution),
                Vector2.one * .5f, SpritePixelsPerUnit);
            sprite.name = spriteName;
            ownedResources.Add(sprite);
            ownedResources.Add(texture);
            return sprite;
        }

        /// <summary>
        /// Clones the serialized shadow material with its inner radius set to 0.78; when none is
        /// assigned the shared sprite material is returned and not added to ownedResources.
        /// </summary>
        private Material CreateGroundShadowMaterial()
        {
            if (groundShadowMaterial == null) return spriteMaterial;
            var material = new Material(groundShadowMaterial)
            { name = "Encounter Ground Shadow Material" };
            material.SetFloat("_InnerRadius", GroundShadowCoreRadius);
            ownedResources.Add(material);
            return material;
        }

        /// <summary>
        /// Prefers a clone of the shadow material, then the soft glow shader, and falls back to the
        /// shared sprite material when neither exists. Only newly made materials are recorded as
        /// owned.
        /// </summary>
        private Material CreateDeathGlowMaterial(float innerRadius, string materialName)
        {
            Material material;
            if (groundShadowMaterial != null)
            {
                material = new Material(groundShadowMaterial) { name = materialName };
            }
            else
            {
                Shader shader = Shader.Find(SoftGlowShaderName);
                if (shader == null) return spriteMaterial;
                material = new Material(shader) { name = materialName };
            }
            material.SetFloat("_InnerRadius", innerRadius);
            ownedResources.Add(material);
            return material;
        }

        private void HideSpawnPortals()
        {
            HideSpawnPortal(elitePortal);
            foreach (SpawnPortal portal in spawnPortals) HideSpawnPortal(portal);
        }

        /// <summary>
        /// Snaps a portal shut with no closing animation or sound, unlike the gradual close in
        /// UpdateSpawnPortal.
        /// </summary>
        private static void HideSpawnPortal(SpawnPortal portal)
        {
            if (portal == null) return;
            portal.Active = false;
            portal.Opening = false;
            portal.Open = 0f;
            portal.Alpha = 0f;
            portal.Root.SetActive(false);
        }

        /// <summary>
        /// Open progress follows the telegraph: with 0.25 seconds left of 0.75, progress is 1 -
        /// 0.25 / 0.75 = 0.667. The elite portal is larger for a boss stage.
        /// </summary>
        private void UpdatePortals(float deltaTime)
        {
            float eliteDiameter = Stage.IsBoss ? BossPortalDiameter : ElitePortalDiameter;
            UpdateSpawnPortal(elitePortal, new Vector2(0f, EliteSpawnY), eliteDiameter,
                !completed && eliteWarning,
                1f - eliteTelegraphRemaining / TelegraphDuration, deltaTime);
            for (int index = 0; index < spawnPortals.Length; index++)
            {
                UpdateSpawnPortal(spawnPortals[index], PortalPosition(index),
                    GruntPortalDiameter, !completed && pendingPortal == index,
                    1f - telegraphRemaining / TelegraphDuration, deltaTime);
            }
        }

        /// <summary>
        /// Small state machine per portal. While requested it opens (Open eased by SmoothStep, so
        /// 0.667 becomes about 0.741) and fades in over 0.18 seconds; when the request ends it
        /// plays the close sound, shrinks Open to zero over 0.4 seconds, then fades out over 0.3
        /// seconds and deactivates.
        /// </summary>
        private void UpdateSpawnPortal(SpawnPortal portal, Vector2 position,
            float diameter, bool requested, float openProgress, float deltaTime)
        {
            if (portal == null) return;
            if (requested)
            {
                if (!portal.Opening)
                {
                    // A portal requested again while still closing keeps its current size and
                    // alpha, so it reopens without popping back to zero.
                    if (!portal.Active)
                    {
                        portal.Open = 0f;
                        portal.Alpha = 0f;
                    }
                    portal.Diameter = diameter;
                    portal.Root.transform.position = position;
                    portal.Active = true;
                    portal.Opening = true;
                    PinballAudio.Play(PinballSound.EnemyPortalOpen);
                }
                portal.Open = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(openProgress));
                portal.Alpha = Mathf.MoveTowards(portal.Alpha, 1f, deltaTime / PortalFadeInSeconds);
            }
            else if (portal.Opening)
            {
                portal.Opening = false;
                PinballAudio.Play(PinballSound.EnemyPortalClose);
            }
            if (!portal.Opening && portal.Active)
            {
                portal.Open = Mathf.MoveTowards(portal.Open, 0f, deltaTime / PortalCloseSeconds);
                if (portal.Open <= 0f)
                {
                    portal.Alpha = Mathf.MoveTowards(portal.Alpha, 0f, deltaTime / PortalFadeOutSeconds);
                    if (portal.Alpha <= 0f) portal.Active = false;
                }
            }
            if (!portal.Active)
            {
                if (portal.Root.activeSelf) portal.Root.SetActive(false);
                return;
            }
            if (!portal.Root.activeSelf) portal.Root.SetActive(true);
            // Scale runs from 12% to 100% of the diameter; a 1.2 grunt portal starts at 0.144
            // units wide.
            portal.Root.transform.localScale = Vector3.one * portal.Diameter *
                Mathf.Lerp(PortalStartScale, 1f, portal.Open);
            Color ring = PortalRed;
            ring.a = portal.Alpha;
            portal.Ring.color = ring;
            portal.Fill.color = new Color(0f, 0f, 0f, portal.Alpha);
        }

        /// <summary>
        /// Shows a floating damage number, borrowing the score text font and doing nothing without
        /// it. Up to 16 labels are pooled: a hidden one is reused first, a new one is made while
        /// under the cap, and otherwise the round-robin slot is overwritten.
        /// </summary>
        internal void ShowDamage(Vector2 position, int damage, bool critical = false, bool returned = false)
        {
            if (runtimeRoot == null || manager == null || manager.scoreText == null || manager.scoreText.font == null) return;
            DamageEffect effect = null;
            foreach (DamageEffect candidate in damageEffects) if (!candidate.Root.activeSelf) { effect = candidate; break; }
            if (effect == null && damageEffects.Count < MaximumDamageEffects)
            {
                var go = new GameObject("Damage Number");
                go.transform.SetParent(runtimeRoot.transform, false);
                var label = go.AddComponent<TextMeshPro>();
                label.font = manager.scoreText.font; label.fontSize = DamageFontSize;
                label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.rectTransform.sizeDelta = new Vector2(DamageTextWidth, DamageTextHeight);
                Renderer renderer = label.GetComponent<Renderer>();
                // Order +8 draws the numbers above every other encounter visual made here.
                renderer.sortingLayerID = sortingLayerId; renderer.sortingOrder = sortingOrder + 8;
                effect = new DamageEffect { Root = go, Label = label };
                damageEffects.Add(effect);
            }
            if (effect == null) effect = damageEffects[nextDamageEffect];
            nextDamageEffect = (nextDamageEffect + 1) % MaximumDamageEffects;
            effect.Elapsed = 0f;
            // Critical wins over returned when both flags are set.
            effect.Color = critical ? Amber : returned ? Violet : Color.white;
            effect.Origin = position + Vector2.up * DamageTextStartY;
            effect.Label.text = damage.ToString();
            effect.Label.color = effect.Color;
            effect.Label.fontStyle = critical ? FontStyles.Bold : FontStyles.Normal;
            effect.Root.transform.position = new Vector3(effect.Origin.x, effect.Origin.y, DamageTextDepth);
            effect.Root.SetActive(true);
        }

        /// <summary>
        /// Over 0.75 seconds each number rises 0.75 units, swells to 1.12 scale at the midpoint,
        /// and fades by SmoothStep before hiding itself for reuse.
        /// </summary>
        private void UpdateDamageEffects(float deltaTime)
        {
            foreach (DamageEffect effect in damageEffects)
            {
                if (!effect.Root.activeSelf) continue;
                effect.Elapsed += deltaTime;
                float progress = Mathf.Clamp01(effect.Elapsed / DamageEffectDuration);
                Vector2 position = effect.Origin + Vector2.up * (DamageTextRise * progress);
                effect.Root.transform.position = new Vector3(position.x, position.y, DamageTextDepth);
                effect.Root.transform.localScale = Vector3.one *
                    (1f + Mathf.Sin(progress * Mathf.PI) * DamagePopAmount);
                Color color = effect.Color;
                color.a = 1f - Mathf.SmoothStep(0f, 1f, progress);
                effect.Label.color = color;
                if (progress >= 1f) effect.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Starts a crimson burst at a kill position from a pool of six. The round-robin index
        /// advances only when all six are busy, so the oldest slot in that order is restarted.
        /// </summary>
        private void CreateDeathEffect(Vector2 position)
        {
            DeathEffect effect = null;
            foreach (DeathEffect candidate in deathEffects)
                if (!candidate.Root.activeSelf) { effect = candidate; break; }
            if (effect == null && deathEffects.Count < MaximumDeathEffects)
            {
                var go = new GameObject("Bot Disintegration");
                go.transform.SetParent(runtimeRoot.transform, false);
                effect = new DeathEffect
                {
                    Root = go,
                    Rings = new SpriteRenderer[DeathRingCount],
                    Shards = new SpriteRenderer[DeathShardCount],
                    ShardGlows = new SpriteRenderer[DeathShardCount],
                    Velocities = new Vector2[DeathShardCount]
                };
                for (int index = 0; index < DeathRingCount; index++)
                {
                    // Ring 0 is the soft glow ring using the glow material; ring 1 is the solid
                    // core ring drawn with the shared sprite material.
                    Color ringColor = index == 0 ? DeathRingGlowColor : DeathRingCoreColor;
                    SpriteRenderer ring = CreateVisual(go.transform, "Crimson Impact Ring",
                        ringSprite, Vector2.zero, Vector2.one * DeathInitialScale, ringColor, 5);
                    if (index == 0) ring.sharedMaterial = deathRingGlowMaterialInstance;
                    effect.Rings[index] = ring;
                }
                for (int index = 0; index < DeathShardCount; index++)
                {
                    SpriteRenderer shardGlow = CreateVisual(go.transform,
                        "Crimson Particle Glow", circleSprite, Vector2.zero,
                        Vector2.one * DeathShardSize * DeathParticleGlowScale,
                        DeathParticleGlowColor, 6);
                    shardGlow.sharedMaterial = deathGlowMaterialInstance;
                    effect.ShardGlows[index] = shardGlow;
                    effect.Shards[index] = CreateVisual(go.transform,
                        "Crimson Spark", circleSprite, Vector2.zero, Vector2.one * DeathShardSize,
                        DeathParticleCoreColor, 7);
                }
                deathEffects.Add(effect);
            }
            if (effect == null) { effect = deathEffects[nextDeathEffect]; nextDeathEffect = (nextDeathEffect + 1) % MaximumDeathEffects; }
            effect.Elapsed = 0f;
            effect.Root.transform.position = position;
            effect.Root.SetActive(true);
            // Shards are spread evenly from a random base angle, 360 / 14, about 25.7 degrees
            // apart, each with up to 8 degrees of jitter and a speed between 1.5 and 4 units per
            // second.
            float baseAngle = UnityEngine.Random.Range(0f, DegreesPerCircle);
            for (int index = 0; index < effect.Shards.Length; index++)
            {
                float angle = (baseAngle + index * DegreesPerCircle / DeathShardCount + UnityEngine.Random.Range(-8f, 8f)) * Mathf.Deg2Rad;
                effect.Velocities[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * UnityEngine.Random.Range(MinimumShardSpeed, MaximumShardSpeed);
                float scale = DeathShardSize * UnityEngine.Random.Range(MinimumDeathParticleScale,
                    MaximumDeathParticleScale);
                SpriteRenderer shardGlow = effect.ShardGlows[index];
                shardGlow.transform.localPosition = Vector3.zero;
                shardGlow.transform.localScale = Vector3.one *
                    (scale * DeathParticleGlowScale);
                shardGlow.color = DeathParticleGlowColor;
                SpriteRenderer shard = effect.Shards[index];
                shard.transform.localPosition = Vector3.zero;
                shard.transform.localScale = Vector3.one * scale;
                shard.color = DeathParticleCoreColor;
            }
            for (int index = 0; index < effect.Rings.Length; index++)
            {
                SpriteRenderer ring = effect.Rings[index];
                ring.transform.localPosition = Vector3.zero;
                ring.transform.localScale = Vector3.one * DeathInitialScale;
                ring.color = index == 0 ? DeathRingGlowColor : DeathRingCoreColor;
            }
        }

        /// <summary>
        /// Each burst lasts 0.65 seconds: the glow ring grows from 0.3 to 1.7 and the core ring to
        /// 1.105, both fading linearly, while shards fly on a ballistic path.
        /// </summary>
        private void UpdateDeathEffects(float deltaTime)
        {
            foreach (DeathEffect effect in deathEffects)
            {
                if (!effect.Root.activeSelf) continue;
                effect.Elapsed += deltaTime;
                float progress = Mathf.Clamp01(effect.Elapsed / DeathDuration);
                for (int index = 0; index < effect.Rings.Length; index++)
                {
                    SpriteRenderer ring = effect.Rings[index];
                    float endScale = index == 0 ? DeathExpansion :
                        1.105f;
                    ring.transform.localScale = Vector3.one * Mathf.Lerp(
                        DeathInitialScale, endScale, progress);
                    Color ringColor = index == 0 ? DeathRingGlowColor : DeathRingCoreColor;
                    ringColor.a *= (1f - progress);
                    ring.color = ringColor;
                }
                for (int index = 0; index < effect.Shards.Length; index++)
                {
                    float t = effect.Elapsed;
                    // Position is v*t minus half gravity times t squared; at t = 0.65 that gravity
                    // drop is 4.8 * 0.4225 * 0.5, about 1.01 units.
                    Vector2 position = effect.Velocities[index] * t + Vector2.down * (DeathGravity * t * t * .5f);
                    SpriteRenderer shardGlow = effect.ShardGlows[index];
                    shardGlow.transform.localPosition = position;
                    // Even and odd shards spin one full turn in opposite directions over the
                    // burst.
                    shardGlow.transform.localRotation = Quaternion.Euler(0f, 0f, progress * DegreesPerCircle * (index % 2 == 0 ? 1f : -1f));
                    Color glowColor = DeathParticleGlowColor;
                    glowColor.a *= (1f - progress); shardGlow.color = glowColor;
                    SpriteRenderer shard = effect.Shards[index];
                    shard.transform.localPosition = position;
                    shard.transform.localRotation = shardGlow.transform.localRotation;
                    Color coreColor = DeathParticleCoreColor;
                    coreColor.a *= (1f - progress); shard.color = coreColor;
                }
                if (progress >= 1f) effect.Root.SetActive(false);
            }
        }

        /// <summary>
        /// Grunts starting with less than 60 health use the easy sprite; 60 or more use the armored
        /// one.
        /// </summary>
        internal Sprite GetGruntSprite(int startingHealth)
        {
            return startingHealth < 60
                ? easyEnemySprite
                : armoredEnemySprite;
        }

        internal Sprite GetEliteSprite(bool isBoss)
        {
            return isBoss ? finalBossSprite : easierBossSprite;
        }

        public int WaveNumber { get { return StageNumber; } }
        public string StageTitle { get { return Stage.Title; } }
        public string StageInstruction { get { return Stage.Instruction; } }
        public int StageDefeatedCount { get; private set; }
        public int StageEnemyCount { get { return Stage.EnemyCount; } }
        public int DefeatedCount { get; private set; }
        public int TotalEnemies { get { return PinballStageDefinition.TotalEnemyCount; } }
        public int ActiveEnemyCount { get { return enemies.Count + elites.Count; } }
        public IReadOnlyList<PinballElite> Elites { get { return elites; } }
        /// <summary>
        /// Example outputs: "STAGE 2/5  BOTS 3/10 / ELITE 40" with an elite alive, "... / INCOMING"
        /// while it is telegraphed, and "STAGE 2 CLEAR" once completed. Only the first elite's
        /// health is shown; a wave spawns at most one.
        /// </summary>
        public string StatusText
        {
            get
            {
                return completed
                    ? $"STAGE {StageNumber} CLEAR"
                    : $"STAGE {StageNumber}/{StageCount}  " +
                        $"BOTS {StageDefeatedCount}/{StageEnemyCount}" +
                    (elites.Count > 0
                        ? $" / {(Stage.IsBoss ? "BOSS" : "ELITE")} {elites[0].RemainingHealth}"
                        : eliteWarning ? " / INCOMING" : string.Empty);
            }
        }
        /// <summary>
        /// Looked up by StageNumber on every access, so it always reflects the current stage
        /// without caching.
        /// </summary>
        private PinballStageDefinition Stage { get { return PinballStageDefinition.Get(StageNumber); } }
        /// <summary>
        /// True only while this component and the manager are enabled, the manager reports the
        /// encounter active, the session is the one this encounter was reset for, and the stage is
        /// not completed.
        /// </summary>
        internal bool GameplayActive { get { return isActiveAndEnabled && manager != null && manager.isActiveAndEnabled && manager.EncounterActive && observedSessionNumber == manager.SessionNumber && !completed; } }
        internal IReadOnlyList<PinballEnemy> Enemies { get { return enemies; } }
        internal PinballGameManager Manager { get { return manager; } }
        internal Sprite CircleSprite { get { return circleSprite; } }
        internal Sprite GroundShadowSprite { get { return squareSprite; } }
        internal Material GroundShadowMaterial { get { return groundShadowMaterialInstance; } }
        internal Sprite RingSprite { get { return ringSprite; } }
        internal Sprite SquareSprite { get { return squareSprite; } }
        internal PhysicsMaterial2D EnemyMaterial { get { return enemyMaterial; } }
        /// <summary>
        /// Falls back to 1 when the manager or its combat object is missing, so speeds stay
        /// unscaled.
        /// </summary>
        internal float EnemySpeedMultiplier { get { return manager != null && manager.Combat != null ? manager.Combat.EnemySpeedMultiplier : 1f; } }
        internal float ProjectileSpeedMultiplier { get { return manager != null && manager.Combat != null ? manager.Combat.ProjectileSpeedMultiplier : 1f; } }

        [Header("Imported enemy sprites")]
        [SerializeField] private Sprite easyEnemySprite;
        [SerializeField] private Sprite armoredEnemySprite;
        [SerializeField] private Sprite easierBossSprite;
        [SerializeField] private Sprite finalBossSprite;

        [SerializeField]
        [Tooltip("Material that applies a solid radial fill to the enemy and boss ground ovals.")]
        private Material groundShadowMaterial;

        /// <summary>
        /// Pre-sized to the active limit of six; the list itself can still grow.
        /// </summary>
        private readonly List<PinballEnemy> enemies = new List<PinballEnemy>(ActiveEnemyLimit);
        private readonly List<PinballElite> elites = new List<PinballElite>(1);
        private readonly List<PinballProjectile> projectiles = new List<PinballProjectile>();
        private readonly List<DeathEffect> deathEffects = new List<DeathEffect>(MaximumDeathEffects);
        private readonly List<DamageEffect> damageEffects = new List<DamageEffect>(MaximumDamageEffects);
        /// <summary>
        /// Shared buffer for spawn overlap queries; a full buffer makes SpawnPositionIsClear report
        /// blocked.
        /// </summary>
        private readonly Collider2D[] spawnOverlaps = new Collider2D[SpawnOverlapCapacity];
        private readonly List<UnityEngine.Object> ownedResources = new List<UnityEngine.Object>();
        private readonly SpawnPortal[] spawnPortals = new SpawnPortal[2];
        private PinballGameManager manager;
        private GameObject runtimeRoot;
        private Sprite circleSprite, ringSprite, squareSprite;
        private Material groundShadowMaterialInstance;
        private Material deathGlowMaterialInstance;
        private Material deathRingGlowMaterialInstance;
        private Material spriteMaterial;
        private PhysicsMaterial2D enemyMaterial;
        /// <summary>
        /// Copied from the ball's renderer in CreateRuntimeResources; every encounter visual's
        /// order is an offset from sortingOrder.
        /// </summary>
        private int sortingLayerId, sortingOrder;
        /// <summary>
        /// spawnedThisWave resets each stage while spawnedTotal carries across stages and drives
        /// portal alternation.
        /// </summary>
        private int spawnedThisWave, spawnedTotal;
        private float spawnTimer, telegraphRemaining;
        private bool completed;
        /// <summary>
        /// -1 means no session has been observed yet.
        /// </summary>
        private int observedSessionNumber = -1;
        /// <summary>
        /// Index of the portal currently telegraphing a grunt, or -1 when none is pending.
        /// </summary>
        private int pendingPortal = -1;
        public int StageNumber { get; private set; } = 1;

        /// <summary>
        /// Animation state of one spawn circle: Open drives scale, Alpha drives colour, Active
        /// means visible, Opening means still requested.
        /// </summary>
        private sealed class SpawnPortal
        {
            internal GameObject Root;
            internal SpriteRenderer Fill;
            internal SpriteRenderer Ring;
            internal float Diameter;
            internal float Open;
            internal float Alpha;
            internal bool Active;
            internal bool Opening;
        }

        private sealed class DeathEffect
        {
            /// <summary>
            /// Velocities holds one launch velocity per shard, matching the Shards and ShardGlows
            /// arrays by index.
            /// </summary>
            internal GameObject Root; internal SpriteRenderer[] Rings, Shards, ShardGlows; internal Vector2[] Velocities; internal float Elapsed;
        }
        /// <summary>
        /// Seconds left on the elite telegraph; only counts down while eliteWarning is set.
        /// </summary>
        private float eliteTelegraphRemaining;
        private PinballEncounter.SpawnPortal elitePortal;
        private bool eliteWarning;
        private bool eliteSpawnedThisWave;
        /// <summary>
        /// Round-robin slots used once a pool is full; both wrap with the modulo of their pool
        /// size.
        /// </summary>
        private int nextDeathEffect;
        private int nextDamageEffect;

        private sealed class DamageEffect
        {
            /// <summary>
            /// Color keeps the chosen tint so each frame can reapply it with a fading alpha.
            /// </summary>
            internal GameObject Root; internal TextMeshPro Label; internal UnityEngine.Color Color; internal Vector2 Origin; internal float Elapsed;
        }
        /// <summary>
        /// Alpha channels here are multiplied by the fade factor, so glow colours stay partly
        /// transparent at full strength.
        /// </summary>
        private static readonly Color DeathParticleGlowColor = new Color(1f, 0.015f, .035f, .38f);
        private static readonly Color DeathParticleCoreColor = new Color(1f, .1f, .14f, 1f);
        private static readonly Color DeathRingGlowColor = new Color(1f, .01f, .035f, .45f);
        private static readonly Color DeathRingCoreColor = new Color(1f, .04f, .08f, 1f);
        private static readonly Color PortalRed = new Color(1f, .08f, .10f, 1f);
        private static readonly Color Amber = new Color(1f, .68f, .18f, 1f);
        private static readonly Color Violet = new Color(.61f, .28f, 1f, 1f);
        /// <summary>
        /// Distances are in world units and durations in seconds.
        /// </summary>
        private const float EnemyFriction = .45f, FirstSpawnDelay = 2.4f,
            TelegraphDuration = .75f, PortalHorizontalPosition = 1.25f,
            PortalClearance = .65f, DeathDuration = .65f;
        public const int StageCount = 5;
        private const int EliteSpawnAfterGrunts = 2;
        /// <summary>
        /// The elite spawns at x = 0 and this height, and the two radii are the body sizes used for
        /// spawn clearance checks.
        /// </summary>
        private const float EliteSpawnY = 7.2f, EliteClearance = .65f,
            EliteBodyRadius = .55f, EnemyBodyRadius = .38f;
        private const int ActiveEnemyLimit = 6;
        private const int SpawnOverlapCapacity = 16;
        private const int MaximumDeathEffects = 6;
        private const int MaximumDamageEffects = 16;
        private const float DamageEffectDuration = .75f;
        private const float DamageFontSize = 3.2f, CriticalFontSize = 3.5f;
        private const float DamageTextRise = .75f, DamageTextStartY = .5f;
        private const float DamageTextDepth = -.15f;
        private const float DamageTextWidth = 2f, DamageTextHeight = .55f;
        private const float DeathGravity = 4.8f;
        private const float MinimumShardSpeed = 1.5f, MaximumShardSpeed = 4f;
        private const int DeathRingCount = 2;
        private const int SpriteResolution = 64;
        private const float SpritePixelsPerUnit = 64f;
        private const float GroundShadowCoreRadius = .78f;
        /// <summary>
        /// Portal diameters are world units; PortalStartScale is the fraction of diameter a portal
        /// shows when fully closed.
        /// </summary>
        private const float GruntPortalDiameter = 1.2f, ElitePortalDiameter = 1.8f,
            BossPortalDiameter = 2.3f, PortalStartScale = .12f,
            PortalFadeInSeconds = .18f, PortalCloseSeconds = .4f,
            PortalFadeOutSeconds = .3f;
        /// <summary>
        /// Death ring scales run from DeathInitialScale toward DeathExpansion; shard scales pick a
        /// random multiplier in the given range.
        /// </summary>
        private const float DeathExpansion = 1.7f, DeathInitialScale = .3f,
            DeathShardSize = .12f, DeathParticleGlowScale = 3.2f,
            MinimumDeathParticleScale = .75f, MaximumDeathParticleScale = 1.4f,
            DegreesPerCircle = 360f;
        private const int DeathShardCount = 14;
        /// <summary>
        /// Shared by the ring sprite's hollow edge and the ring glow material's inner radius, so
        /// both line up.
        /// </summary>
        private const float RingInnerRadius = .78f;
        private const float PixelAntialiasWidth = 2f;
        private const int FallbackSortingOrder = 20;
        private const string SpriteShaderName = "Universal Render Pipeline/2D/Sprite-Unlit-Default";
        private const string FallbackShaderName = "Sprites/Default";
        private const string SoftGlowShaderName = "Pinball/SoftGlow";
        private const float DamagePopAmount = .12f;
    }
}
