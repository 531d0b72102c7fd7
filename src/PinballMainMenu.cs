/*
 * Connects the scene's menu controls to game actions. Awake initialises audio settings, seeds the
 * slider from AudioListener.volume without triggering its callback, hides the controls panel and
 * attaches listeners to the slider and the four buttons; OnDestroy detaches them. Update pulses
 * the logo's scale, and PlayGame starts a single fade-and-load coroutine into the gameplay scene.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// Wires the authored main menu controls to the game. The title logo,
    /// volume slider, controls panel and buttons are authored in the
    /// main-menu scene. This script only wires up their behavior.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PinballMainMenu : MonoBehaviour
    {
        /// <summary>
        /// Loaded by name, so it must match the gameplay scene's name in the build.
        /// </summary>
        private const string GameplaySceneName = "PinballPrototype";
        /// <summary>
        /// A speed of 0.7 radians per second gives a pulse period of about 9 seconds, and the
        /// amplitude scales the logo by ±1.5%.
        /// </summary>
        private const float LogoPulseSpeed = 0.7f;
        private const float LogoPulseAmplitude = 0.015f;

        [Header("Main Menu Controls")]
        [Tooltip("Authored Play button that loads the PinballPrototype scene.")]
        [SerializeField] private Button playButton;
        [Tooltip("Authored Quit button that exits the application.")]
        [SerializeField] private Button quitButton;
        [Tooltip("Authored volume slider, configured from and bound to the global audio volume.")]
        [SerializeField] private Slider volumeSlider;
        [Tooltip("Authored Controls button that opens the controls panel.")]
        [SerializeField] private Button controlsButton;
        [Tooltip("Authored close button inside the controls panel.")]
        [SerializeField] private Button closeControlsButton;
        [Tooltip("Authored controls panel; kept inactive until Controls is pressed.")]
        [SerializeField] private GameObject controlsPanel;
        [Tooltip("Authored main-menu logo artwork to gently pulse.")]
        [SerializeField] private RectTransform titleArtwork;

        /// <summary>
        /// Captured in Awake so each frame's pulse multiplies the authored scale instead of
        /// compounding on the previous frame.
        /// </summary>
        private Vector3 titleArtworkBaseScale;
        /// <summary>
        /// Never cleared, so any further Play presses are ignored while this menu exists.
        /// </summary>
        private bool isLoadingGame;

        private void Awake()
        {
            PinballAudioSettings.Initialize();

            if (titleArtwork != null)
            {
                titleArtworkBaseScale = titleArtwork.localScale;
            }

            if (volumeSlider != null)
            {
                // Setting the value without notifying avoids calling SetVolume during setup.
                volumeSlider.SetValueWithoutNotify(AudioListener.volume);
                volumeSlider.onValueChanged.AddListener(PinballAudioSettings.SetVolume);
            }
            if (playButton != null)
            {
                playButton.onClick.AddListener(PlayGame);
            }
            if (quitButton != null)
            {
                quitButton.onClick.AddListener(QuitGame);
            }
            if (controlsPanel != null)
            {
                // The panel starts hidden regardless of how it was saved in the scene.
                controlsPanel.SetActive(false);
            }
            if (controlsButton != null)
            {
                controlsButton.onClick.AddListener(ShowControls);
            }
            if (closeControlsButton != null)
            {
                closeControlsButton.onClick.AddListener(HideControls);
            }
        }

        private void Update()
        {
            if (titleArtwork == null)
            {
                return;
            }

            // Unscaled time keeps the pulse moving when Time.timeScale is zero.
            float pulse = Mathf.Sin(Time.unscaledTime * LogoPulseSpeed) * LogoPulseAmplitude;
            titleArtwork.localScale = titleArtworkBaseScale * (1f + pulse);
        }

        private void OnDestroy()
        {
            if (volumeSlider != null)
            {
                volumeSlider.onValueChanged.RemoveListener(PinballAudioSettings.SetVolume);
            }
            if (playButton != null) playButton.onClick.RemoveListener(PlayGame);
            if (quitButton != null) quitButton.onClick.RemoveListener(QuitGame);
            if (controlsButton != null) controlsButton.onClick.RemoveListener(ShowControls);
            if (closeControlsButton != null) closeControlsButton.onClick.RemoveListener(HideControls);
        }

        public void PlayGame()
        {
            if (isLoadingGame)
            {
                return;
            }
            isLoadingGame = true;
            StartCoroutine(PinballSceneFade.FadeOutAndLoad(GameplaySceneName));
        }

        public void ShowControls()
        {
            if (controlsPanel != null)
            {
                controlsPanel.SetActive(true);
            }
        }

        public void HideControls()
        {
            if (controlsPanel != null)
            {
                controlsPanel.SetActive(false);
            }
        }

        public void QuitGame()
        {
            // Application.Quit has no effect inside the editor.
            Application.Quit();
        }
    }
}
