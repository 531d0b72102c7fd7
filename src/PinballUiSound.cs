/*
 * Plays UI sounds for a Button or Slider on the same GameObject. Interactable buttons play UiHover
 * on pointer enter or select, a click picks a cue from the object's name, and slider changes play
 * a throttled tick. Awake caches the components, so listeners are only wired for those found.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PinballPrototype
{
    [DisallowMultipleComponent]
    public sealed class PinballUiSound : MonoBehaviour, IPointerEnterHandler, ISelectHandler
    {
        private const float SliderTickCooldown = 0.06f;
        /// <summary>
        /// Select sounds stay silent until half a second of unscaled time has passed since startup.
        /// </summary>
        private const float SelectSoundDelaySeconds = 0.5f;

        private Button button;
        private Slider slider;
        private float nextSliderTick;

        private void Awake()
        {
            button = GetComponent<Button>();
            slider = GetComponent<Slider>();
        }

        private void OnEnable()
        {
            // Adding here and removing in OnDisable keeps a disable/enable cycle from registering
            // handlers twice.
            if (button != null)
                button.onClick.AddListener(HandleClick);
            if (slider != null)
                slider.onValueChanged.AddListener(HandleSlider);
        }

        private void OnDisable()
        {
            if (button != null)
                button.onClick.RemoveListener(HandleClick);
            if (slider != null)
                slider.onValueChanged.RemoveListener(HandleSlider);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (button != null && button.IsInteractable())
                PinballAudio.Play(PinballSound.UiHover);
        }

        public void OnSelect(BaseEventData eventData)
        {
            if (button != null && button.IsInteractable() && Time.unscaledTime > SelectSoundDelaySeconds)
                PinballAudio.Play(PinballSound.UiHover);
        }

        private void HandleClick()
        {
            // Case-insensitive substring checks run in order, so "PlayBackButton" matches "back"
            // and plays UiBack, not UiPlay.
            string name = this.name.ToLowerInvariant();
            if (name.Contains("close") || name.Contains("back") || name.Contains("quit"))
                PinballAudio.Play(PinballSound.UiBack);
            else if (name.Contains("play"))
                PinballAudio.Play(PinballSound.UiPlay);
            else
                PinballAudio.Play(PinballSound.UiClick);
        }

        private void HandleSlider(float _)
        {
            // With the 0.06 s cooldown, a drag changing the value every frame at 60 fps ticks
            // about every fourth change.
            if (Time.unscaledTime < nextSliderTick) return;
            nextSliderTick = Time.unscaledTime + SliderTickCooldown;
            PinballAudio.Play(PinballSound.UiSliderTick);
        }
    }
}
