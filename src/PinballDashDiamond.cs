/*
 * Spawns a pickup that the ball can collect once for dash charge and score. Initialize must run
 * first: it stores the manager and loot director, makes the circle collider a trigger, and builds
 * a nested art hierarchy over one procedurally drawn sprite and material that every diamond
 * shares. While the manager reports an active encounter, Update animates that art and the trigger
 * callbacks feed TryCollect. TryCollect charges the dash, scores, notifies the director and
 * destroys the object.
 */
using UnityEngine;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CircleCollider2D))]
    public sealed class PinballDashDiamond : MonoBehaviour
    {
        static readonly Color CoreColor = new Color(0.30f, 1.00f, 1.00f, 1f);
        const float ColliderRadius = 0.24f;
        const float ArtSize = 0.6f;
        const int SpriteTextureWidth = 64;
        const int SpriteTextureHeight = 96;
        const float SpriteEdgeSoftness = 0.12f;
        /// <summary>
        /// Built on first use and then shared by every instance, so the texture is generated once
        /// rather than per pickup.
        /// </summary>
        static Sprite diamondSprite;
        static Material diamondMaterial;

        /// <summary>
        /// Tries the URP unlit sprite shader, then the built-in sprite shader. Only a material it
        /// creates is cached, so if neither shader exists the caller's fallback is returned and the
        /// lookup is retried on the next call.
        /// </summary>
        static Material GetDiamondMaterial(Material fallback)
        {
            if (diamondMaterial != null) return diamondMaterial;

            Shader shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");
            if (shader == null) return fallback;

            diamondMaterial = new Material(shader) { name = "Dash Diamond Material" };
            return diamondMaterial;
        }

        static Sprite GetDiamondSprite()
        {
            if (diamondSprite != null) return diamondSprite;

            var texture = new Texture2D(SpriteTextureWidth, SpriteTextureHeight, TextureFormat.RGBA32, false)
            {
                name = "Dash Diamond Texture",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            float centerX = SpriteTextureWidth * 0.5f;
            float centerY = SpriteTextureHeight * 0.5f;
            for (int y = 0; y < SpriteTextureHeight; y++)
            {
                for (int x = 0; x < SpriteTextureWidth; x++)
                {
                    float sampleX = x + 0.5f;
                    float sampleY = y + 0.5f;
                    // Normalised L1 distance from the centre: 0 in the middle and 1 on the diamond
                    // outline. Alpha is full up to 0.88 and fades to zero at 1 across the 0.12
                    // softness, so a pixel at 0.94 gets alpha 0.5.
                    float diamondDistance = Mathf.Abs(sampleX - centerX) / centerX
                        + Mathf.Abs(sampleY - centerY) / centerY;
                    float edgeAlpha = Mathf.Clamp01((1f - diamondDistance) / SpriteEdgeSoftness);
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, edgeAlpha));
                }
            }
            texture.Apply();

            // Pixels-per-unit equals the texture height, so the sprite is 1 unit tall and about
            // 0.67 wide. ArtSize later scales that to roughly 0.4 by 0.6.
            diamondSprite = Sprite.Create(texture, new Rect(0f, 0f, SpriteTextureWidth, SpriteTextureHeight),
                new Vector2(0.5f, 0.5f), SpriteTextureHeight);
            diamondSprite.name = "Dash Diamond Sprite";
            return diamondSprite;
        }

        const float BobHeight = 0.035f;
        const float BobRate = 3.0f;
        const float ShinePulseRate = 4.2f;
        const float TurnRate = 2.2f;
        const float DiamondWidthScale = 1.0f;
        const float TurnMinimumWidth = 0.60f;
        const int CollectionScore = 50;
        PinballGameManager manager;
        PinballLootDirector owner;
        Transform animationRoot;
        Transform turnRoot;
        SpriteRenderer coreRenderer;
        SpriteRenderer shineRenderer;
        float age;
        bool needsExit;
        bool collected;

        /// <summary>
        /// Until this runs, manager is null, so Update and TryCollect do nothing.
        /// </summary>
        public void Initialize(PinballGameManager gameManager, PinballLootDirector director, Sprite squareSprite,
            Material sharedMaterial, int sortingLayerId, int sortingOrder)
        {
            manager = gameManager;
            owner = director;
            var circle = GetComponent<CircleCollider2D>();
            circle.isTrigger = true;
            circle.radius = ColliderRadius;

            // If the ball already lies within the trigger radius when the diamond appears,
            // collection is held back until the ball leaves once. This stops a pickup that spawns
            // on the ball from being taken instantly.
            Collider2D ballCollider = manager != null && manager.ball != null ? manager.ball.GetComponent<Collider2D>() : null;
            needsExit = ballCollider != null && Vector2.Distance(transform.position,
                ballCollider.ClosestPoint(transform.position)) <= ColliderRadius;

            var animation = new GameObject("Diamond Art");
            animation.transform.SetParent(transform, false);
            animationRoot = animation.transform;
            var turn = new GameObject("Diamond Turn");
            turn.transform.SetParent(animationRoot, false);
            turnRoot = turn.transform;
            // Update writes this root's scale and position each frame. The spawn animation
            // component sits on animationRoot, one level up.
            turnRoot.localScale = new Vector3(DiamondWidthScale, DiamondWidthScale, 1f);

            var core = new GameObject("Cyan Diamond");
            core.transform.SetParent(turnRoot, false);
            core.transform.localScale = Vector3.one * ArtSize;
            coreRenderer = core.AddComponent<SpriteRenderer>();
            coreRenderer.sprite = GetDiamondSprite();
            coreRenderer.sharedMaterial = GetDiamondMaterial(sharedMaterial);
            coreRenderer.color = CoreColor;
            coreRenderer.sortingLayerID = sortingLayerId;
            coreRenderer.sortingOrder = sortingOrder;

            var shine = new GameObject("White Diamond Shine");
            // Parented to the core so it follows the turn and bob. It is 0.28 of the core's size
            // and one sorting order higher, so it draws on top.
            shine.transform.SetParent(core.transform, false);
            shine.transform.localScale = Vector3.one * 0.28f;
            shineRenderer = shine.AddComponent<SpriteRenderer>();
            shineRenderer.sprite = GetDiamondSprite();
            shineRenderer.sharedMaterial = GetDiamondMaterial(sharedMaterial);
            shineRenderer.color = new Color(1f, 1f, 1f, 0.66f);
            shineRenderer.sortingLayerID = sortingLayerId;
            shineRenderer.sortingOrder = sortingOrder + 1;
            animation.AddComponent<PinballSpawnAnimation>().Play();
            PinballAudio.Play(PinballSound.DiamondDrop);
        }

        bool CanRun => manager != null && manager.EncounterActive;

        void Update()
        {
            // Animation and collection both pause while no encounter is active. turnRoot is null
            // only before Initialize.
            if (!CanRun || turnRoot == null) return;
            age += Time.deltaTime;
            
            // Puts the shared cached sprite back if the core's sprite was changed elsewhere.
            if (coreRenderer.sprite != diamondSprite)
                coreRenderer.sprite = diamondSprite;

            float shinePulse = (Mathf.Sin(age * ShinePulseRate) + 1f) * 0.5f;
            // turn runs from 0 to 1, so the width swings between 60% and 100% to mimic a spin,
            // starting at full width at age 0. The pulse tints the core 18%–60% toward white and
            // sets the shine alpha to 0.28–0.96. The art bobs ±0.035 units.
            float turn = (Mathf.Cos(age * TurnRate) + 1f) * 0.5f;
            float widthScale = Mathf.Lerp(TurnMinimumWidth, DiamondWidthScale, turn);
            turnRoot.localScale = new Vector3(DiamondWidthScale * widthScale, DiamondWidthScale, 1f);
            turnRoot.localPosition = Vector3.up * (Mathf.Sin(age * BobRate) * BobHeight);
            coreRenderer.color = Color.Lerp(CoreColor, Color.white, 0.18f + shinePulse * 0.42f);
            shineRenderer.color = new Color(1f, 1f, 1f, 0.28f + shinePulse * 0.68f);
        }

        bool IsOwnedBall(Collider2D other)
        {
            return manager != null && manager.ball != null && other.attachedRigidbody == manager.ball.Body;
        }

        void OnTriggerEnter2D(Collider2D other)
        {
            if (!IsOwnedBall(other)) return;
            TryCollect(other);
        }

        void OnTriggerStay2D(Collider2D other)
        {
            // TryCollect repeats the ownership check, so calling it without the guard that the
            // enter callback uses is fine.
            TryCollect(other);
        }

        void OnTriggerExit2D(Collider2D other)
        {
            if (IsOwnedBall(other)) needsExit = false;
        }

        void TryCollect(Collider2D other)
        {
            if (collected || needsExit || !CanRun || !IsOwnedBall(other) || manager.Combat == null
                || !manager.ball.IsSimulated)
                return;

            // Set first, and the collider is disabled, so any further enter or stay callbacks
            // return at the guard above.
            collected = true;
            GetComponent<CircleCollider2D>().enabled = false;
            manager.Combat.ChargeDashFromDiamond();
            manager.RegisterBreakableHit(CollectionScore);
            PinballAudio.Play(PinballSound.DiamondCollect);
            if (owner != null) owner.NotifyDiamondCollected(this);
            // Deactivating hides the diamond at once, because Destroy only takes effect at the end
            // of the frame.
            gameObject.SetActive(false);
            Destroy(gameObject);
        }
    }
}
