/*
 * Checks which pieces GamePieceFactory.CreateRandom deals in each game mode. Each test sets the
 * mode through static GameSettings fields, then draws hundreds of pieces from a fixed-seed Random.
 * Shapes are compared by a key that is the same for all four rotations of a piece. The mode and
 * the medium unlock stay set between calls, so each test sets what it needs before dealing.
 */
using BlockBlockGoose.Models;
using Xunit;
using static BlockBlockGoose.Tests.TestApp;

namespace BlockBlockGoose.Tests;

public class FactoryTests
{
    /// <summary>
    /// Every test here shares this Random, so the pieces one test gets depend on how many draws
    /// earlier tests made.
    /// </summary>
    private static readonly Random Rng = new(7);

    // Pieces dealt as MainPage deals them, in the mode given.
    private static List<GamePiece> Deal(GameMode mode, int count = 300)
    {
        GameSettings.CurrentMode = mode;
        return Enumerable.Range(0, count).Select(_ => GamePieceFactory.CreateRandom(Rng)).ToList();
    }

    // A shape's text, the same for each of its rotations.
    private static string ShapeOf(GamePiece piece)
    {
        var turns = new List<string>();
        // Each turn becomes its rows of 'X' and '.' joined by '/'. A two-cell bar gives "XX" lying
        // and "X/X" standing, and keeping the smallest string gives both the same key.
        for (int i = 0; i < 4; i++, piece = piece.RotateClockwise())
            turns.Add(string.Join("/", Enumerable.Range(0, piece.Height).Select(r => string.Concat(Enumerable.Range(0, piece.Width).Select(c => piece.Shape[r, c] ? 'X' : '.')))));
        return turns.Min()!;
    }

    [Fact]
    public void EasyDealsSixShapesInOneColourAGameAndMediumNineUntilTheFullSetUnlocks()
    {
        var phone = Launch();
        var easy = Deal(GameMode.Easy);
        Assert.Equal(6, easy.Select(ShapeOf).Distinct().Count());
        Assert.Single(easy.Select(p => p.Color).Distinct());
        var colours = Enumerable.Range(0, 20).Select(_ =>
        {
            GamePieceFactory.ResetEasySharedColor();
            return Deal(GameMode.Easy, 1)[0].Color;
        });
        Assert.True(colours.Distinct().Count() > 1);

        var medium = Deal(GameMode.Medium).Select(ShapeOf).Distinct().ToList();
        Assert.Equal(9, medium.Count);
        // xUnit's Superset checks that the second set holds the first, so the nine medium shapes
        // must include all six easy ones.
        Assert.Superset(easy.Select(ShapeOf).ToHashSet(), medium.ToHashSet());
        GameSettings.MediumUseMaxShapes = true;
        var full = Deal(GameMode.Medium).Select(ShapeOf).Distinct().ToList();
        Assert.True(full.Count > 9);
        Assert.Equal(full.Count, Deal(GameMode.Hard).Select(ShapeOf).Distinct().Count());
        Assert.Equal(full.Count, Deal(GameMode.TimedMedium).Select(ShapeOf).Distinct().Count());

        phone.Tap("New Game");
        Assert.False(GameSettings.MediumUseMaxShapes);
    }

    [Fact]
    public void OnlyHardModesDealMultiColouredPiecesAndEveryModeRotates()
    {
        Launch();
        foreach (var mode in Enum.GetValues<GameMode>())
        {
            var pieces = Deal(mode);
            bool hard = mode is GameMode.Hard or GameMode.TimedHard;
            Assert.Equal(hard, pieces.Any(p => p.CellColors is not null && p.Cells().Select(c => p.CellColors[c.r, c.c]).Distinct().Count() > 1));
            Assert.Contains(pieces, p => p.Width > p.Height);
            Assert.Contains(pieces, p => p.Height > p.Width);
        }
    }
}
