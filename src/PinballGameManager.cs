/*
 * Runs a pinball defense session as a state machine that moves through Overview, Ready, Playing,
 * StageClear and GameOver. Update counts down the overview and stage-clear timers, and during
 * Playing it runs the combo, notice and gem-refill timers and checks whether the ball has stalled
 * or left the table. Callbacks from the ball, enemies, bumpers and currency feed score, combo and
 * defense damage. Each call checks EncounterActive first, so events that arrive outside Playing
 * are dropped. CompleteStage, then StartNextStage, then PrepareStageOverview advance the stages.
 * The last stage ends in EndEncounter, which saves the records to PlayerPrefs once per run.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PinballPrototype
{
    // Owns the arcade session: launching the ball, tracking combo score,
    // refilling currency targets and advancing through the stages.
    [DisallowMultipleComponent]
    public sealed class PinballGameManager : MonoBehaviour
    {
        private const int DefaultActiveGemCount = 0;
        /// <summary>
        /// Sets how many currency targets FillCurrencyTargets tries to keep active at once. With
        /// the default of 0 no gem is ever activated unless the Inspector raises it.
        /// </summary>
        [Header("Defense pinball")]
        [SerializeField, Min(0)] private int activeGemCount = DefaultActiveGemCount;
        [SerializeField] private TMP_Text comboText;
        [SerializeField] private TMP_Text skillText;
        [SerializeField] private TMP_Text stageText;
        [SerializeField] private TMP_Text recordText;
        [SerializeField] private TMP_Text routeText;

        private const int FirstStageNumber = 1;
        private const int MinimumComboForSound = 2;
        private const float GameOverMusicFadeSeconds = 1.5f;
        private const int MaximumDefenseHealth = 100;
        private const int DrainDamage = 8;
        /// <summary>
        /// Seconds between a gem being collected or expiring and the refill. The value is clamped
        /// to zero or more again when it is used in ScheduleGemRefill.
        /// </summary>
        [SerializeField, Min(0f)] private float gemRespawnDelay = DefaultGemRespawnDelay;

        private const float DefaultGemRespawnDelay = 0.5f;
        private const float SoundVolume = 0.35f;
        private const float ImpactSoundCooldown = 0.08f;
        private const float NoticeDuration = 2f;
        /// <summary>
        /// Sentinel for the countdown fields. Any negative value means the timer is stopped, so the
        /// Update checks test for &gt;= 0 before counting down.
        /// </summary>
        private const float InactiveTimer = -1f;
        private const float ComboWindowSeconds = 4f;
        private const int HitsPerMultiplierStep = 5;
        private const int MaximumMultiplier = 4;
        private const float UiRefreshInterval = 0.1f;
        /// <summary>
        /// A free ball that stays inside RecallTravelRadius of its anchor for this many seconds is
        /// recalled without damage.
        /// </summary>
        private const float RecallDelay = 4f;
        private const float RecallTravelRadius = 0.18f;
        private const float OutOfBoundsX = 4.1f;
        private const float OutOfBoundsBottom = -5f;
        private const float OutOfBoundsTop = 10f;
        private const float MinimumLaunchSpeed = 13f;
        private const float MaximumLaunchSpeed = 18f;
        private const float MaximumLaunchAngle = 65f;
        /// <summary>
        /// Fallback launch point, used only when ballSpawnPoint is not assigned.
        /// </summary>
        private static readonly Vector2 DefaultSpawnPosition = new Vector2(0f, -3.9188378f);
        private const float BumperFeedbackStrength = 0.16f;
        private const float FeedbackStrengthScale = 0.45f;
        private const float StageTransitionDuration = 5.6f;
        private const float OverviewDuration = 4.8f;

        private const int StageBonusBase = 300;
        private const int GateBonusPerPoint = 20;
        private const int ComboBonusPerHit = 15;
        private const int TimeBonusMaximum = 2500;
        private const float TimeBonusPerSecond = 5f;
        private const string BestScoreKey = "PinballSentinel.Arcade.BestScore.v1";
        private const string BestTimeKey = "PinballSentinel.Arcade.BestTime.v1";
        private const string ClearCountKey = "PinballSentinel.Arcade.Clears.v1";
        private PinballPaddleFocus paddleFocus;
        private PinballCinematicDirector cinematic;
        private PinballLootDirector lootDirector;
        private float overviewRemaining;
        private bool finalClearPending;

        /// <summary>
        /// Clamped so the UI never shows a negative countdown, even after overviewRemaining has
        /// been zeroed.
        /// </summary>
        public float OverviewSecondsRemaining { get { return Mathf.Max(0f, overviewRemaining); } }
        /// <summary>
        /// Runs from 0 to 1 as the overview plays. For example, 1.2 s left of 4.8 gives 1 - 0.25 =
        /// 0.75.
        /// </summary>
        public float OverviewProgress { get { return 1f - Mathf.Clamp01(overviewRemaining / OverviewDuration); } }

        public PinballEncounter Encounter { get { return encounter; } }
        private float stageTransitionRemaining;
        private bool runRecorded;
        private int pendingStage;
        private PinballArenaDynamics arenaDynamics;
        private PinballRunPresentation presentation;
        public int Score { get { return score; } }
        public int DefenseHealth { get; private set; } = MaximumDefenseHealth;
        public int BestCombo { get { return bestCombo; } }

        public PinballBall ball;
        public PinballFlipper leftFlipper;
        public PinballFlipper rightFlipper;
        public Transform currencyParent;
        public Transform ballSpawnPoint;
        public TMP_Text scoreText;
        public TMP_Text statusText;
        public TMP_Text livesText;
        public AudioSource audioSource;
        public AudioClip collectSound;
        public AudioClip bumperSound;
        public AudioClip flipperSound;
        public AudioClip lostBallSound;
        private PinballEncounter encounter;

        public static PinballGameManager Instance { get; private set; }
        public PinballGameState State { get; private set; }
        public int SessionNumber { get; private set; }
        public bool CanLaunch => isActiveAndEnabled && State == PinballGameState.Ready && ball != null
            && (cinematic == null || cinematic.ReadyForLaunch);
        public bool EncounterActive => isActiveAndEnabled && State == PinballGameState.Playing;
        public float RunTimeSeconds { get; private set; }
        public int StagesCleared { get; private set; }
        public bool Victory { get; private set; }
        public int BestScore { get; private set; }
        public float BestClearTime { get; private set; }
        public int CompletedRuns { get; private set; }
        public bool IsNewBest { get; private set; }
        public float StageClearSeconds { get { return Mathf.Max(0f, stageTransitionRemaining); } }
        /// <summary>
        /// Rank is derived from the outcome. A victory with at least 70 health and a best combo of
        /// 12 or more gives S; any other victory gives A with at least 40 health, otherwise B. A
        /// loss gives B after three or more cleared stages, otherwise C.
        /// </summary>
        public string Rank
        {
            get
            {
                if (Victory) return DefenseHealth >= 70 && bestCombo >= 12 ? "S" : DefenseHealth >= 40 ? "A" : "B";
                return StagesCleared >= 3 ? "B" : "C";
            }
        }
        public string NextStageTitle
        {
            get
            {
                // pendingStage is set only by CompleteStage, as the cleared stage plus one, so the
                // title is empty before any stage is cleared, during stage 1 and after the final
                // stage.
                if (pendingStage <= FirstStageNumber || pendingStage > PinballEncounter.StageCount) return string.Empty;
                return string.Format("STAGE {0}", pendingStage);
            }
        }

        public PinballCombat Combat { get; private set; }

        private int comboCount;
        private int bestCombo;
        private int score;
        private int gemsCollected;
        private float comboRemaining;
        /// <summary>
        /// Together these hold the ball-stall detector. travelAnchor is the last point the ball
        /// moved away from, and stationaryTime is how long it has stayed near that point.
        /// </summary>
        private float gemRespawnTimer = InactiveTimer;
        private float noticeTimer = InactiveTimer;
        private float nextImpactSoundTime;
        private float nextUiRefreshTime;
        private float stationaryTime;
        private Vector2 travelAnchor;
        private string transientNotice = string.Empty;
        private readonly List<PinballCurrency> currencyTargets = new List<PinballCurrency>();
        /// <summary>
        /// Scratch list of inactive targets, cleared and refilled on each FillCurrencyTargets call.
        /// </summary>
        private readonly List<PinballCurrency> availableCurrencyTargets = new List<PinballCurrency>();
        private bool initialized;

        private void Awake()
        {
            PinballAudioSettings.Initialize();
            // Only the first enabled manager keeps the static Instance. A later duplicate logs an
            // error and disables itself before it fetches any sibling components.
            if (Instance != null && Instance != this)
            {
                Debug.LogError("Only one PinballGameManager may be enabled.", this);
                enabled = false;
                return;
            }

            Instance = this;
            encounter = GetComponent<PinballEncounter>();
            Combat = GetComponent<PinballCombat>();
            arenaDynamics = GetComponent<PinballArenaDynamics>();
            paddleFocus = GetComponent<PinballPaddleFocus>();
            presentation = GetComponent<PinballRunPresentation>();
            // A PinballTutorial component is added here if the object lacks one.
            if (GetComponent<PinballTutorial>() == null) gameObject.AddComponent<PinballTutorial>();
            cinematic = GetComponent<PinballCinematicDirector>();
            lootDirector = GetComponent<PinballLootDirector>();
            // Records are read once at startup. After this, RecordRun keeps these properties and
            // PlayerPrefs in step.
            BestScore = PlayerPrefs.GetInt(BestScoreKey, 0);
            BestClearTime = PlayerPrefs.GetFloat(BestTimeKey, 0f);
            CompletedRuns = PlayerPrefs.GetInt(ClearCountKey, 0);
        }

        private void Start()
        {
            // The true argument also gathers inactive children. Targets start hidden and are
            // switched on later by FillCurrencyTargets.
            if (currencyParent != null)
                currencyTargets.AddRange(currencyParent
                    .GetComponentsInChildren<PinballCurrency>(true));

            // The first OnEnable runs before Start. This flag stops that call from resetting
            // before currencyTargets is filled, so only later re-enables reset the session.
            initialized = true;
            ResetSession();
        }

        private void OnEnable()
        {
            if (initialized && Instance == this)
                ResetSession();
        }

        private void OnDisable()
        {
            // Only the registered instance parks the session; a disabled duplicate leaves the
            // shared objects alone.
            if (Instance != this) return;
            if (paddleFocus != null) paddleFocus.CancelFocus();
            if (cinematic != null) cinematic.RestoreCameraImmediate();
            // The state is set to Ready here without PrepareLaunch, so disabling plays no ready
            // sound and refreshes no UI.
            State = PinballGameState.Ready;
            if (ball != null) ball.SetReady(GetSpawnPosition());
            ReleaseFlippers();
            DeactivateCurrencyTargets();
            if (audioSource != null) audioSource.Stop();
        }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        private void Update()
        {
            // A restart resets the session and skips the rest of this frame, so no old-session
            // timers tick after the reset.
            if (RestartPressed())
            {
                RestartGame();
                return;
            }
            if (State == PinballGameState.Overview)
            {
                // Stage timers use unscaled time, so a changed timeScale cannot stall the overview
                // or the stage-clear countdown.
                overviewRemaining = Mathf.Max(0f, overviewRemaining - Time.unscaledDeltaTime);
                if (overviewRemaining <= 0f)
                {
                    State = PinballGameState.Ready;
                    PinballAudio.Play(PinballSound.BallReady);
                    RefreshUi();
                }
            }
            if (State == PinballGameState.StageClear)
            {
                stageTransitionRemaining -= Time.unscaledDeltaTime;
                // When the clear timer runs out, StartNextStage moves to the next overview or,
                // after the final stage, to GameOver.
                if (stageTransitionRemaining <= 0f) StartNextStage();
            }
            if (EncounterActive)
            {
                // Run time uses unscaled time, while the combo, notice and gem timers below use
                // scaled deltaTime and so slow down with the game.
                RunTimeSeconds += Time.unscaledDeltaTime;
                comboRemaining = Mathf.Max(0f, comboRemaining - Time.deltaTime);
                if (comboRemaining <= 0f) comboCount = 0;
                // The countdown happens inside the condition. The notice is cleared only on the
                // frame the timer drops below zero, and after that it stays negative, which means
                // inactive.
                if (noticeTimer >= 0f && (noticeTimer -= Time.deltaTime) < 0f) transientNotice = string.Empty;
                if (gemRespawnTimer >= 0f)
                {
                    gemRespawnTimer -= Time.deltaTime;
                    if (gemRespawnTimer <= 0f)
                    {
                        gemRespawnTimer = InactiveTimer;
                        FillCurrencyTargets();
                    }
                }
                CheckBallRecovery();
            }
            // The UI is rebuilt at most every 0.1 unscaled seconds, plus an immediate RefreshUi
            // after each gameplay event.
            if (Time.unscaledTime >= nextUiRefreshTime)
            {
                nextUiRefreshTime = Time.unscaledTime + UiRefreshInterval;
                RefreshUi();
            }
        }

        public bool TryLaunch(Vector2 velocity)
        {
            // A launch is rejected unless it points upward and both components are finite. A zero
            // or downward y never starts play.
            if (!CanLaunch || !IsFinite(velocity.x) || !IsFinite(velocity.y) || velocity.y <= 0f) return false;
            // Atan2(x, y) measures the angle from straight up. For example, (20, 5) gives about
            // 76°, which is clamped to 65°. Its length of about 20.6 is clamped to 18, so the ball
            // leaves at about (16.3, 7.6).
            float angle = Mathf.Clamp(Mathf.Atan2(velocity.x, velocity.y) * Mathf.Rad2Deg,
                -MaximumLaunchAngle, MaximumLaunchAngle) * Mathf.Deg2Rad;
            float speed = Mathf.Clamp(velocity.magnitude, MinimumLaunchSpeed, MaximumLaunchSpeed);
            // Playing must be set before FillCurrencyTargets, because that method returns at once
            // unless the encounter is active.
            State = PinballGameState.Playing;
            ball.Launch(GetSpawnPosition(), new Vector2(Mathf.Sin(angle), Mathf.Cos(angle)) * speed);
            // The stall detector restarts at the launch point, so a stall from before the launch
            // is not carried into the new ball.
            stationaryTime = 0f; travelAnchor = ball.Body.position;
            noticeTimer = InactiveTimer; transientNotice = string.Empty;
            FillCurrencyTargets(); RefreshUi();
            return true;
        }

        public void BeginGame()
        {
            // Starts a launch only when CanLaunch allows it, so calls during an overview, a stage
            // clear or game over do nothing.
            if (CanLaunch) PrepareLaunch();
        }

        public void RestartGame()
        {
            if (isActiveAndEnabled) ResetSession();
        }

        // Ignored unless the ball is simulated, so duplicate trigger messages
        // count as a single drain.
        public void RegisterDrain(PinballBall drainedBall)
        {
            // Only the tracked ball counts. The position is read before the ball is reset, so
            // arenaDynamics gets the point where it drained.
            if (!EncounterActive || drainedBall != ball || ball == null || !ball.IsSimulated) return;
            Vector2 drainPosition = drainedBall.Body.position;
            ResetCombo();
            PlaySound(PinballSound.BallLost, lostBallSound);
            // Each drain costs 8 of the 100 health. After twelve drains with no other damage 4
            // health is left, and the thirteenth ends the run as a defeat.
            DamageDefense(DrainDamage);
            if (arenaDynamics != null) arenaDynamics.BallLost(drainPosition);
            if (presentation != null) presentation.PlayBallLostTransition();
            // If DamageDefense ended the run, GameOver stands and the ball is not re-armed.
            // Otherwise PrepareLaunch, and the line after it, clear the DEFENSE HIT notice, so a
            // drain shows no damage message.
            if (State != PinballGameState.GameOver)
            {
                PrepareLaunch();
                transientNotice = string.Empty;
                RefreshUi();
            }
        }

        public void DamageDefense(int damage)
        {
            if (!EncounterActive || damage <= 0) return;
            // Health is clamped at zero, so heavy damage cannot drive it negative. Any hit that
            // reaches zero ends the encounter as a defeat.
            DefenseHealth = Mathf.Max(0, DefenseHealth - damage);
            if (arenaDynamics != null) arenaDynamics.GateHit();
            if (DefenseHealth <= 0)
            {
                PinballAudio.Play(PinballSound.GateDestroyed);
                EndEncounter(false);
            }
            else
            {
                PinballAudio.Play(PinballSound.GateDamaged);
                ShowNotice(string.Format("DEFENSE HIT / -{0}", damage));
            }
            RefreshUi();
        }

        public void RegisterEnemyHit(int scoreValue, bool defeated)
        {
            if (!EncounterActive) return;
            // Each enemy hit extends the combo and is scored with the multiplier, using the combo
            // count that includes this hit.
            AwardScore(scoreValue, countsAsHit: true);
            if (Combat != null) Combat.RegisterEnemyHit(defeated);
            // PinballSound.None makes PlaySound fall back to bumperSound on the local AudioSource,
            // within the impact-sound cooldown.
            PlayImpactSound(PinballSound.None);
            if (defeated) ShowNotice("BOT BROKEN / KEEP THE CHAIN");
            RefreshUi();
        }

        public void ReportImpact(Vector2 position, float strength)
        {
            // Impact feedback does not need an active encounter, only an enabled manager and a
            // finite strength.
            if (!isActiveAndEnabled || arenaDynamics == null || !IsFinite(strength)) return;
            // Strength is scaled and then clamped. A bumper's 0.16 becomes 0.16 × 0.45 = 0.072.
            arenaDynamics.PulseImpact(position, Mathf.Clamp01(strength * FeedbackStrengthScale));
        }

        public void CompleteStage(int stageNumber)
        {
            // A stage is accepted only if it is both the current encounter stage and the next one
            // in order. Repeated or out-of-order reports do nothing, and leaving Playing below
            // also blocks repeats.
            if (!EncounterActive || encounter == null
                || stageNumber != encounter.StageNumber
                || stageNumber != StagesCleared + FirstStageNumber) return;
            StagesCleared = stageNumber;
            // The stage bonus uses the multiplier from before the combo reset below. Clearing
            // stage 2 with a combo of 7 gives 300 × 2 × 2 = 1200.
            AwardScore(StageBonusBase * stageNumber, countsAsHit: false);
            if (paddleFocus != null) paddleFocus.CancelFocus();
            finalClearPending = stageNumber == PinballEncounter.StageCount;
            if (finalClearPending)
            {
                // The time bonus loses 5 points per second of run time and reaches zero at 500 s.
                // For example, 84 health, a best combo of 20 and a 300 s run add 1680 + 300 + 1000
                // = 2980, with no multiplier.
                int timeBonus = Mathf.Max(0, TimeBonusMaximum
                    - Mathf.RoundToInt(RunTimeSeconds * TimeBonusPerSecond));
                AddUnmultipliedScore(DefenseHealth * GateBonusPerPoint + bestCombo
                    * ComboBonusPerHit + timeBonus);
            }
            State = PinballGameState.StageClear;
            PinballAudio.Play(PinballSound.StageClear);
            pendingStage = stageNumber + FirstStageNumber;
            stageTransitionRemaining = StageTransitionDuration;
            // The ball is released from the cradle and the flipper input is dropped during the
            // clear. Combo is reset so it does not carry into the next stage.
            if (ball != null) ball.ReleaseCradle();
            ReleaseFlippers();
            ResetCombo();
            RefreshUi();
        }

        private void StartNextStage()
        {
            // After the final stage the clear timer leads to a victory GameOver, not to another
            // stage.
            if (finalClearPending)
            {
                finalClearPending = false;
                EndEncounter(true);
                return;
            }
            // The guard accepts only stages 2 through StageCount, since stage 1 is started by
            // ResetSession.
            if (encounter == null || pendingStage < FirstStageNumber
                + FirstStageNumber || pendingStage > PinballEncounter.StageCount) return;
            if (ball != null) ball.SetReady(GetSpawnPosition());
            encounter.BeginStage(pendingStage);
            pendingStage = 0;
            PrepareStageOverview();
        }

        private void PrepareStageOverview()
        {
            // The ready sound is held back here because the Overview branch of Update plays it
            // when the overview ends.
            PrepareLaunch(false);
            if (arenaDynamics != null) arenaDynamics.RefreshStageLayout();
            if (lootDirector != null) lootDirector.RefreshStageLoot();
            overviewRemaining = OverviewDuration;
            State = PinballGameState.Overview;
            PinballAudio.Play(PinballSound.StageIntro);
            PinballAudio.PlayStageMusic(encounter != null
                ? encounter.StageNumber
                : FirstStageNumber, 1.25f);
            RefreshUi();
        }

        public void CompleteEncounter()
        {
            // Only the final stage can be completed this way. CompleteStage still checks that it
            // is the next stage in order.
            if (encounter != null
                && encounter.StageNumber == PinballEncounter.StageCount)
                CompleteStage(encounter.StageNumber);
        }

        public void CollectCurrency(PinballCurrency currency)
        {
            // TryMarkCollected is tried last, so the currency is marked only after every other
            // check has passed, and a second report of the same gem fails there.
            if (!EncounterActive || currency == null || !currency.isActiveAndEnabled
                || !currencyTargets.Contains(currency)
                || !currency.TryMarkCollected()) return;
            AwardScore(currency.value, countsAsHit: true);
            gemsCollected++;
            // A collected gem is hidden at once and a refill is scheduled. The scheduled refill,
            // not this method, brings a replacement gem.
            currency.gameObject.SetActive(false);
            ScheduleGemRefill();
            PlaySound(collectSound);
            RefreshUi();
        }

        public void ExpireCurrency(PinballCurrency currency)
        {
            // An expired gem is removed and refilled like a collected one, but it gives no score
            // and no combo.
            if (!EncounterActive || currency == null || !currency.gameObject.activeSelf) return;
            currency.gameObject.SetActive(false);
            ScheduleGemRefill();
        }

        public void RegisterBumperHit(int scoreValue)
        {
            RegisterContactHit(scoreValue, PinballSound.BallBumperHit);
        }

        public void RegisterBreakableHit(int scoreValue)
        {
            RegisterContactHit(scoreValue, PinballSound.None);
        }

        private void RegisterContactHit(int scoreValue, PinballSound impactSound)
        {
            if (!EncounterActive) return;
            // Zero or negative scores add nothing. They do not count as hits, so they neither
            // extend the combo nor add to Combat, though the impact feedback and sound still play.
            AwardScore(scoreValue, countsAsHit: scoreValue > 0);
            if (scoreValue > 0 && Combat != null) Combat.RegisterBumperHit();
            if (ball != null) ReportImpact(ball.Body.position, BumperFeedbackStrength);
            PlayImpactSound(impactSound);
            RefreshUi();
        }

        public void PlayFlipperSound()
        {
            if (EncounterActive) PlaySound(PinballSound.FlipperRaise, flipperSound);
        }

        /// <summary>
        /// Clears the flags and counters in place and counts up SessionNumber. It then restarts the
        /// encounter at stage 1 and enters the overview. The overview refills nothing, because
        /// FillCurrencyTargets needs Playing.
        /// </summary>
        private void ResetSession()
        {
            if (paddleFocus != null) paddleFocus.CancelFocus();
            if (cinematic != null) cinematic.RestoreCameraImmediate();
            State = PinballGameState.Ready;
            overviewRemaining = 0f;
            finalClearPending = false;
            SessionNumber++;
            RunTimeSeconds = 0f; StagesCleared = 0; pendingStage = 0;
            stageTransitionRemaining = 0f; runRecorded = false; IsNewBest = false;
            DefenseHealth = MaximumDefenseHealth;
            Victory = false; score = 0; bestCombo = 0; gemsCollected = 0;
            gemRespawnTimer = InactiveTimer; nextImpactSoundTime = 0f;
            ResetCombo(); DeactivateCurrencyTargets();
            if (leftFlipper != null) leftFlipper.ResetFlipper();
            if (rightFlipper != null) rightFlipper.ResetFlipper();
            if (audioSource != null) audioSource.Stop();
            if (encounter != null) encounter.BeginStage(FirstStageNumber);
            PrepareStageOverview();
        }

        private void PrepareLaunch(bool announceReady = true)
        {
            // Called for the first launch, for relaunch after a drain and for recall. The ball
            // goes back to the spawn point and held flipper input is dropped.
            State = PinballGameState.Ready;
            if (announceReady) PinballAudio.Play(PinballSound.BallReady);
            noticeTimer = InactiveTimer; transientNotice = string.Empty;
            stationaryTime = 0f;
            if (ball != null) ball.SetReady(GetSpawnPosition());
            ReleaseFlippers(); RefreshUi();
        }

        private void EndEncounter(bool victory)
        {
            if (paddleFocus != null) paddleFocus.CancelFocus();
            Victory = victory;
            State = PinballGameState.GameOver;
            // A victory leaves the music playing, while a defeat fades it out over 1.5 s.
            if (victory) PinballAudio.Play(PinballSound.RunComplete);
            else
            {
                PinballAudio.Play(PinballSound.GameOver);
                PinballAudio.StopMusic(GameOverMusicFadeSeconds);
            }
            // RecordRun runs before the ball is reset so that the final score and time are saved.
            RecordRun();
            if (ball != null) ball.SetReady(GetSpawnPosition());
            ReleaseFlippers(); DeactivateCurrencyTargets(); RefreshUi();
        }

        private void AddUnmultipliedScore(int value)
        {
            // Negative values are ignored. The sum is widened to long and capped, so score stays
            // at int.MaxValue instead of wrapping.
            score = (int)Math.Min(int.MaxValue, (long)score + Mathf.Max(0, value));
        }

        private void RecordRun()
        {
            // runRecorded allows only one save per session, and ResetSession clears it.
            if (runRecorded) return;
            runRecorded = true;
            // IsNewBest is worked out before BestScore is raised. Only a strictly higher score
            // counts, so a tie is not a new best.
            IsNewBest = score > BestScore;
            BestScore = Mathf.Max(BestScore, score);
            PlayerPrefs.SetInt(BestScoreKey, BestScore);
            if (Victory)
            {
                CompletedRuns++;
                // A stored clear time of zero means no clear yet, so the first victory always sets
                // it. Defeats save only the best score.
                if (BestClearTime <= 0f || RunTimeSeconds < BestClearTime)
                    BestClearTime = RunTimeSeconds;
                PlayerPrefs.SetFloat(BestTimeKey, BestClearTime);
                PlayerPrefs.SetInt(ClearCountKey, CompletedRuns);
            }
            PlayerPrefs.Save();
        }

        private void CheckBallRecovery()
        {
            if (ball == null || !ball.IsSimulated) return;
            Vector2 position = ball.Body.position;
            // A ball outside the bounding box is treated as drained, with the same damage and
            // relaunch as a drain trigger.
            if (Mathf.Abs(position.x) > OutOfBoundsX || position.y < OutOfBoundsBottom
                || position.y > OutOfBoundsTop) { RegisterDrain(ball); return; }
            bool controllable = (leftFlipper != null && leftFlipper.IsBallInShotRange(ball))
                || (rightFlipper != null && rightFlipper.IsBallInShotRange(ball));
            // A cradled ball, or one within reach of a flipper, is under the player's control, so
            // the stall timer restarts.
            if (ball.IsCradled || controllable) { travelAnchor = position; stationaryTime = 0f; return; }
            // Squared distances avoid a square root. Moving more than 0.18 units from the anchor
            // counts as travel and moves the anchor.
            if ((position - travelAnchor).sqrMagnitude > RecallTravelRadius * RecallTravelRadius)
            { travelAnchor = position; stationaryTime = 0f; return; }
            stationaryTime += Time.deltaTime;
            if (stationaryTime < RecallDelay) return;
            // A ball that jitters inside the radius for 4 s is re-armed with no health loss. The
            // recall notice is set after PrepareLaunch, which would otherwise clear it.
            PrepareLaunch(); transientNotice = "BALL RECALLED / FREE RELAUNCH"; RefreshUi();
        }

        private void AwardScore(int scoreValue, bool countsAsHit)
        {
            if (countsAsHit)
            {
                // The multiplier is read after the increment. With 4 hits, the next one makes 5,
                // so a 10-point hit scores 10 × 2 = 20.
                if (comboCount < int.MaxValue) comboCount++;
                bestCombo = Mathf.Max(bestCombo, comboCount);
                comboRemaining = ComboWindowSeconds;
                if (comboCount >= MinimumComboForSound)
                    PinballAudio.Play(PinballSound.ComboIncrease);
            }
            long value = (long)Mathf.Max(0, scoreValue) * GetScoreMultiplier();
            // Score and value are added as long and capped, so a large multiplied award stops at
            // int.MaxValue.
            score = (int)Math.Min(int.MaxValue, score + value);
        }

        private int GetScoreMultiplier()
        {
            // Integer division gives ×1 for 0–4 hits, ×2 for 5–9, ×3 for 10–14 and ×4 from 15 hits
            // upward.
            return Mathf.Min(MaximumMultiplier, 1 + comboCount / HitsPerMultiplierStep);
        }

        private void ResetCombo()
        {
            comboCount = 0;
            comboRemaining = 0f;
        }

        private void ScheduleGemRefill()
        {
            float delay = Mathf.Max(0f, gemRespawnDelay);
            // The earlier deadline is kept, so gems collected in quick succession do not delay a
            // refill already scheduled. A delay of 0 sets the timer to 0, and the next Update
            // refills the targets.
            if (gemRespawnTimer < 0f || delay < gemRespawnTimer) gemRespawnTimer = delay;
        }

        private void FillCurrencyTargets()
        {
            if (!EncounterActive) return;
            int availableSlots = 0;
            availableCurrencyTargets.Clear();
            foreach (PinballCurrency currency in currencyTargets)
            {
                // Disabled components are neither counted nor chosen. Active objects fill slots,
                // and inactive ones become candidates.
                if (currency == null || !currency.enabled) continue;
                if (currency.gameObject.activeSelf) availableSlots++;
                else availableCurrencyTargets.Add(currency);
            }
            // The target is capped by the total list size, which includes null and disabled
            // entries, so fewer targets may light up than the cap allows.
            int activeTarget = Mathf.Min(Mathf.Max(0, activeGemCount), currencyTargets.Count);
            while (availableSlots < activeTarget && availableCurrencyTargets.Count > 0)
            {
                // Candidates are removed as they are chosen, so each refill picks distinct targets
                // at random without repeats.
                int index = UnityEngine.Random.Range(0, availableCurrencyTargets.Count);
                PinballCurrency selected = availableCurrencyTargets[index];
                availableCurrencyTargets.RemoveAt(index);
                selected.Activate(); availableSlots++;
            }
        }

        private void DeactivateCurrencyTargets()
        {
            foreach (PinballCurrency currency in currencyTargets)
                if (currency != null && currency.gameObject.activeSelf) currency.gameObject.SetActive(false);
        }

        private Vector2 GetSpawnPosition()
        {
            // The spawn point is read every time it is used, so moving ballSpawnPoint in the scene
            // moves later launches.
            return ballSpawnPoint != null ? (Vector2)ballSpawnPoint.position : DefaultSpawnPosition;
        }

        private void ReleaseFlippers()
        {
            if (leftFlipper != null) leftFlipper.ReleaseInput();
            if (rightFlipper != null) rightFlipper.ReleaseInput();
        }

        private void ShowNotice(string message)
        {
            transientNotice = message; noticeTimer = NoticeDuration;
        }

        private void RefreshUi()
        {
            if (stageText != null && encounter != null)
                stageText.text = string.Format("STAGE {0} / {1}", encounter.StageNumber, PinballEncounter.StageCount);
            if (recordText != null)
            {
                // Run time is split into whole minutes and seconds. For example, 125.7 s shows as
                // RUN 02:05.
                int minutes = Mathf.FloorToInt(RunTimeSeconds / 60f);
                int seconds = Mathf.FloorToInt(RunTimeSeconds % 60f);
                recordText.text = string.Format("RUN {0:00}:{1:00}", minutes, seconds);
            }
            if (routeText != null && encounter != null)
            {
                string route;
                // The briefing text follows the stage number. Stage 5, and any number other than 1
                // to 4, shows the final-stage text.
                switch (encounter.StageNumber)
                {
                    case 1: route = "<b>HIT. BREAK. RECHARGE.</b>\n\nSix bots / 40 HP each.\n20 normal / 40 dash critical.\n\nBreak a cube, then collect\nits diamond to refill your dash.\nThe center cradle holds the ball."; break;
                    case 2: route = "<b>PLAY THE BANK</b>\n\nStaggered bumpers redirect shots.\nArmored bots take two hits.\n\nUse SPACE near a target.\nLet the ball return, then aim again."; break;
                    case 3: route = "<b>ATTACK / RETURN</b>\n\nCYAN / left lane sends straight up.\nAMBER / right lane sends straight down.\n\nEach boost overpowers your current speed."; break;
                    case 4: route = "<b>CROSSOVER RETURN</b>\n\nSame-color portals are linked.\nEnter either portal to teleport.\nThe exit boosts you away from it.\n\nReflect red artillery with the ball.\nPaddles cannot reflect shots."; break;
                    default: route = "<b>THE FINAL CIRCUIT</b>\n\nTwo same-color portal pairs.\nOne straight attack lane / one return lane.\n\nBreak the artillery boss.\nReflected shots deal 60 damage.\nKeep the gate alive for a high rank."; break;
                }
                routeText.text = route;
            }
            if (scoreText != null) scoreText.text = string.Format("SCORE {0:000000}", score);
            // The remaining-enemies count is clamped at zero in case the defeated count goes above
            // the total.
            if (livesText != null && encounter != null)
                livesText.text = string.Format("ENEMIES LEFT {0}",
                    Mathf.Max(0, encounter.StageEnemyCount - encounter.StageDefeatedCount));
            if (skillText != null) skillText.text = string.Empty;
            // The combo line shows only while a combo is live. The timer in it is comboRemaining
            // in seconds.
            if (comboText != null)
                comboText.text = comboCount > 0
                    ? string.Format("COMBO {0:00} / x{1}\n{2:0.0}s / BEST {3}",
                        comboCount, GetScoreMultiplier(), comboRemaining, bestCombo)
                    : string.Empty;
            if (statusText != null)
            {
                statusText.text = transientNotice;
            }
        }

        private void PlayImpactSound(PinballSound sound)
        {
            // Impact sounds within 0.08 s of the last one are dropped, not queued. The cooldown
            // uses scaled time.
            if (Time.time < nextImpactSoundTime) return;
            nextImpactSoundTime = Time.time + ImpactSoundCooldown;
            PlaySound(sound, bumperSound);
        }

        private void PlaySound(PinballSound sound, AudioClip legacyClip)
        {
            // The shared audio system is tried first. The assigned clip plays on the local
            // AudioSource only for PinballSound.None or when Play returns false.
            if (sound != PinballSound.None && PinballAudio.Play(sound)) return;
            PlaySound(legacyClip);
        }

        private void PlaySound(AudioClip clip)
        {
            // A missing source or clip means silence, not an error.
            if (audioSource != null && clip != null) audioSource.PlayOneShot(clip, SoundVolume);
        }

        /// <summary>
        /// Rejects NaN and both infinities, so they never reach the angle, speed or feedback maths.
        /// </summary>
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static bool RestartPressed()
        {
            // Keyboard.current is null when no keyboard is connected. Restart then never fires.
            return Keyboard.current != null && Keyboard.current.rKey.wasPressedThisFrame;
        }
    }
}
