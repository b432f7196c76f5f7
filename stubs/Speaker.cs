// Stand-in for the phone's speaker: what was played since the screen was last shown.
namespace StandIn;

internal static class Speaker
{
    public static List<string> Played { get; } = new();
}
