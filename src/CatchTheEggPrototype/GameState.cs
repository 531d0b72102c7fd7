/*
 * Lists the three phases of the egg-catching game.
 */
namespace CatchTheEggPrototype
{
    public enum GameState
    {
        beforeStart,
        gamePlay,
        gameOver
    }
}
