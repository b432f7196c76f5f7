using System.Reflection;
using BlockBlockGoose;
using BlockBlockGoose.Models;
using BlockBlockGoose.Views;
using StandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BlockBlockGoose.Tests;

/// <summary>Launches the app through its AppDelegate on the stand-in phone and reads its state.</summary>
internal static class TestApp
{
    // Not among the pieces' colours, so a line it helps fill is never of one colour.
    public static readonly Color Filler = Colors.Red;

    public static readonly string[] EmptyBoard = Enumerable.Repeat("..........", 10).ToArray();

    public static Phone Launch(string? dataDirectory = null) =>
        Phone.Launch(typeof(AppDelegate), dataDirectory ?? Directory.CreateTempSubdirectory("bbg-test").FullName);

    public static GameBoardView Board(this Phone phone) => phone.Page.FindByName<GameBoardView>("GameBoard");

    public static GamePiece[] Tray(this Phone phone) => (GamePiece[])Field(phone.Page, "_pieces");

    // The placement value MainPage gave the tray piece when it dealt it.
    public static int PlacementValue(this Phone phone, GamePiece piece) =>
        ((Dictionary<GamePiece, int>)Field(phone.Page, "_piecePlacementValues"))[piece];

    public static object Field(object target, string name) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(target)!;

    public static int Score(this Screen screen) => int.Parse(screen.LabelAfter("Score")!);

    public static string[] Board(this Screen screen) => screen.Grids[0];

    /// <summary>Fills the given empty cells one at a time through the board's own placement.</summary>
    public static void Fill(this Phone phone, IEnumerable<(int r, int c)> cells, Color color)
    {
        foreach (var (r, c) in cells)
            Assert.True(phone.Board().CommitPlacement(new GamePiece(new[,] { { true } }, color), r, c, -1).IsCompleted);
    }

    public static IEnumerable<(int r, int c)> Row(int r) => Enumerable.Range(0, 10).Select(c => (r, c));

    public static IEnumerable<(int r, int c)> Column(int c) => Enumerable.Range(0, 10).Select(r => (r, c));

    /// <summary>The cells that the piece leaves free when its top-left is at (row, col).</summary>
    public static IEnumerable<(int r, int c)> Besides(this IEnumerable<(int r, int c)> cells, GamePiece piece, int row, int col) =>
        cells.Except(piece.At(row, col));

    public static (int r, int c)[] At(this GamePiece piece, int row, int col) =>
        piece.Cells().Select(p => (p.r + row, p.c + col)).ToArray();

    public static void ChangeMode(this Phone phone, string mode)
    {
        Assert.True(phone.Menu("Change Mode"));
        Assert.True(phone.Answer(mode));
    }

    public static int Combo(int lines) => lines switch { 1 => 100, 2 => 300, 3 => 600, 4 => 1000, 5 => 2000, 6 => 4000, _ => lines > 6 ? 10000 : 0 };
}
