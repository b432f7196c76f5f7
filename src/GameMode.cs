namespace BlockBlockGoose;

/// <summary>
/// The difficulty modes a game can be played in.
/// </summary>
public enum GameMode
{
    Easy,
    Medium,
    Hard,
    TimedMedium,
    TimedHard
}
