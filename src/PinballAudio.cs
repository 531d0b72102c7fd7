/*
 * Acts as a single persistent audio hub that survives scene loads. It maps each PinballSound value
 * to a serialized PinballSoundSlot field by matching names through reflection, and plays one-shots
 * through a fixed round-robin pool of voices. Music crossfades between two looping sources frame
 * by frame in Update, and ambience pairs a looping wind bed with randomly timed one-shot swooshes.
 * On each scene load it picks menu or gameplay ambience and music by scene name, then attaches
 * PinballUiSound to buttons and sliders, rescanning periodically for UI created later. The static
 * entry points check Instance first, so calls made without a hub do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PinballPrototype
{
    /// <summary>
    /// One editable sound group. Assign one or several clips; when several are assigned,
    /// one is picked at random each time the event fires, so repeated hits do not sound
    /// identical. Leave a group empty to keep that event silent.
    /// </summary>
    [Serializable]
    public sealed class PinballSoundSlot
    {
        /// <summary>
        /// Null entries are allowed; HasClip and PickClip skip over them.
        /// </summary>
        [Tooltip("Assign one or more clips. If several are assigned, one is picked at random every time.")]
        public AudioClip[] clips;
        /// <summary>
        /// Multiplied at play time by the hub's mixer volume and by the caller's volume scale.
        /// </summary>
        [Range(0f, 1f), Tooltip("Base volume for this sound.")]
        public float volume = 1f;
        /// <summary>
        /// The order of the two values does not matter, because PickPitch sorts them.
        /// </summary>
        [Tooltip("Random pitch range (min, max). Use 1, 1 for no variation.")]
        public Vector2 pitchRange = Vector2.one;
        /// <summary>
        /// Compared against unscaled time, so the cooldown still runs while Time.timeScale is zero.
        /// </summary>
        [Min(0f), Tooltip("Minimum seconds between plays, so rapid events do not stack into noise.")]
        public float cooldown = 0.03f;

        /// <summary>
        /// Runtime-only gate that Unity does not serialize, because the field is not public. Its
        /// starting value of zero lets the first play through.
        /// </summary>
        internal float NextAllowedTime;

        /// <summary>
        /// False for a null array, an empty array, or an array whose elements are all null.
        /// </summary>
        public bool HasClip
        {
            get
            {
                if (clips == null) return false;
                foreach (AudioClip clip in clips)
                    if (clip != null) return true;
                return false;
            }
        }

        /// <summary>
        /// Tries up to eight random indices, then falls back to the first non-null clip in order.
        /// With clips {null, null, A}, each random try hits A one time in three, and if all eight
        /// miss, the loop still returns A. So it never returns null when HasClip is true.
        /// </summary>
        public AudioClip PickClip()
        {
            if (!HasClip) return null;
            // Retry a few times in case the array contains empty slots.
            for (int attempt = 0; attempt < 8; attempt++)
            {
                AudioClip clip = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (clip != null) return clip;
            }
            foreach (AudioClip clip in clips)
                if (clip != null) return clip;
            return null;
        }

        /// <summary>
        /// For pitchRange (1.1, 0.9) it returns a random value in 0.9 to 1.1, and for (1, 1) it
        /// returns exactly 1 without consuming a random number.
        /// </summary>
        public float PickPitch()
        {
            float minimum = Mathf.Min(pitchRange.x, pitchRange.y);
            float maximum = Mathf.Max(pitchRange.x, pitchRange.y);
            return Mathf.Approximately(minimum, maximum) ? minimum : UnityEngine.Random.Range(minimum, maximum);
        }
    }

    /// <summary>
    /// Single audio hub for the game. Add ONE instance to a scene with sounds assigned
    /// in the Inspector. It persists across scene loads, detects the menu scene on its own,
    /// and plays music and wind ambience there automatically.
    ///
    /// Gameplay code calls <see cref="Play(PinballSound, float, float)"/>,
    /// so missing audio assets, or no hub at all, simply mean silence instead of errors.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-500)]
    public sealed class PinballAudio : MonoBehaviour
    {
        /// <summary>
        /// Compared with == against the loaded scene's name, so the match is exact and
        /// case-sensitive.
        /// </summary>
        private const string MenuSceneName = "MainMenu";
        /// <summary>
        /// Once all 16 voices are busy, the next one-shot cuts off the voice that was started
        /// longest ago.
        /// </summary>
        private const int SfxVoiceCount = 16;
        private const float DefaultMusicFadeSeconds = 1.25f;
        private const float UiRescanSeconds = 1.5f;

        /// <summary>
        /// Set in Awake by the first hub and cleared in that hub's OnDestroy.
        /// </summary>
        public static PinballAudio Instance { get; private set; }

        [Header("Mixer (quick volume controls)")]
        [SerializeField, Range(0f, 1f)] private float sfxVolume = 1f;
        /// <summary>
        /// Scales both the music target volume and the crossfade step in UpdateMusic.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float musicVolume = 0.8f;
        [SerializeField, Range(0f, 1f)] private float ambienceVolume = 0.7f;

        [Header("Music")]
        [SerializeField, Tooltip("Plays on the main menu.")]
        private PinballSoundSlot menuMusic = new PinballSoundSlot();
        [SerializeField, Tooltip("Default gameplay track, used for any stage without its own entry below.")]
        private PinballSoundSlot gameplayMusic = new PinballSoundSlot();
        /// <summary>
        /// Indexed by stage number minus one. Null elements, or elements without a clip, fall back
        /// to gameplayMusic.
        /// </summary>
        [SerializeField, Tooltip("Optional per-stage overrides. Element 0 = Stage 1 ... Element 4 = Stage 5 (final boss).")]
        private PinballSoundSlot[] stageMusic = new PinballSoundSlot[5];

        [Header("Ambience: Main Menu")]
        [SerializeField, Tooltip("Looping wind bed under the main menu.")]
        private PinballSoundSlot menuWindLoop = new PinballSoundSlot();
        [SerializeField, Tooltip("Random one-shot wind swooshes on the main menu.")]
        private PinballSoundSlot menuWindSwoosh = new PinballSoundSlot();
        [SerializeField, Tooltip("Seconds between swooshes (min, max).")]
        private Vector2 menuSwooshInterval = new Vector2(4f, 9f);

        [Header("Ambience: Gameplay")]
        [SerializeField, Tooltip("Looping wind bed under gameplay.")]
        private PinballSoundSlot gameplayWindLoop = new PinballSoundSlot();
        [SerializeField, Tooltip("Random one-shot wind swooshes during gameplay.")]
        private PinballSoundSlot gameplayWindSwoosh = new PinballSoundSlot();
        [SerializeField, Tooltip("Seconds between swooshes (min, max).")]
        private Vector2 gameplaySwooshInterval = new Vector2(5f, 11f);

        /// <summary>
        /// Slot fields are found by BuildLookup through their field names, ignoring case, so
        /// renaming a slot field stops the matching PinballSound from playing.
        /// </summary>
        [Header("UI")]
        [SerializeField] private PinballSoundSlot uiHover = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot uiClick = new PinballSoundSlot();
        [SerializeField, Tooltip("Buttons whose name contains 'close', 'back' or 'quit'.")]
        private PinballSoundSlot uiBack = new PinballSoundSlot();
        [SerializeField, Tooltip("Buttons whose name contains 'play'.")]
        private PinballSoundSlot uiPlay = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot uiSliderTick = new PinballSoundSlot();

        [Header("Stage Flow")]
        [SerializeField, Tooltip("STAGE N title card appears.")] private PinballSoundSlot stageIntro = new PinballSoundSlot();
        [SerializeField, Tooltip("GUARDED card appears after a stage is cleared.")] private PinballSoundSlot stageClear = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot gameOver = new PinballSoundSlot();
        [SerializeField, Tooltip("Final stage cleared.")] private PinballSoundSlot runComplete = new PinballSoundSlot();

        [Header("Ball")]
        [SerializeField, Tooltip("Ball is placed and waiting for launch.")] private PinballSoundSlot ballReady = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot ballLaunch = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot ballWallHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot ballFlipperHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot ballBumperHit = new PinballSoundSlot();
        [SerializeField, Tooltip("Ball drained.")] private PinballSoundSlot ballLost = new PinballSoundSlot();

        [Header("Flippers")]
        [SerializeField] private PinballSoundSlot flipperRaise = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot flipperLower = new PinballSoundSlot();

        [Header("Combat, Dash and Combo")]
        [SerializeField, Tooltip("Dash meter becomes full.")] private PinballSoundSlot dashCharged = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot dashStart = new PinballSoundSlot();
        [SerializeField, Tooltip("A dashing ball hits an enemy.")] private PinballSoundSlot dashHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot criticalHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot frenzyStart = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot frenzyEnd = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot comboIncrease = new PinballSoundSlot();

        [Header("Enemies")]
        [SerializeField, Tooltip("The red spawn circle begins opening.")] private PinballSoundSlot enemyPortalOpen = new PinballSoundSlot();
        [SerializeField, Tooltip("The red spawn circle closes after the enemy appears.")] private PinballSoundSlot enemyPortalClose = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot enemySpawn = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot enemyHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot enemyDeath = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot enemyAttackWindup = new PinballSoundSlot();
        [SerializeField, Tooltip("An enemy reaches and strikes the gate.")] private PinballSoundSlot enemyReachGate = new PinballSoundSlot();

        [Header("Elite and Boss")]
        [SerializeField] private PinballSoundSlot eliteSpawn = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot eliteHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot eliteDeath = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot eliteShotCharge = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot eliteShotFire = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot bossSpawn = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot bossDeath = new PinballSoundSlot();
        [SerializeField, Tooltip("The ball reflects an enemy shot.")] private PinballSoundSlot projectileReflect = new PinballSoundSlot();
        [SerializeField, Tooltip("An enemy shot hits the gate.")] private PinballSoundSlot projectileGateImpact = new PinballSoundSlot();

        [Header("Gate")]
        [SerializeField] private PinballSoundSlot gateDamaged = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot gateDestroyed = new PinballSoundSlot();

        [Header("Loot")]
        [SerializeField] private PinballSoundSlot crateHit = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot crateBreak = new PinballSoundSlot();
        [SerializeField, Tooltip("A diamond pops out of a broken crate.")] private PinballSoundSlot diamondDrop = new PinballSoundSlot();
        [SerializeField] private PinballSoundSlot diamondCollect = new PinballSoundSlot();

        /// <summary>
        /// Filled once in Awake with the same slot objects the fields hold, so a slot's cooldown
        /// state is shared by every play of that sound.
        /// </summary>
        private readonly Dictionary<PinballSound, PinballSoundSlot> lookup = new Dictionary<PinballSound, PinballSoundSlot>();
        private readonly List<AudioSource> voices = new List<AudioSource>(SfxVoiceCount);
        private AudioSource musicSourceA;
        private AudioSource musicSourceB;
        /// <summary>
        /// Always one of musicSourceA or musicSourceB: the source fading in. The other source fades
        /// out.
        /// </summary>
        private AudioSource activeMusic;
        private AudioSource ambienceSource;
        private AudioSource swooshSource;
        /// <summary>
        /// Either 0 (fade to silence) or 1 (play). Multiplied by the slot volume and musicVolume to
        /// give the fade target.
        /// </summary>
        private float musicTargetVolume;
        private float musicFadeSeconds = DefaultMusicFadeSeconds;
        private float swooshTimer;
        /// <summary>
        /// Starts at zero, so the first Update scans for UI immediately.
        /// </summary>
        private float uiRescanTimer;
        private int nextVoice;
        private PinballAmbience ambience;
        private PinballSoundSlot activeMusicSlot;
        private PinballSoundSlot activeAmbienceLoop;

        /// <summary>Plays a one-shot. Safe to call from any script even when no hub exists in the scene.</summary>
        public static bool Play(PinballSound sound, float volumeScale = 1f, float pitchScale = 1f)
        {
            // Short-circuits, so with no hub it returns false without touching any slot.
            return Instance != null && Instance.PlayInternal(sound, volumeScale, pitchScale);
        }

        /// <summary>Crossfades to the menu track. No-op when none is assigned or no hub exists.</summary>
        public static void PlayMenuMusic(float fadeSeconds = DefaultMusicFadeSeconds)
        {
            if (Instance != null) Instance.StartMusic(Instance.menuMusic, fadeSeconds);
        }

        /// <summary>Crossfades to the per-stage track, falling back to the gameplay track.</summary>
        public static void PlayStageMusic(int stageNumber, float fadeSeconds = DefaultMusicFadeSeconds)
        {
            if (Instance == null) return;
            PinballSoundSlot slot = Instance.gameplayMusic;
            // Stage 3 reads element 2. Stage 0 or stage 6 falls outside the array, leaving
            // gameplayMusic.
            int arrayIndex = stageNumber - 1;
            if (Instance.stageMusic != null && arrayIndex >= 0 && arrayIndex < Instance.stageMusic.Length
                && Instance.stageMusic[arrayIndex] != null && Instance.stageMusic[arrayIndex].HasClip)
                slot = Instance.stageMusic[arrayIndex];
            Instance.StartMusic(slot, fadeSeconds);
        }

        public static void StopMusic(float fadeSeconds = DefaultMusicFadeSeconds)
        {
            // A null slot makes StartMusic set the target to zero, and UpdateMusic then fades the
            // current track out and stops it.
            if (Instance != null) Instance.StartMusic(null, fadeSeconds);
        }

        public static void SetAmbience(PinballAmbience context)
        {
            if (Instance != null) Instance.ApplyAmbience(context);
        }

        /// <summary>Attaches a hover/click sound component to every Selectable beneath the root.</summary>
        public static void WireUi(GameObject root)
        {
            if (root == null) return;
            // The true argument includes inactive children, so hidden panels are wired before they
            // are shown.
            foreach (Selectable selectable in root.GetComponentsInChildren<Selectable>(true))
                AttachUiSound(selectable);
        }

        private void Awake()
        {
            // A second hub, for example one placed in a scene that is reloaded while the first
            // persists, destroys itself. Its OnDestroy then leaves the live Instance alone.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            // DontDestroyOnLoad only works on root objects, so the hub is detached from any parent
            // while keeping its world position.
            transform.SetParent(null, true);
            DontDestroyOnLoad(gameObject);
            // Applies the stored master volume once per run.
            PinballAudioSettings.Initialize();
            BuildLookup();
            CreateSources();
            SceneManager.sceneLoaded += HandleSceneLoaded;
        }

        private void Start()
        {
            // Applies the active scene's ambience, music and UI wiring through the same path a
            // later scene load takes.
            if (Instance == this) HandleSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        private void OnDestroy()
        {
            // Only the live hub unsubscribes and clears Instance; a destroyed duplicate returns
            // here.
            if (Instance != this) return;
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            Instance = null;
        }

        /// <summary>
        /// For each PinballSound value except None, it scans every instance field for a
        /// PinballSoundSlot whose name matches, ignoring case; a value named BallWallHit would map
        /// to the ballWallHit field. A value with no matching field, or whose field is null, stays
        /// out of the dictionary, so Play returns false for it.
        /// </summary>
        private void BuildLookup()
        {
            lookup.Clear();
            FieldInfo[] fields = typeof(PinballAudio).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (PinballSound sound in Enum.GetValues(typeof(PinballSound)))
            {
                if (sound == PinballSound.None) continue;
                string name = sound.ToString();
                foreach (FieldInfo field in fields)
                {
                    if (field.FieldType != typeof(PinballSoundSlot)
                        || !string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                    // A matching field holding null ends the search for this sound without mapping
                    // it.
                    if (!(field.GetValue(this) is PinballSoundSlot slot)) break;
                    lookup[sound] = slot;
                    break;
                }
            }
        }

        /// <summary>
        /// Every source is a child of the hub, so all of them persist and are destroyed together
        /// with it. The music and ambience sources loop, while the voice and swoosh sources do not.
        /// </summary>
        private void CreateSources()
        {
            for (int index = 0; index < SfxVoiceCount; index++)
                voices.Add(CreateSource("SFX Voice " + index, false));
            musicSourceA = CreateSource("Music A", true);
            musicSourceB = CreateSource("Music B", true);
            activeMusic = musicSourceA;
            ambienceSource = CreateSource("Ambience Loop", true);
            swooshSource = CreateSource("Ambience Swoosh", false);
        }

        private AudioSource CreateSource(string sourceName, bool loop)
        {
            GameObject child = new GameObject(sourceName);
            child.transform.SetParent(transform, false);
            AudioSource source = child.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            // Fully 2D, so the child objects' positions have no effect on what is heard.
            source.spatialBlend = 0f;
            // Keeps playing while AudioListener.pause is set.
            source.ignoreListenerPause = true;
            return source;
        }

        /// <summary>
        /// Returns false for an unmapped sound, an active cooldown, or a slot without clips. The
        /// cooldown is only armed once a clip has actually been found.
        /// </summary>
        private bool PlayInternal(PinballSound sound, float volumeScale, float pitchScale)
        {
            if (!lookup.TryGetValue(sound, out PinballSoundSlot slot) || slot == null
                || Time.unscaledTime < slot.NextAllowedTime)
                return false;
            AudioClip clip = slot.PickClip();
            if (clip == null) return false;

            // With a cooldown of 0.03, a play at 10.00 s blocks the same sound until 10.03 s, so a
            // call at 10.02 s returns false.
            slot.NextAllowedTime = Time.unscaledTime + slot.cooldown;
            // Takes the next voice in strict rotation, whether or not it is still playing.
            AudioSource source = voices[nextVoice];
            nextVoice = (nextVoice + 1) % voices.Count;

            // Stopping first cuts off whatever that voice was still playing before its clip is
            // swapped.
            source.Stop();
            source.clip = clip;
            // The two pitches multiply; a slot pitch of 1.1 with a pitchScale of 0.9 gives 0.99.
            source.pitch = slot.PickPitch() * pitchScale;
            // A slot volume of 0.8, mixer volume of 1 and volumeScale of 1.5 give 1.2, which is
            // clamped to 1.
            source.volume = Mathf.Clamp01(slot.volume * sfxVolume * volumeScale);
            source.Play();
            return true;
        }

        private void StartMusic(PinballSoundSlot slot, float fadeSeconds)
        {
            // The floor keeps the divisor in UpdateMusic above zero.
            musicFadeSeconds = Mathf.Max(0.01f, fadeSeconds);
            AudioClip clip = slot != null ? slot.PickClip() : null;
            if (clip == null)
            {
                activeMusicSlot = null;
                musicTargetVolume = 0f; // fade whatever is playing out
                return;
            }
            // Leaves a matching track running. When a slot has several clips, the random pick may
            // differ from the current one, which starts a new crossfade instead.
            if (activeMusic.isPlaying && activeMusic.clip == clip && musicTargetVolume > 0f)
            {
                activeMusicSlot = slot;
                return; // already playing this track; keep it going
            }
            // Switches to the other source, which starts silent and fades in. The previously
            // active source now has a target of zero and fades out in UpdateMusic.
            activeMusic = activeMusic == musicSourceA ? musicSourceB : musicSourceA;
            activeMusic.clip = clip;
            activeMusic.volume = 0f;
            activeMusic.Play();
            activeMusicSlot = slot;
            musicTargetVolume = 1f;
        }

        /// <summary>
        /// Any context other than Menu or Gameplay gives no loop slot, which stops the bed. The
        /// loop is only restarted when the clip changes or has stopped, so reapplying the same
        /// single-clip context keeps it seamless. The swoosh timer is re-rolled on every call.
        /// </summary>
        private void ApplyAmbience(PinballAmbience context)
        {
            ambience = context;
            PinballSoundSlot loopSlot = context == PinballAmbience.Menu ? menuWindLoop
                : context == PinballAmbience.Gameplay ? gameplayWindLoop : null;
            activeAmbienceLoop = loopSlot;
            AudioClip clip = loopSlot != null ? loopSlot.PickClip() : null;
            if (clip == null)
            {
                ambienceSource.Stop();
                ambienceSource.clip = null;
            }
            else if (ambienceSource.clip != clip || !ambienceSource.isPlaying)
            {
                ambienceSource.clip = clip;
                ambienceSource.Play();
            }
            ScheduleSwoosh();
        }

        private void ScheduleSwoosh()
        {
            // Any context other than Menu uses the gameplay interval. An interval of (9, 4)
            // becomes a random wait between 4 and 9 seconds.
            Vector2 interval = ambience == PinballAmbience.Menu ? menuSwooshInterval : gameplaySwooshInterval;
            float minimum = Mathf.Min(interval.x, interval.y);
            float maximum = Mathf.Max(interval.x, interval.y);
            swooshTimer = UnityEngine.Random.Range(minimum, maximum);
        }

        private void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            bool isMenu = scene.name == MenuSceneName;
            // Every non-menu scene load selects gameplay ambience and the Stage 1 track, or the
            // gameplay fallback when Stage 1 has none.
            ApplyAmbience(isMenu ? PinballAmbience.Menu : PinballAmbience.Gameplay);
            if (isMenu) PlayMenuMusic();
            else PlayStageMusic(1);

            // Only the loaded scene's roots are walked here; WireUi descends into their children.
            foreach (GameObject root in scene.GetRootGameObjects())
                WireUi(root);
        }

        private void Update()
        {
            // Unscaled time keeps fades, swooshes and UI rescans running while the game is paused
            // through timeScale.
            float deltaTime = Time.unscaledDeltaTime;
            UpdateMusic(deltaTime);
            UpdateAmbience(deltaTime);

            // Runtime UI (camera buttons, map markers) is built after scene load, so picks
            // up anything new on a slow timer instead of scanning every frame.
            uiRescanTimer -= deltaTime;
            if (uiRescanTimer <= 0f)
            {
                uiRescanTimer = UiRescanSeconds;
                // Covers every loaded scene, including inactive objects, so UI built at runtime
                // gets its sound component within 1.5 seconds.
                foreach (Selectable selectable in FindObjectsByType<Selectable>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    AttachUiSound(selectable);
            }
        }

        /// <summary>
        /// The target volume is the play gate times the slot volume times musicVolume. Each frame a
        /// source moves by deltaTime divided by the fade time, times musicVolume. With a fade of
        /// 1.25 s, musicVolume of 0.8 and slot volume of 1, the target is 0.8, and at 60 fps each
        /// step is about 0.0107, reaching 0.8 in about 75 frames (1.25 s). So for a full-volume
        /// slot the fade lasts about fadeSeconds whatever the mixer level.
        /// </summary>
        private void UpdateMusic(float deltaTime)
        {
            float trackMultiplier = activeMusicSlot != null ? activeMusicSlot.volume : 1f;
            float target = musicTargetVolume * trackMultiplier * musicVolume;
            foreach (AudioSource source in new[] { musicSourceA, musicSourceB })
            {
                if (!source.isPlaying) continue;
                float want = source == activeMusic ? target : 0f;
                source.volume = Mathf.MoveTowards(source.volume, want, deltaTime / musicFadeSeconds * Mathf.Max(0.01f, musicVolume));
                // Once silent, the outgoing source is stopped, and it is skipped on later frames.
                if (source != activeMusic && source.volume <= 0.001f) source.Stop();
            }
            // After StopMusic or an empty slot, the active source is also stopped once it has
            // faded out.
            if (musicTargetVolume <= 0f && activeMusic.isPlaying && activeMusic.volume <= 0.001f)
                activeMusic.Stop();
        }

        private void UpdateAmbience(float deltaTime)
        {
            // Set every frame, so changes to the slot volume or ambienceVolume apply to the loop
            // immediately.
            if (ambienceSource.isPlaying)
                ambienceSource.volume = (activeAmbienceLoop != null ? activeAmbienceLoop.volume : 1f) * ambienceVolume;

            // The None context halts the swoosh countdown; ApplyAmbience has already stopped the
            // loop for it.
            if (ambience == PinballAmbience.None) return;
            swooshTimer -= deltaTime;
            if (swooshTimer > 0f) return;

            // Rescheduling before the clip check lets an empty swoosh slot wait a full interval
            // rather than retrying every frame.
            ScheduleSwoosh();
            PinballSoundSlot slot = ambience == PinballAmbience.Menu ? menuWindSwoosh : gameplayWindSwoosh;
            AudioClip clip = slot.PickClip();
            if (clip == null) return;
            swooshSource.pitch = slot.PickPitch();
            swooshSource.PlayOneShot(clip, slot.volume * ambienceVolume);
        }

        private static void AttachUiSound(Selectable selectable)
        {
            // Only buttons and sliders get a sound component.
            if (selectable == null || (!(selectable is Button) && !(selectable is Slider))) return;
            // Skipping objects that already have the component stops repeated rescans from
            // stacking duplicates.
            if (selectable.TryGetComponent<PinballUiSound>(out _)) return;
            selectable.gameObject.AddComponent<PinballUiSound>();
        }
    }
}
