// Stand-ins for the iOS bindings that the app's start names: Foundation's Register attribute,
// ObjCRuntime, UIKit's UIApplication.Main and MAUI's iOS application delegate.
using StandIn;

namespace Foundation
{
    /// <summary>Names a class for the Objective-C runtime; the stand-in only keeps the name.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegisterAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}

namespace ObjCRuntime
{
    /// <summary>The Objective-C runtime: the stand-in has none to talk to.</summary>
    public static class Runtime
    {
    }
}

namespace UIKit
{
    public static class UIApplication
    {
        /// <summary>
        /// Starts the app as iOS does, with the delegate of the given type, then shows the
        /// screen as text and takes one typed command a line until the input or the app ends.
        /// </summary>
        public static void Main(string[]? args, Type? principalClass, Type delegateClass)
        {
            var phone = Phone.Launch(delegateClass, Phone.DefaultDataDirectory(delegateClass));
            Console.WriteLine(phone.Screen());
            string? line;
            while (!phone.Ended && (line = Console.ReadLine()) is not null)
                Console.WriteLine(phone.Run(line));
        }
    }
}

namespace Microsoft.Maui
{
    /// <summary>MAUI's iOS application delegate: the app hands it its MauiApp.</summary>
    public abstract class MauiUIApplicationDelegate
    {
        protected abstract MauiApp CreateMauiApp();

        internal MauiApp FinishedLaunching() => CreateMauiApp();
    }
}
