/*
 * Starts the application. The constructor loads the App.xaml markup into this instance at runtime.
 * Each window the platform requests is built around a new AppShell, which hosts the app's
 * navigation.
 */
namespace BlockBlockGoose {
    using System.Linq;
    using Microsoft.Maui;
    using Microsoft.Maui.Controls;
    using Microsoft.Maui.Controls.Xaml;
    using Microsoft.Maui.Controls.Internals;
    using Microsoft.Maui.Controls.Shapes;
    [global::Microsoft.Maui.Controls.Xaml.XamlCompilationAttribute(global::Microsoft.Maui.Controls.Xaml.XamlCompilationOptions.Skip)]
    [global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("App.xaml")]
    public class App : global::Microsoft.Maui.Controls.Application {
        public App() {
            InitializeComponent();
        }
        /// <summary>
        /// Called when a window is needed, and each call creates its own AppShell instance.
        /// </summary>
        protected override Window CreateWindow(IActivationState? activationState) {
            return new Window(new AppShell());
        }
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
        private void InitializeComponent() {
            global::Microsoft.Maui.Controls.Xaml.Extensions.LoadFromXaml(this, typeof(App));
        }
    }
}
