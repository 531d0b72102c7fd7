/*
 * Drives a loaded scene from text commands. Start registers the scenes, loads one and draws a
 * first frame. Execute then takes one line at a time, splits it into words and passes it to Run,
 * which dispatches to EngineHost for time, keys, mouse and focus. Run can also call helpers that
 * send EventSystem-style events to named buttons and sliders, print visible texts, or list live
 * gameplay objects. A failing command writes one error line instead of ending the run. Running
 * turns false on quit or when EngineHost reports an application quit, and after that Execute does
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PinballPrototype;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PinballExample
{
    /// <summary>
    /// The host's part of the player: it loads the first scene, runs frames on `wait`, feeds keys, mouse and the
    /// EventSystem's pointer events, and prints what the screen shows. One command a line; see Help.
    /// </summary>
    public sealed class Host
    {
        public const string Help =
            "commands: wait SECONDS | press KEY | release KEY (a, d, left, right, space, r) | mouse X Y | " +
            "down left|right | up left|right | click NAME | hover NAME | slide NAME VALUE | focus on|off | " +
            "show | objects | sounds | quit";

        /// <summary>False once the run has ended (quit, or Application.Quit).</summary>
        public bool Running { get; private set; } = true;

        /// <summary>Registers the scenes and loads the first one; null if no scene has that name.</summary>
        public static Host Start(string sceneName = Scenes.MainMenu)
        {
            // Only the two known scene names pass; any other returns null before anything is
            // registered or loaded.
            if (sceneName != Scenes.MainMenu && sceneName != Scenes.Game) return null;
            Scenes.Register();
            EngineHost.LoadScene(sceneName);
            EngineHost.Frame(); // the first frame, as the player draws it after the scene's Start and Update
            return new Host();
        }

        /// <summary>Runs one command line, writing its answer (if any) to output; returns whether the run goes on.</summary>
        public bool Execute(string line, TextWriter output)
        {
            if (!Running) return false;
            // Splitting with null separators splits on any whitespace, and RemoveEmptyEntries
            // drops runs of it; a null line counts as empty.
            string[] words = (line ?? string.Empty).Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Empty lines and lines starting with # are skipped and keep the run going.
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            // rest rejoins the arguments with single spaces, so "click Play   Again" looks up
            // "Play Again".
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                // Only the command word is lowercased here; arguments keep their case unless Run
                // lowers them.
                Run(words[0].ToLowerInvariant(), words, rest, output);
            }
            catch (Exception e)
            {
                output.WriteLine($"error: {e.GetType().Name}: {e.Message}");
            }
            // Checked after every command, even a failed one, so a quit requested during a wait
            // ends the run right after it.
            if (Running && EngineHost.QuitRequested)
            {
                output.WriteLine("Application.Quit: the run ends.");
                Running = false;
            }
            return Running;
        }

        private void Run(string command, string[] words, string rest, TextWriter output)
        {
            // Each case has a when guard on word count and argument form; a line that fails its
            // guard falls to default and is answered with the help text.
            switch (command)
            {
                // wait needs one finite, non-negative number: "wait 0.5" runs half a second, while
                // "wait -1" is not understood.
                case "wait" when words.Length == 2 && TryNumber(words[1], out float seconds) && seconds >= 0f:
                    EngineHost.Run(seconds);
                    break;
                case "press" when words.Length == 2:
                case "release" when words.Length == 2:
                    if (!EngineHost.SetKey(words[1].ToLowerInvariant(), command == "press"))
                        output.WriteLine($"unknown key '{words[1]}' (keys: a, d, left, right, space, r)");
                    break;
                case "mouse" when words.Length == 3 && TryNumber(words[1], out float x) && TryNumber(words[2], out float y):
                    EngineHost.SetMousePosition(new Vector2(x, y));
                    break;
                case "down" when words.Length == 2 && (words[1] == "left" || words[1] == "right"):
                case "up" when words.Length == 2 && (words[1] == "left" || words[1] == "right"):
                    // left maps to mouse button 0 and right to 1.
                    EngineHost.SetMouseButton(words[1] == "left" ? 0 : 1, command == "down");
                    break;
                case "click" when words.Length >= 2:
                case "hover" when words.Length >= 2:
                    PointAt(rest, command == "click", output);
                    break;
                // The last word is the value and the words between are the name: "slide Music
                // Volume 0.8" sets Music Volume to 0.8.
                case "slide" when words.Length >= 3 && TryNumber(words[^1], out float value):
                    Slide(string.Join(" ", words.Skip(1).Take(words.Length - 2)), value, output);
                    break;
                case "focus" when words.Length == 2 && (words[1] == "on" || words[1] == "off"):
                    EngineHost.SetFocus(words[1] == "on");
                    break;
                case "show" when words.Length == 1:
                    Show(output);
                    break;
                case "objects" when words.Length == 1:
                    Objects(output);
                    break;
                case "sounds" when words.Length == 1:
                    string[] sounds = EngineHost.TakeStartedSounds();
                    output.WriteLine("sounds: " + (sounds.Length == 0 ? "(none)" : string.Join(", ", sounds)));
                    break;
                case "quit" when words.Length == 1:
                    Running = false;
                    break;
                default:
                    output.WriteLine($"not understood: '{string.Join(" ", words)}' ({Help})");
                    break;
            }
        }

        /// <summary>
        /// Parsing uses the invariant culture, so "0.5" works everywhere and "1e3" is accepted. NaN
        /// and infinities are rejected by IsFinite.
        /// </summary>
        private static bool TryNumber(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && float.IsFinite(value);

        /// <summary>The first object with that name holding T, preferring one that is shown.</summary>
        private static T Find<T>(string name) where T : Component
        {
            // Inactive objects are included so a hidden button is reported as not shown rather
            // than as missing.
            T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(c => c.gameObject.name == name).ToArray();
            return all.FirstOrDefault(c => c.gameObject.activeInHierarchy) ?? all.FirstOrDefault();
        }

        /// <summary>
        /// The EventSystem's part: the pointer enters the button, and a click selects it and clicks it. Events reach only
        /// a shown button; the click only an interactable one.
        /// </summary>
        private static void PointAt(string name, bool click, TextWriter output)
        {
            Button button = Find<Button>(name);
            if (button == null) { output.WriteLine($"no button named '{name}'"); return; }
            if (!button.gameObject.activeInHierarchy || !button.enabled) { output.WriteLine($"'{name}' is not shown"); return; }
            Send<IPointerEnterHandler>(button, h => h.OnPointerEnter(new PointerEventData()));
            if (!click) return;
            // The pointer-enter event has already been sent, so hovering still happens on a button
            // that cannot be clicked.
            if (!button.IsInteractable()) { output.WriteLine($"'{name}' is not interactable"); return; }
            Send<ISelectHandler>(button, h => h.OnSelect(new BaseEventData()));
            // The click calls onClick directly instead of going through a pointer-click event.
            button.onClick.Invoke();
        }

        private static void Slide(string name, float value, TextWriter output)
        {
            Slider slider = Find<Slider>(name);
            if (slider == null) { output.WriteLine($"no slider named '{name}'"); return; }
            if (!slider.gameObject.activeInHierarchy || !slider.enabled) { output.WriteLine($"'{name}' is not shown"); return; }
            Send<IPointerEnterHandler>(slider, h => h.OnPointerEnter(new PointerEventData()));
            if (!slider.IsInteractable()) { output.WriteLine($"'{name}' is not interactable"); return; }
            Send<ISelectHandler>(slider, h => h.OnSelect(new BaseEventData()));
            // Setting Slider.value clamps it to the slider's range and raises onValueChanged.
            slider.value = value;
        }

        private static void Send<THandler>(Component target, Action<THandler> send)
        {
            foreach (THandler handler in target.GetComponents<THandler>())
            {
                // Handlers that are not Behaviours always get the event; disabled Behaviours are
                // skipped.
                if (!(handler is Behaviour behaviour) || behaviour.isActiveAndEnabled) send(handler);
            }
        }

        /// <summary>The scene's name and every visible text, in hierarchy order.</summary>
        private static void Show(TextWriter output)
        {
            output.WriteLine("scene " + SceneManager.GetActiveScene().name);
            // Only active objects are returned, in no set order; roots are picked from them and
            // ShowTexts walks each root's children in transform order.
            foreach (GameObject root in UnityEngine.Object.FindObjectsByType<GameObject>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (root.transform.parent == null) ShowTexts(root.transform, output);
            }
        }

        private static void ShowTexts(Transform t, TextWriter output)
        {
            // An inactive object hides its whole subtree, so the walk stops there.
            if (!t.gameObject.activeInHierarchy) return;
            foreach (TMP_Text text in t.GetComponents<TMP_Text>())
            {
                if (text.enabled && !string.IsNullOrWhiteSpace(text.text) && Opacity(text) > 0.01f)
                    output.WriteLine($"  {t.name}: {text.text.Trim().Replace("\n", " | ")}");
            }
            foreach (Transform child in t) ShowTexts(child, output);
        }

        /// <summary>The text's alpha times its CanvasGroups' (up to one that ignores its parents); 0 under a disabled Canvas.</summary>
        private static float Opacity(TMP_Text text)
        {
            float alpha = text.color.a;
            bool groupsDone = false;
            // Alpha multiplies up the parents until a group with ignoreParentGroups. A text of
            // alpha 1 in a group at 0.5 that ignores its parents, under a group at 0, gives 0.5.
            for (Transform t = text.transform; t != null; t = t.parent)
            {
                Canvas canvas = t.GetComponent<Canvas>();
                if (canvas != null && !canvas.enabled) return 0f;
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (groupsDone || group == null || !group.enabled) continue;
                alpha *= group.alpha;
                groupsDone = group.ignoreParentGroups;
            }
            return alpha;
        }

        /// <summary>The live ball, bots, elite or boss, shots, crates, diamonds and gems, with their positions.</summary>
        private static void Objects(TextWriter output)
        {
            var lines = new List<string>();
            // The manager's ball is preferred; without a manager instance, any ball in the scene
            // is used.
            PinballBall ball = PinballGameManager.Instance != null ? PinballGameManager.Instance.ball : UnityEngine.Object.FindFirstObjectByType<PinballBall>();
            if (ball != null)
            {
                // Cradled is tested first; a ball that is neither cradled nor simulated is shown
                // as held.
                string state = ball.IsCradled ? "cradled" : ball.IsSimulated ? $"speed {Number(ball.Body.linearVelocity.magnitude)}" : "held";
                lines.Add($"ball {Position(ball.Body.position)} {state}");
            }
            foreach (PinballEnemy bot in Live<PinballEnemy>())
                if (bot.RemainingHealth > 0) lines.Add($"bot {Position(bot.Position)} health {bot.RemainingHealth}");
            foreach (PinballElite elite in Live<PinballElite>())
                if (elite.IsAlive) lines.Add($"{(elite.IsBoss ? "boss" : "elite")} {Position(elite.Position)} health {elite.RemainingHealth}");
            foreach (PinballProjectile shot in Live<PinballProjectile>())
                lines.Add($"shot {Position(shot.transform.position)}{(shot.IsReflected ? " returned" : "")}");
            foreach (PinballBreakable crate in Live<PinballBreakable>())
                if (!crate.IsBroken) lines.Add($"crate {Position(crate.transform.position)} hits {crate.RemainingHits}");
            foreach (PinballDashDiamond diamond in Live<PinballDashDiamond>())
                lines.Add($"diamond {Position(diamond.transform.position)}");
            foreach (PinballCurrency gem in Live<PinballCurrency>())
                lines.Add($"gem {Position(gem.transform.position)}");
            if (lines.Count == 0) lines.Add("no objects");
            foreach (string line in lines) output.WriteLine(line);
        }

        /// <summary>
        /// Inactive objects are left out by default, and isActiveAndEnabled also drops disabled
        /// components.
        /// </summary>
        private static IEnumerable<T> Live<T>() where T : MonoBehaviour =>
            UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled);

        private static string Position(Vector2 p) => $"({Number(p.x)}, {Number(p.y)})";

        /// <summary>
        /// Two decimals in the invariant culture, so -3.9188378 prints as -3.92.
        /// </summary>
        private static string Number(float value) => value.ToString("0.00", CultureInfo.InvariantCulture);
    }
}
