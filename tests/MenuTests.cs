/*
 * Drives the launched phone through its menu, mode sheet and alerts as a user would, then checks
 * the screen and the values kept in MAUI Preferences. Each step answers the dialog the step before
 * it opened, so the calls must follow the order in which the page asks its questions. The last
 * test instead runs the built app as its own process and types commands into it.
 */
using System.Diagnostics;
using Microsoft.Maui.Storage;
using Xunit;
using static BlockBlockGoose.Tests.TestApp;

namespace BlockBlockGoose.Tests;

public class MenuTests
{
    [Fact]
    public void ChangingModeStoresItAndResetsWhileTheSameModeOrCancelChangesNothing()
    {
        var phone = Launch();
        // Stored before the mode changes, so loading Easy must show this value instead of zero.
        Preferences.Set("HighScore_Easy", 1234);

        phone.ChangeMode("Easy");

        Assert.Equal("BBG - Easy", phone.Screen().Title);
        Assert.Equal("1234", phone.Screen().LabelAfter("High Score"));
        Assert.Equal("Easy", Preferences.Get("GameMode", ""));

        phone.Drag(1, 0, 0);
        var board = phone.Screen().Board();
        // Picking the mode already in play, then cancelling the mode sheet, must leave both the
        // placed piece and the title as they were.
        phone.ChangeMode("Easy");
        phone.ChangeMode("Cancel");

        Assert.Equal(board, phone.Screen().Board());
        Assert.Equal("BBG - Easy", phone.Screen().Title);
    }

    [Fact]
    public void ATimedGameCountsDownFromFiveMinutesAndEndsAtZeroOrTurnsToMediumWhenNotStarted()
    {
        var phone = Launch();
        phone.ChangeMode("Timed (Medium)");
        Assert.Equal("Start Timer?", phone.Screen().Dialog?.Title);

        phone.Answer("Start");
        Assert.Contains("Time: 05:00", phone.Screen().Labels);
        phone.Wait(2);
        Assert.Contains("Time: 04:58", phone.Screen().Labels);

        // Two seconds before the end:
        phone.Page.GetType().GetField("_timeRemaining", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(phone.Page, 2);
        phone.Wait(2);
        Assert.Equal("Game Over", phone.Screen().Dialog?.Title);

        phone.Answer("OK");
        Assert.Equal("Start Timer?", phone.Screen().Dialog?.Title);
        phone.Answer("Not now");
        Assert.Equal("BBG - Medium", phone.Screen().Title);
        Assert.Equal("Medium", Preferences.Get("GameMode", ""));
        Assert.DoesNotContain(phone.Screen().Labels, label => label.StartsWith("Time:"));
    }

    [Fact]
    public void TheSoundItemFlipsAndStoresTheSetting()
    {
        var phone = Launch();
        phone.Menu();
        Assert.Contains("Sound: On", phone.Screen().Flyout!);

        phone.Menu("Sound: On");

        Assert.Equal("Sound is now Off", phone.Screen().Dialog?.Message);
        // Read with the opposite default, so the assertion passes only if the key was actually
        // written.
        Assert.False(Preferences.Get("SoundEnabled", true));
        phone.Answer("OK");
        phone.Menu("Sound: Off");
        Assert.Equal("Sound is now On", phone.Screen().Dialog?.Message);
        Assert.True(Preferences.Get("SoundEnabled", false));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void NewGameResetsTheGameInPlace(bool fromMenu)
    {
        var phone = Launch();
        phone.Drag(1, 0, 0);
        Assert.NotEqual(0, phone.Screen().Score());

        // Tap and Menu return whether the button or item was found, so New Game must exist in both
        // places.
        Assert.True(fromMenu ? phone.Menu("New Game") : phone.Tap("New Game"));

        Assert.Equal(0, phone.Screen().Score());
        Assert.Equal(EmptyBoard, phone.Screen().Board());
    }

    [Fact]
    public void HowToPlayShowsTheRules()
    {
        var phone = Launch();

        phone.Menu("How To Play");

        Assert.Equal("How To Play", phone.Screen().Dialog?.Title);
        Assert.Contains("Desktop: Drag a piece from the tray onto the board.", phone.Screen().Dialog!.Message);
        Assert.True(phone.Answer("Got it!"));
    }

    [Fact]
    public void AboutDescribesTheAppAndTheDevice()
    {
        var phone = Launch();

        phone.Menu("About");

        var about = phone.Screen().Dialog!;
        Assert.Equal("About BlockBlockGoose", about.Title);
        foreach (var fact in new[] { "BlockBlockGoose", "Version: 2025.11.19", "Runtime: .NET", "Idiom: Phone", "Type: Virtual", "Resolution: 390x844 px @ 1 dppx", "Orientation: Portrait" })
            Assert.Contains(fact, about.Message);
    }

    [Fact]
    public void ExitAsksFirstAndYesQuitsTheApp()
    {
        var phone = Launch();
        phone.Tap("Exit");
        phone.Answer("No");
        phone.Menu("Exit");
        // Answering No to the button's prompt and Cancel to the menu's prompt must both close the
        // alert without ending the app.
        phone.Answer("Cancel");
        Assert.False(phone.Ended);
        Assert.Null(phone.Screen().Dialog);

        phone.Tap("Exit");
        phone.Answer("Yes");

        Assert.True(phone.Ended);
    }

    [Fact]
    public void TheMenusExitEndsTheProcess()
    {
        // XDG_DATA_HOME, which .NET uses on Linux for the local application data folder, points at
        // a new temporary directory for this run.
        var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "BlockBlockGoose.dll")])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["XDG_DATA_HOME"] = Directory.CreateTempSubdirectory("bbg-test").FullName }
        };
        using var app = Process.Start(start)!;
        app.StandardInput.WriteLine("menu Exit");
        app.StandardInput.WriteLine("answer Exit");
        app.StandardInput.WriteLine("screen");
        // ReadToEnd blocks until the app closes its output, normally when it exits, which is why
        // it comes before WaitForExit.
        var output = app.StandardOutput.ReadToEnd();

        Assert.True(app.WaitForExit(30_000));
        Assert.Equal(0, app.ExitCode);
        Assert.Contains("Exit Game?", output);
        // The in-process phone would answer with "(the app has ended)". Here that text must never
        // show and the title header must appear exactly twice, so any further screen printed after
        // the exit fails the test.
        Assert.DoesNotContain("(the app has ended)", output);
        Assert.Equal(2, output.Split("==== BBG - Medium ====").Length - 1);
    }
}
