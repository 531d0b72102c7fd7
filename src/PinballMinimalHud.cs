/*
 * Drives a minimal dash HUD. Awake hides the legacy background and glow images, sets up the single
 * charge icon, and applies label visibility once. Each Update then tints that icon from an empty
 * colour toward a ready or frenzy colour, in proportion to the combat's dash charge. The title
 * turns the charged colour only while a dash is allowed. The game manager instance is fetched
 * lazily, because it may be null when this component wakes.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    public sealed class PinballMinimalHud : MonoBehaviour
    {
        [Header("Dash UI")]
        [SerializeField]
        [Tooltip("Legacy background image disabled so only the single charge icon is rendered.")]
        private Image chargeBackgroundImage;
        [SerializeField]
        [Tooltip("The single visible authored dash icon; its tint communicates charge without stacked copies.")]
        private Image chargeImage;
        [SerializeField]
        [Tooltip("Legacy glow image disabled to prevent a duplicate, pulsing dash icon.")]
        private Image glowImage;
        [SerializeField]
        [Tooltip("Authored TMP label above the dash icon.")]
        private TMP_Text dashTitle;
        [SerializeField]
        [Tooltip("Authored TMP charge hint below the dash icon.")]
        private TMP_Text chargeHint;
        [SerializeField]
        [Tooltip("The single dash artwork displayed by the charge Image.")]
        private Sprite dashAbilitySprite;
        [SerializeField]
        [Tooltip("Legacy fixed gameplay controls label that is permanently hidden.")]
        private TMP_Text controlsText;

        /// <summary>
        /// EmptyColor is the zero-charge tint and the fallback when no combat exists. ReadyColor
        /// and FrenzyColor are the full-charge targets.
        /// </summary>
        private static readonly Color EmptyColor = new Color(0.2f, 0.2f, 0.24f, 0.9f);
        private static readonly Color ReadyColor = new Color(1f, 0.82f, 0.62f, 1f);
        private static readonly Color FrenzyColor = new Color(1f, 0.38f, 0.13f, 1f);
        private static readonly Color WarmIvory = new Color(1f, 0.88f, 0.73f, 1f);
        private PinballGameManager manager;
        /// <summary>
        /// Set by RefreshTextVisibility, so the label pass in Update runs at most once after Awake.
        /// </summary>
        private bool hasAppliedTextVisibility;

        [Header("Contextual Text")]
        [SerializeField]
        [Tooltip("Authored TMP text references shown during active play.")]
        private TMP_Text[] visibleTextDuringPlay = new TMP_Text[0];
        [SerializeField]
        [Tooltip("Authored TMP references that remain hidden, such as retired status and guide text.")]
        private TMP_Text[] hiddenContextualText = new TMP_Text[0];

        private void Awake()
        {
            manager = PinballGameManager.Instance;
            ConfigureDashImages();
            RefreshTextVisibility();
        }

        private void Update()
        {
            // The singleton may not exist yet during Awake, so the lookup is retried every frame
            // until it succeeds.
            if (manager == null)
            {
                manager = PinballGameManager.Instance;
            }

            // Apply text visibility once, then leave the scene's selected
            // child visibility untouched.
            if (!hasAppliedTextVisibility)
            {
                RefreshTextVisibility();
            }

            RefreshDashIcon();
        }

        private void ConfigureDashImages()
        {
            if (chargeBackgroundImage != null)
            {
                chargeBackgroundImage.enabled = false;
                chargeBackgroundImage.raycastTarget = false;
            }

            if (chargeImage != null)
            {
                if (dashAbilitySprite != null)
                {
                    chargeImage.sprite = dashAbilitySprite;
                }

                // With Simple type and fillAmount fixed at 1, charge is never shown by filling,
                // only by tint. Turning off raycastTarget stops the icon from catching pointer
                // input.
                chargeImage.type = Image.Type.Simple;
                chargeImage.fillAmount = 1f;
                chargeImage.raycastTarget = false;
            }

            if (glowImage != null)
            {
                glowImage.enabled = false;
                glowImage.color = Color.clear;
                glowImage.raycastTarget = false;
            }
        }

        private void RefreshTextVisibility()
        {
            if (visibleTextDuringPlay != null)
            {
                foreach (TMP_Text label in visibleTextDuringPlay)
                {
                    if (label != null)
                    {
                        label.enabled = true;
                    }
                }
            }

            // The activeSelf check skips a redundant SetActive call once the object is already
            // off.
            if (controlsText != null && controlsText.gameObject.activeSelf)
            {
                controlsText.gameObject.SetActive(false);
            }

            if (dashTitle != null)
            {
                dashTitle.enabled = true;
            }

            if (chargeHint != null)
            {
                chargeHint.enabled = true;
            }

            // This list is applied last, so a label that also appears in visibleTextDuringPlay, or
            // that is dashTitle or chargeHint, ends up disabled.
            if (hiddenContextualText != null)
            {
                foreach (TMP_Text label in hiddenContextualText)
                {
                    if (label != null)
                    {
                        label.enabled = false;
                    }
                }
            }

            hasAppliedTextVisibility = true;
        }

        private void RefreshDashIcon()
        {
            // Without the icon the method returns early, so the title colour is not updated
            // either.
            if (chargeImage == null)
            {
                return;
            }

            if (manager == null)
            {
                manager = PinballGameManager.Instance;
            }

            PinballCombat combat = manager != null ? manager.Combat : null;
            // With no manager or no combat, the icon shows the empty tint and the title falls back
            // to warm ivory.
            if (combat == null)
            {
                chargeImage.fillAmount = 1f;
                chargeImage.color = EmptyColor;
                if (dashTitle != null)
                {
                    dashTitle.color = WarmIvory;
                }

                return;
            }

            // Clamping keeps the lerp factor between 0 and 1. For example, a charge of 0.5 outside
            // frenzy lerps Empty to Ready and gives (0.6, 0.51, 0.43, 0.95).
            float charge = Mathf.Clamp01(combat.DashChargeNormalized);
            Color chargedColor = combat.IsFrenzy ? FrenzyColor : ReadyColor;
            chargeImage.fillAmount = 1f;
            chargeImage.color = Color.Lerp(EmptyColor, chargedColor, charge);
            if (dashTitle != null)
            {
                // The title colour depends only on CanDash, not on the charge level, so a partly
                // charged icon can sit beside an ivory title.
                dashTitle.color = combat.CanDash ? chargedColor : WarmIvory;
            }
        }
    }
}
