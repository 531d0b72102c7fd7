using System.IO;
using System.Linq;
using System.Reflection;
using PinballExample;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PinballPrototype.Tests
{
    /// <summary>Issue 4: the main menu and the audio hub, played through the example's scenes and commands.</summary>
    public sealed class MenuTests : HostTest
    {
        private const string VolumeKey = "CrimsonRebound.AudioVolume";

        public MenuTests() => host = Host.Start();

        private static string Scene => SceneManager.GetActiveScene().name;

        private static int Count(string objectName) =>
            Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None).Count(g => g.name == objectName);

        [Fact]
        public void MainMenuPanelVolumeLogoPlayAndQuit()
        {
            // Controls opens the panel and Close hides it.
            Assert.DoesNotContain("Controls Title", Run("show"));
            Assert.Contains("Controls Title: CONTROLS", Run("click Controls", "show"));
            Assert.DoesNotContain("Controls Title", Run("click Close", "show"));

            // The logo pulses by up to 1.5% around its authored size.
            Transform logo = GameObject.Find("Title Logo").transform;
            float scale = logo.localScale.x;
            Run("wait 1");
            Assert.NotEqual(scale, logo.localScale.x);
            Assert.InRange(logo.localScale.x, 0.985f, 1.015f);

            // The slider sets the volume and stores it.
            Run("slide Volume 0.3");
            Assert.Equal(0.3f, AudioListener.volume, 3);
            Assert.Equal(0.3f, PlayerPrefs.GetFloat(VolumeKey, 1f), 3);

            // Play fades to black over 1.1 s, a second click adds nothing, then the game loads.
            Run("click Play", "wait 0.5", "click Play");
            Assert.Equal(Scenes.MainMenu, Scene);
            Assert.Equal(1, Count("Scene Fade Overlay"));
            Assert.InRange(GameObject.Find("Black").GetComponent<Image>().color.a, 0.2f, 0.8f);
            Run("wait 0.7");
            Assert.Equal(Scenes.Game, Scene);
            Assert.Single(Object.FindObjectsByType<PinballGameManager>(FindObjectsSortMode.None));

            // The next start (settings read afresh) shows the stored volume.
            EngineHost.Reset();
            AudioListener.volume = 1f;
            typeof(PinballAudioSettings).GetField("initialized", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            host = Host.Start();
            Assert.Equal(0.3f, GameObject.Find("Volume").GetComponent<Slider>().value, 3);

            // Quit ends the run.
            string output = Run("click Quit", "show");
            Assert.Contains("Application.Quit", output);
            Assert.DoesNotContain("scene", output);
            Assert.False(host.Running);
            Assert.Equal(0, EngineHost.ErrorCount);
            AudioListener.volume = 1f;
        }

        [Fact]
        public void AudioHubPlaysMenuUiAndStageSoundsAndSurvivesTheSceneChange()
        {
            // Menu music and menu wind on the menu; every Button and Slider has its UI sound.
            Assert.Equal("sounds: menuWindLoop, menuMusic", Run("sounds").Trim());
            Assert.All(Object.FindObjectsByType<Selectable>(FindObjectsInactive.Include, FindObjectsSortMode.None),
                selectable => Assert.NotNull(selectable.GetComponent<PinballUiSound>()));

            // Hover, click, back ("close"), slider tick and play ("play") sounds.
            Assert.Equal("sounds: uiHover", Run("hover Quit", "sounds").Trim());
            Assert.Equal("sounds: uiHover, uiClick", Run("wait 0.1", "click Controls", "sounds").Trim());
            Assert.Equal("sounds: uiHover, uiBack", Run("wait 0.1", "click Close", "sounds").Trim());
            Assert.Equal("sounds: uiSliderTick", Run("wait 0.1", "slide Volume 0.8", "sounds").Trim());

            // A slot's cooldown stops a rapid repeat.
            Assert.True(PinballAudio.Play(PinballSound.CrateHit));
            Assert.False(PinballAudio.Play(PinballSound.CrateHit));
            Run("wait 0.1");
            Assert.True(PinballAudio.Play(PinballSound.CrateHit));
            Run("sounds");

            // The menu's hub survives into the game, whose own hub destroys itself; stage music and gameplay wind play.
            PinballAudio hub = PinballAudio.Instance;
            string sounds = Run("click Play", "wait 1.3", "sounds");
            Assert.Equal(Scenes.Game, Scene);
            Assert.Same(hub, PinballAudio.Instance);
            Assert.Single(Object.FindObjectsByType<PinballAudio>(FindObjectsSortMode.None));
            Assert.StartsWith("sounds: uiHover, uiPlay, gameplayWindLoop, stageMusic1", sounds);
            Assert.Equal(0, EngineHost.ErrorCount);
            AudioListener.volume = 1f;
        }
    }
}
