/// <summary>
/// Lists the game's phases, from preparation through pause to game over.
/// </summary>
public enum GameState
{
    Prepare,
    Playing,
    Paused,
    PreGameOver,
    GameOver
}
