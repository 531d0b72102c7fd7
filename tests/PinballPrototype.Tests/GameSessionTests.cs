/*
 * Starts a game manager with its encounter and checks the stage-one overview timing into Ready,
 * then checks that an out-of-range volume is clamped before it reaches the listener, the prefs
 * file and PlayerPrefs.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace PinballPrototype.Tests
{
    public class GameSessionTests : EngineTest
    {
        [Fact]
        public void ManagerOpensStageOneWithOverviewThenTurnsReady()
        {
            var managerObject = new GameObject("Pinball Manager");
            // Adding both components while the object is inactive lets them start together when it
            // is activated.
            managerObject.SetActive(false);
            managerObject.AddComponent<PinballGameManager>();
            managerObject.AddComponent<PinballEncounter>();
            managerObject.SetActive(true);
            PinballGameManager manager = managerObject.GetComponent<PinballGameManager>();

            EngineHost.Frame();
            Assert.Equal(PinballGameState.Overview, manager.State);
            Assert.Equal(1, manager.Encounter.StageNumber);
            Assert.Equal(100, manager.DefenseHealth);

            // Reading Overview after 4.7 and Ready after 0.2 more pins the switch between the two
            // waits.
            Frames(4.7f);
            Assert.Equal(PinballGameState.Overview, manager.State);
            Frames(0.2f);
            Assert.Equal(PinballGameState.Ready, manager.State);
            Assert.Equal(0, EngineHost.ErrorCount);
        }

        [Fact]
        public void VolumeIsClampedBeforeItIsStored()
        {
            PinballAudioSettings.SetVolume(1.7f);
            Assert.Equal(1f, AudioListener.volume);
            Assert.Contains("CrimsonRebound.AudioVolume\t1", File.ReadAllText(System.Environment.GetEnvironmentVariable("PINBALL_PREFS")));
            Assert.Equal(1f, PlayerPrefs.GetFloat("CrimsonRebound.AudioVolume", 0f));
        }
    }
}
