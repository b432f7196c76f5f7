using Foundation;

namespace BlockBlockGoose;

/// <summary>
/// iOS application delegate.
/// </summary>
[Register("AppDelegate")]
public class AppDelegate : MauiUIApplicationDelegate
{
    /// <summary>
    /// Creates the maui application.
    /// </summary>
    /// <returns>Configured MAUI app.</returns>
    protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
