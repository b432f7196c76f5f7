using Microsoft.Maui.LifecycleEvents;
using Microsoft.Extensions.Logging;

namespace BlockBlockGoose;

/// <summary>
/// Configures and builds the MAUI application.
/// </summary>
public static class MauiProgram
{
    /// <summary>
    /// Creates and configures the MAUI application instance.
    /// </summary>
    /// <returns>Configured MAUI app.</returns>
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder.UseMauiApp<App>()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            })
            .ConfigureLifecycleEvents(events =>
            {
#if IOS
                events.AddiOS(ios => {
                    ios.FinishedLaunching((app, opts) =>
                    {
                        try
                        {
                            AVFoundation.AVAudioSession.SharedInstance()
                                .SetCategory(AVFoundation.AVAudioSessionCategory.Playback,
                                              AVFoundation.AVAudioSessionCategoryOptions.MixWithOthers);
                            AVFoundation.AVAudioSession.SharedInstance().SetActive(true);
                        }
                        catch { }

                        return true;
                    });
                });
#endif
            });

#if DEBUG
        builder.Logging.AddDebug();
#endif

        return builder.Build();
    }
}
