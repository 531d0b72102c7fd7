/*
 * Lists the pinball game's phases, including menu, overview and encounter states.
 */
namespace PinballPrototype
{
    public enum PinballGameState
    {
        Ready,
        Playing,
        GameOver,
        StageClear,
        Overview,
        EncounterPrepared,
        Menu
    }
}
