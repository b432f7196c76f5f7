/*
 * Handles the shell's flyout menu: toggling sound, starting a new game, changing difficulty,
 * showing about and help text, and exiting. The sound setting lives in platform Preferences under
 * one key that defaults to true. The menu item's label is recomputed from that stored value after
 * load and after each toggle. New game and mode changes both reset a MainPage, first navigating to
 * the //MainPage route when another page is showing. The chosen difficulty is written to the
 * static GameSettings.CurrentMode before that reset.
 */
namespace BlockBlockGoose {
    using System;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Maui;
    using Microsoft.Maui.ApplicationModel;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Xaml;
    using Microsoft.Maui.Controls.Internals;
    using Microsoft.Maui.Controls.Shapes;
    using Microsoft.Maui.Devices;
    using Microsoft.Maui.Storage;
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Skip)]
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("AppShell.xaml")]
    public class AppShell : global::Microsoft.Maui.Controls.Shell {
        /// <summary>
        /// Preferences key used by both the label refresh and the toggle handler. Both read it with
        /// a default of true, so sound counts as on until it is first toggled.
        /// </summary>
        private const string SoundEnabledKey = "SoundEnabled";
        /// <summary>
        /// Set by InitializeComponent through FindByName, which can yield null when no element
        /// carries this name. UpdateSoundMenuItemText checks for that case.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private global::Microsoft.Maui.Controls.MenuItem SoundToggleMenuItem;
        public AppShell()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because before it the field is still null and
            // the label would keep its markup text.
            UpdateSoundMenuItemText();
        }
        private void UpdateSoundMenuItemText()
        {
            bool enabled = Preferences.Get(SoundEnabledKey, true);
            // Without the menu item the stored value is still read, but nothing is shown.
            if (SoundToggleMenuItem != null)
                SoundToggleMenuItem.Text = enabled ? "Sound: On" : "Sound: Off";
        }
        // Handlers
        private async void OnToggleSoundClicked(object? sender, EventArgs e)
        {
            // Closes the flyout first, so the menu is dismissed before the confirmation dialog
            // appears.
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
            bool enabled = Preferences.Get(SoundEnabledKey, true);
            // A stored true, or no stored value yet, becomes false, and a stored false becomes
            // true.
            bool newEnabled = !enabled;
            Preferences.Set(SoundEnabledKey, newEnabled);
            // Re-reads the value just written, so the label always matches the stored preference.
            UpdateSoundMenuItemText();
            await global::Microsoft.Maui.Controls.Shell.Current.DisplayAlert(
                "Sound",
                newEnabled ? "Sound is now On" : "Sound is now Off",
                "OK");
        }
        private async void OnNewGameClicked(object? sender, EventArgs e)
        {
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
            // The null-conditional covers a missing current page, and a null page falls into the
            // navigation branch.
            var page = global::Microsoft.Maui.Controls.Shell.Current?.CurrentPage;
            if (page is MainPage mainPage)
            {
                mainPage.ResetGame();
            }
            else
            {
                // After switching to the MainPage route, the current page is read again, because
                // the reset must reach the page that is showing after navigation.
                await global::Microsoft.Maui.Controls.Shell.Current.GoToAsync("//MainPage");
                mainPage = global::Microsoft.Maui.Controls.Shell.Current?.CurrentPage as MainPage;
                // If navigation did not land on a MainPage, the cast yields null and nothing is
                // reset.
                mainPage?.ResetGame();
            }
        }
        private async void OnAboutClicked(object? sender, EventArgs e)
        {
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
            var appName = AppInfo.Current.Name;
            // The version label is a fixed string here, not read from AppInfo.
            var version = "2025.11.19";
            var platform = DeviceInfo.Current.Platform.ToString();
            var osVersion = DeviceInfo.Current.VersionString;
            var manufacturer = DeviceInfo.Current.Manufacturer;
            var model = DeviceInfo.Current.Model;
            var deviceType = DeviceInfo.Current.DeviceType.ToString();
            var idiom = DeviceInfo.Current.Idiom.ToString();
            // Width and Height are in pixels and Density is the scale factor, all taken from the
            // main display at the moment of the tap.
            var di = DeviceDisplay.Current.MainDisplayInfo;
            var width = di.Width;
            var height = di.Height;
            var density = di.Density;
            var orientation = di.Orientation.ToString();
            var framework = RuntimeInformation.FrameworkDescription;
            var osDescription = RuntimeInformation.OSDescription;
            var processArch = RuntimeInformation.ProcessArchitecture.ToString();
            var osArch = RuntimeInformation.OSArchitecture.ToString();
            // CurrentCulture drives number and date formatting, while CurrentUICulture drives
            // resource lookup, so the two can differ.
            var culture = CultureInfo.CurrentCulture.Name;
            var uiCulture = CultureInfo.CurrentUICulture.Name;
            var sb = new StringBuilder();
            sb.AppendLine($"{appName}");
            sb.AppendLine($"Version: {version}");
            sb.AppendLine();
            sb.AppendLine("Environment");
            sb.AppendLine($"- Platform: {platform}");
            sb.AppendLine($"- OS Version: {osVersion}");
            sb.AppendLine($"- Runtime: {framework}");
            sb.AppendLine($"- OS: {osDescription}");
            sb.AppendLine($"- Arch: {processArch} (proc) / {osArch} (OS)");
            sb.AppendLine($"- Culture: {culture} (UI: {uiCulture})");
            sb.AppendLine();
            sb.AppendLine("Device");
            sb.AppendLine($"- Manufacturer: {manufacturer}");
            sb.AppendLine($"- Model: {model}");
            sb.AppendLine($"- Idiom: {idiom}");
            sb.AppendLine($"- Type: {deviceType}");
            sb.AppendLine();
            sb.AppendLine("Display");
            // Density uses the format 0.##, which keeps at most two decimals and drops trailing
            // zeros: 2.5 prints as 2.5 and 3 prints as 3.
            sb.AppendLine($"- Resolution: {width}x{height} px @ {density:0.##} dppx");
            sb.AppendLine($"- Orientation: {orientation}");
            await global::Microsoft.Maui.Controls.Shell.Current.DisplayAlertAsync(
                "About BlockBlockGoose",
                sb.ToString(),
                "OK");
        }
        private async void OnExitClicked(object? sender, EventArgs e)
        {
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
            // Returns the text of the tapped button. Only an exact match on Exit continues, so
            // Cancel or a dismissal returns early.
            var choice = await global::Microsoft.Maui.Controls.Shell.Current.DisplayActionSheetAsync("Exit Game?", "Cancel", "Exit");
            if (choice != "Exit")
                return;
            // Closes application by terminating the process (simple & cross-platform)
            Environment.Exit(0);
        }
        private async void OnChangeModeClicked(object? sender, EventArgs e)
        {
            // Captured before the sheet opens, so an unexpected answer falls back to it and leaves
            // the mode unchanged.
            var current = GameSettings.CurrentMode;
            // Passing null as the destruction button means the sheet shows Cancel plus the five
            // mode buttons only.
            var action = await DisplayActionSheet("Select Difficulty Level", "Cancel", null, "Easy", "Medium", "Hard", "Timed (Medium)", "Timed (Hard)");
            // A null result or Cancel returns before the flyout is closed at the end of this
            // method.
            if (action is null || action == "Cancel") return;
            // Maps button text to GameMode. The strings must match the sheet's labels exactly; for
            // example, "Timed (Hard)" gives GameMode.TimedHard.
            GameMode chosen = action switch
            {
                "Easy" => GameMode.Easy,
                "Medium" => GameMode.Medium,
                "Hard" => GameMode.Hard,
                "Timed (Medium)" => GameMode.TimedMedium,
                "Timed (Hard)" => GameMode.TimedHard,
                _ => current
            };
            // Choosing the mode that is already active skips the reset, so a game in progress is
            // kept.
            if (chosen != current)
            {
                // Stored before the reset, so the reset runs with the newly chosen mode in
                // GameSettings.
                GameSettings.CurrentMode = chosen;
                var page = global::Microsoft.Maui.Controls.Shell.Current?.CurrentPage;
                if (page is MainPage mainPage)
                {
                    mainPage.ResetGame();
                }
                else
                {
                    // Same navigate-then-reread pattern as the new-game handler. If the page after
                    // navigation is not a MainPage, the mode stays changed but no reset occurs.
                    await global::Microsoft.Maui.Controls.Shell.Current.GoToAsync("//MainPage");
                    page = global::Microsoft.Maui.Controls.Shell.Current?.CurrentPage;
                    if (page is MainPage newMainPage)
                        newMainPage.ResetGame();
                }
            }
            // Unlike the other handlers, this one closes the flyout only here, after the sheet and
            // any reset.
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
        }
        private async void OnHowToPlayClicked(object? sender, EventArgs e)
        {
            global::Microsoft.Maui.Controls.Shell.Current.FlyoutIsPresented = false;
            // Help text is built from CRLF-separated lines. Its rules and numbers are display text
            // only and are not computed from any game code in this class.
            string text =
                "Goal\r\n" +
                "Fill the 10x10 board with the three available pieces. Clear full rows or columns to earn points and free space. The game ends when none of the remaining pieces can be placed.\r\n\r\n" +
                "Placing Pieces\r\n" +
                "Desktop: Drag a piece from the tray onto the board.\r\n" +
                "Mobile: Press and drag; a floating preview appears. A red X overlay in the tray means that piece cannot be placed anywhere.\r\n" +
                "A translucent preview shows where a piece would land. Red preview = invalid placement.\r\n\r\n" +
                "Scoring (per placement)\r\n" +
                "Base: +1 point per cell placed.\r\n" +
                "Line Clears: +10 per cleared row and +10 per cleared column.\r\n" +
                "Clear Streak Bonus (rows+columns cleared at once):\r\n" +
                "  1 => +100\r\n  2 => +300\r\n  3 => +600\r\n  4 => +1000\r\n  5 => +2000\r\n  6 => +4000\r\n  7 or more => +10000\r\n\r\n" +
                "Color Bonuses (not in Easy)\r\n" +
                "If an entire cleared row is one color: +5000 per row.\r\n" +
                "If an entire cleared column is one color: +5000 per column.\r\n\r\n" +
                "Board Clear Bonus (not in Easy)\r\n" +
                "If after a placement the board becomes completely empty:\r\n" +
                "  Medium / Timed (Medium): +20,000\r\n" +
                "  Hard / Timed (Hard): +50,000\r\n\r\n" +
                "Difficulty & Modes\r\n" +
                "Easy:\r\n" +
                "  - Only 6 simpler shapes.\r\n" +
                "  - All pieces share one color.\r\n" +
                "  - No uniform color bonuses.\r\n" +
                "Medium:\r\n" +
                "  - 9 shapes initially.\r\n" +
                "  - After score > 200,000: full shape set unlocks for the rest of the game.\r\n" +
                "Hard:\r\n" +
                "  - Full shape set always.\r\n" +
                "  - Many pieces are multi-colored (enables uniform color bonuses).\r\n" +
                "Timed (Medium / Hard):\r\n" +
                "  - 300 second timer.\r\n" +
                "  - Timed Medium uses full shape set (like Hard).\r\n" +
                "  - Timed Hard also has multi-colored pieces.\r\n\r\n" +
                "Shape Generation\r\n" +
                "Pieces will be rotated randomly. Hard (and Timed Hard) may produce multi-colored pieces (each occupied cell may differ).\r\n\r\n" +
                "Strategy Tips\r\n" +
                "- Avoid sealing off small isolated pockets.\r\n" +
                "- Clearing multiple lines together yields large tier bonuses.\r\n" +
                "- In Medium, push for 200,000 early to unlock the full shape pool.\r\n" +
                "- In Hard, aim for uniform color lines using solid-colored pieces.\r\n" +
                "- Board clears are powerful; plan sequences to flush the grid.\r\n\r\n" +
                "High Scores\r\n" +
                "Each mode tracks its own high score separately.\r\n\r\n" +
                "Have fun honking rows and columns!";
            // Shown with a single dismiss button, so the call completes once the dialog is closed.
            await global::Microsoft.Maui.Controls.Shell.Current.DisplayAlert("How To Play", text, "Got it!");
        }
        /// <summary>
        /// Loads the AppShell.xaml markup into this shell, then looks up the named menu item.
        /// MemberNotNull tells nullability analysis that the field is assigned once this method
        /// returns, which is why the constructor calls it before reading the preference.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        [global::System.Diagnostics.CodeAnalysis.MemberNotNull(nameof(SoundToggleMenuItem))]
        private void InitializeComponent() {
            global::Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(this, typeof(AppShell));
            SoundToggleMenuItem = this.FindByName<global::Microsoft.Maui.Controls.MenuItem>("SoundToggleMenuItem");
        }
    }
}
