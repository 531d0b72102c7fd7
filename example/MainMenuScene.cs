using PinballPrototype;
using UnityEngine;
using UnityEngine.UI;

namespace PinballExample
{
    public static partial class Scenes
    {
        private const string ControlsHelp =
            "A / LEFT ARROW / LEFT MOUSE  -  LEFT FLIPPER\n" +
            "D / RIGHT ARROW / RIGHT MOUSE  -  RIGHT FLIPPER\n" +
            "CLICK THE BALL, PULL DOWN, RELEASE  -  LAUNCH\n" +
            "SPACE  -  DASH\n" +
            "R  -  RESTART THE RUN";

        /// <summary>"MainMenu": camera, the menu canvas (logo, Play, Controls, Quit, volume, controls panel with Close), PinballMainMenu, the audio hub.</summary>
        private static void BuildMainMenu()
        {
            BeginScene("MedievalSharp SDF");
            Camera camera = MainCamera(new Vector3(0f, 0f, -10f));
            camera.orthographic = true;
            AudioHub();

            Sprite buttonArt = Art("Gothic Button", 6f, 2f);
            Canvas canvas = RootCanvas("Main Menu Canvas", 0);
            AddImage(Stretch("Menu Backdrop", canvas.transform), new Color(0.05f, 0.02f, 0.04f, 1f), Art("Menu Backdrop"));
            RectTransform logo = UiRect("Title Logo", canvas.transform, Center, new Vector2(0f, 280f), new Vector2(900f, 300f));
            AddImage(logo, Color.white, Art("Crimson Rebound Logo", 9f, 3f));

            Button play = AddButton("Play", canvas.transform, "PLAY", new Vector2(0f, 60f), new Vector2(420f, 110f), buttonArt);
            Button controls = AddButton("Controls", canvas.transform, "CONTROLS", new Vector2(0f, -70f), new Vector2(420f, 110f), buttonArt);
            Button quit = AddButton("Quit", canvas.transform, "QUIT", new Vector2(0f, -200f), new Vector2(420f, 110f), buttonArt);

            AddText("Volume Label", canvas.transform, "VOLUME", 30f, Center, new Vector2(0f, -300f), new Vector2(400f, 50f));
            RectTransform sliderRect = UiRect("Volume", canvas.transform, Center, new Vector2(0f, -350f), new Vector2(420f, 30f));
            AddImage(Stretch("Background", sliderRect), new Color(0.2f, 0.1f, 0.12f, 1f));
            AddImage(Stretch("Fill", sliderRect), new Color(0.72f, 0.2f, 0.27f, 1f));
            Slider volume = sliderRect.gameObject.AddComponent<Slider>();
            volume.minValue = 0f;
            volume.maxValue = 1f;
            volume.targetGraphic = AddImage(UiRect("Handle", sliderRect, Center, Vector2.zero, new Vector2(30f, 40f)), Color.white);
            sliderRect.gameObject.AddComponent<PinballUiSound>();

            RectTransform panel = UiRect("Controls Panel", canvas.transform, Center, Vector2.zero, new Vector2(1040f, 700f));
            AddImage(panel, Color.white, Art("PopUpBox", 10f, 7f));
            AddText("Controls Title", panel, "CONTROLS", 52f, Center, new Vector2(0f, 248f), new Vector2(900f, 90f));
            AddText("Controls Instructions", panel, ControlsHelp, 28f, Center, new Vector2(0f, -24f), new Vector2(900f, 430f));
            Button close = AddButton("Close", panel, "CLOSE", new Vector2(0f, -300f), new Vector2(360f, 100f), buttonArt);

            PinballMainMenu menu = new GameObject("Main Menu").AddComponent<PinballMainMenu>();
            Set(menu, "playButton", play, "quitButton", quit, "volumeSlider", volume, "controlsButton", controls,
                "closeControlsButton", close, "controlsPanel", panel.gameObject, "titleArtwork", logo);
        }
    }
}
