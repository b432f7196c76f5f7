namespace BlockBlockGoose;

/// <summary>
/// Provides global game settings and configuration.
/// </summary>
public static class GameSettings
{
    private const string GameModeKey = "GameMode";

    /// <summary>
    /// Gets or sets the current game mode.
    /// </summary>
    public static GameMode CurrentMode
    {
        get
        {
            // A missing key falls back to Medium.
            var str = Microsoft.Maui.Storage.Preferences.Get(GameModeKey, GameMode.Medium.ToString());
            // A stored string that no longer parses as a GameMode also yields Medium.
            return Enum.TryParse<GameMode>(str, out var mode) ? mode : GameMode.Medium;
        }
        set => Microsoft.Maui.Storage.Preferences.Set(GameModeKey, value.ToString());
    }

    /// <summary>
    /// Gets or sets whether Medium mode should use the maximum shape size.
    /// </summary>
    public static bool MediumUseMaxShapes { get; set; } = false;
}
