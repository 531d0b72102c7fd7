/*
 * Names the ambience tracks and the individual sound cues of the pinball prototype, grouped by UI,
 * stage, ball, flipper, dash, combo, enemy, elite, boss, projectile, gate, crate and diamond
 * events.
 */
using UnityEngine;

namespace PinballPrototype
{
    public enum PinballAmbience
    {
        /// <summary>
        /// None is the zero value, so an unassigned ambience field defaults to no track.
        /// </summary>
        None,
        Menu,
        Gameplay
    }

    /// <summary>
    /// Cues are passed to PinballAudio.Play, as PinballUiSound does for the Ui entries; None, at
    /// zero, is the default.
    /// </summary>
    public enum PinballSound
    {
        None,
        UiHover,
        UiClick,
        UiBack,
        UiPlay,
        UiSliderTick,
        StageIntro,
        StageClear,
        GameOver,
        RunComplete,
        BallReady,
        BallLaunch,
        BallWallHit,
        BallFlipperHit,
        BallBumperHit,
        BallLost,
        FlipperRaise,
        FlipperLower,
        DashCharged,
        DashStart,
        DashHit,
        CriticalHit,
        FrenzyStart,
        FrenzyEnd,
        ComboIncrease,
        EnemyPortalOpen,
        EnemyPortalClose,
        EnemySpawn,
        EnemyHit,
        EnemyDeath,
        EnemyAttackWindup,
        EnemyReachGate,
        EliteSpawn,
        EliteHit,
        EliteDeath,
        EliteShotCharge,
        EliteShotFire,
        BossSpawn,
        BossDeath,
        ProjectileReflect,
        ProjectileGateImpact,
        GateDamaged,
        GateDestroyed,
        CrateHit,
        CrateBreak,
        DiamondDrop,
        DiamondCollect
    }
}
