/*
 * Animates a goose drawing made of named parts with nine looping async animations that share one
 * cancellation source. Loading the view calls Start when AutoStart is true, and unloading it calls
 * Stop. Start sets each part's pivot and then launches the loops without awaiting them. Each loop
 * repeats until its token is cancelled. Stop cancels the loops, aborts running animations and puts
 * every part back in its resting pose. Several loops move the same part: HeadGroup is moved by the
 * tilt, honk and look-around loops, and Goose by the bobbing and honk loops.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;

namespace BlockBlockGoose.Views;

public partial class GooseView : ContentView
{
    public bool AutoStart
    {
        get => (bool)GetValue(AutoStartProperty);
        set => SetValue(AutoStartProperty, value);
    }

    /// <summary>
    /// The default is true, so a view that never sets AutoStart starts animating as soon as it is
    /// loaded.
    /// </summary>
    public static readonly BindableProperty AutoStartProperty =
        BindableProperty.Create(nameof(AutoStart), typeof(bool), typeof(GooseView),
            true, BindingMode.OneWay);

    /// <summary>
    /// While this is non-null and not cancelled, the loops are running; Stop sets it back to null
    /// so a later Start can run again.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// One generator supplies the random amplitudes, durations and choices for every loop.
    /// </summary>
    private readonly Random _rnd = new();

    public GooseView()
    {
        InitializeComponent();

        Loaded += (_, __) => { if (AutoStart) Start(); };
        Unloaded += (_, __) => Stop();
    }

    public void Start()
    {
        // A second Start while the loops are running returns here, so two sets of loops never
        // fight over the same properties.
        if (_cts is { IsCancellationRequested: false }) return;
        _cts = new CancellationTokenSource();

        // Anchors are fractions of each element's bounds and set the pivot for rotation and scale;
        // with AnchorY 0.8, the goose tilts and pulses about a point near its base.
        Goose.AnchorX = 0.5; Goose.AnchorY = 0.8;
        HeadGroup.AnchorX = 0.4; HeadGroup.AnchorY = 0.7;
        WingGroup.AnchorX = 0.2; WingGroup.AnchorY = 0.1;
        TailGroup.AnchorX = 0.2; TailGroup.AnchorY = 0.5;
        FeetGroup.AnchorX = 0.5; FeetGroup.AnchorY = 0;
        LeftFoot.AnchorX = 0.5; LeftFoot.AnchorY = 0;
        RightFoot.AnchorX = 0.5; RightFoot.AnchorY = 0;
        EyeGroup.AnchorX = 0.5; EyeGroup.AnchorY = 0.5;

        // The returned tasks are deliberately not awaited; each loop ends itself once the token is
        // cancelled.
        RunBobbingAsync(_cts.Token);
        RunHeadTiltAsync(_cts.Token);
        RunWingFlapAsync(_cts.Token);
        RunTailSwishAsync(_cts.Token);
        RunHonkAsync(_cts.Token);
        RunBlinkAsync(_cts.Token);
        RunBreathingAsync(_cts.Token);
        RunLookAroundAsync(_cts.Token);
        RunFeetPaddleAsync(_cts.Token);
    }

    public void Stop()
    {
        // Cancel ends the loops at their next Task.Delay or loop check. Animations in progress are
        // aborted so they cannot overwrite the reset below; an aborted step lets its loop start
        // the next one before that check, so a second pass aborts those.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        for (int pass = 0; pass < 2; pass++)
            foreach (var part in new VisualElement[] { Goose, BodyGroup, HeadGroup, WingGroup, TailGroup, LowerBeak, EyeGroup, LeftFoot, RightFoot })
                part.CancelAnimations();

        Goose.TranslationY = 0; Goose.Scale = 1; Goose.Rotation = 0;
        BodyGroup.Scale = 1; HeadGroup.Rotation = 0; HeadGroup.TranslationY = 0; HeadGroup.TranslationX = 0;
        WingGroup.Rotation = 0; WingGroup.TranslationY = 0; TailGroup.Rotation = 0; LowerBeak.Rotation = 0; EyeGroup.ScaleY = 1;
        // The feet rest at 10 and -8 degrees rather than 0, within the range the paddle loop
        // sweeps through.
        LeftFoot.Rotation = 10; RightFoot.Rotation = -8;
    }

    private async Task RunBobbingAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Next excludes its upper bound, so the bob height is 4 to 7 and each half lasts
                // 300 to 419 ms.
                var amp = _rnd.Next(4, 8);
                var upMs = (uint)_rnd.Next(300, 420);
                var downMs = (uint)_rnd.Next(300, 420);

                await Goose.TranslateTo(0, -amp, upMs, Easing.SinInOut);
                await Goose.TranslateTo(0, 0, downMs, Easing.SinInOut);

                // This gives a small random tilt of -1 up to 1 degree; with no cancellable delay,
                // this loop stops only at its while check.
                var rot = (_rnd.NextDouble() * 2.0 - 1.0);
                await Goose.RotateTo(rot, 200, Easing.SinInOut);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunHeadTiltAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await HeadGroup.RotateTo(-4, 280, Easing.SinInOut);
                await HeadGroup.RotateTo(3, 280, Easing.SinInOut);
                await HeadGroup.RotateTo(0, 220, Easing.SinInOut);

                // Passing the current TranslationX keeps any sideways offset from the look-around
                // loop while the head dips 1 unit and returns.
                await HeadGroup.TranslateTo(HeadGroup.TranslationX, -1, 120, Easing.CubicOut);
                await HeadGroup.TranslateTo(HeadGroup.TranslationX, 0, 140, Easing.CubicIn);

                // A cancelled delay throws TaskCanceledException, which the catch below swallows
                // to end the loop.
                await Task.Delay(_rnd.Next(60, 180), ct);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunWingFlapAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await WingGroup.RotateTo(-10, 160, Easing.CubicIn);
                await WingGroup.RotateTo(0, 180, Easing.CubicOut);
                await Task.Delay(_rnd.Next(220, 720), ct);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunTailSwishAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await TailGroup.RotateTo(-6, 320, Easing.SinInOut);
                await TailGroup.RotateTo(5, 320, Easing.SinInOut);
                await TailGroup.RotateTo(0, 260, Easing.SinInOut);
                await Task.Delay(_rnd.Next(120, 300), ct);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunHonkAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_rnd.Next(1400, 2600), ct);
                // About one time in five, NextDouble is below 0.2 and the goose honks twice.
                var honks = _rnd.NextDouble() < 0.2 ? 2 : 1;
                for (int i = 0; i < honks; i++)
                {
                    // The three animations start together and WhenAll waits for all of them, so
                    // the beak, head and body move in step; the closing step lasts until the
                    // longest one, 140 ms, finishes.
                    var open = LowerBeak.RotateTo(16, 100, Easing.CubicOut);
                    // X is set to an absolute 2 rather than kept, so a honk overrides a
                    // look-around offset, and headBack returns the head to 0,0.
                    var headFwd = HeadGroup.TranslateTo(2, -1, 100, Easing.CubicOut);
                    var pulseUp = Goose.ScaleTo(1.03, 100, Easing.CubicOut);
                    await Task.WhenAll(open, headFwd, pulseUp);

                    var close = LowerBeak.RotateTo(0, 120, Easing.CubicIn);
                    var headBack = HeadGroup.TranslateTo(0, 0, 140, Easing.CubicIn);
                    var pulseDown = Goose.ScaleTo(1.0, 140, Easing.CubicIn);
                    await Task.WhenAll(close, headBack, pulseDown);

                    // The pause comes only between honks, not after the last one.
                    if (i + 1 < honks) await Task.Delay(_rnd.Next(120, 240), ct);
                }
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunBlinkAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_rnd.Next(1800, 5200), ct);
                // A quarter of blinks are doubles; the eyes squash to 5% height rather than 0.
                var doubleBlink = _rnd.NextDouble() < 0.25;
                var blinks = doubleBlink ? 2 : 1;
                for (int i = 0; i < blinks; i++)
                {
                    await EyeGroup.ScaleYTo(0.05, 80, Easing.CubicIn);
                    await EyeGroup.ScaleYTo(1.0, 120, Easing.CubicOut);
                    if (i + 1 < blinks) await Task.Delay(_rnd.Next(60, 140), ct);
                }
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunBreathingAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await BodyGroup.ScaleTo(1.03, 1200, Easing.SinInOut);
                await BodyGroup.ScaleTo(1.0, 1200, Easing.SinInOut);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunLookAroundAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(_rnd.Next(2400, 5200), ct);
                // Next(0, 2) yields 0 or 1, so the head looks left or right by 3 with equal odds.
                var dir = _rnd.Next(0, 2) == 0 ? -3 : 3;
                // Keeping the current TranslationY avoids undoing the tilt loop's vertical dip.
                await HeadGroup.TranslateTo(dir, HeadGroup.TranslationY, 220, Easing.CubicOut);
                await Task.Delay(_rnd.Next(200, 400), ct);
                await HeadGroup.TranslateTo(0, HeadGroup.TranslationY, 220, Easing.CubicIn);
            }
        }
        catch (TaskCanceledException) { }
    }

    private async Task RunFeetPaddleAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Both feet swing together: left goes 10 to 24 to 8 and right goes -8 to -2 to
                // -18, with a random pause after each paddle.
                var l1 = LeftFoot.RotateTo(24, 180, Easing.CubicInOut);
                var r1 = RightFoot.RotateTo(-2, 180, Easing.CubicInOut);
                await Task.WhenAll(l1, r1);
                
                var l2 = LeftFoot.RotateTo(8, 220, Easing.CubicInOut);
                var r2 = RightFoot.RotateTo(-18, 220, Easing.CubicInOut);
                await Task.WhenAll(l2, r2);
                
                await Task.Delay(_rnd.Next(400, 900), ct);
            }
        }
        catch (TaskCanceledException) { }
    }
}
