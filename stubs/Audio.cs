// Stand-in for Plugin.Maui.Audio (not served here) and the phone's speaker: a player reads the
// sound it is given, and each play is shown as a line on the stand-in's screen.
using StandIn;

namespace Plugin.Maui.Audio;

public interface IAudioPlayer
{
    double Volume { get; set; }

    void Play();

    void Stop();
}

public sealed class AudioManager
{
    public static AudioManager Current { get; } = new();

    public IAudioPlayer CreatePlayer(Stream audioStream)
    {
        using var sound = new MemoryStream();
        audioStream.CopyTo(sound);
        return new Player(sound.Length);
    }

    private sealed class Player(long bytes) : IAudioPlayer
    {
        public double Volume { get; set; } = 1.0;

        public void Play() => Speaker.Played.Add($"sound played ({bytes} bytes, volume {Volume:0.##})");

        public void Stop() { }
    }
}
