using ObjCRuntime;
using UIKit;

namespace BlockBlockGoose;

/// <summary>
/// Main entry point for the iOS application.
/// </summary>
public class Program
{
    /// <summary>
    /// Main method that starts the iOS application.
    /// </summary>
    private static void Main(string[] args)
    {
        // A null principal class uses the default UIApplication, and AppDelegate acts as the
        // delegate.
        UIApplication.Main(args, null, typeof(AppDelegate));
    }
}
