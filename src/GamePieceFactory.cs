using BlockBlockGoose.Models;

namespace BlockBlockGoose;

/// <summary>
/// Deals the tray's pieces for the current game mode.
/// </summary>
public static class GamePieceFactory
{
    // The colours MainPage.GetColorName knows by name; neither the board's empty colour nor the
    // tray's is among them.
    private static readonly Color[] Palette =
    {
        Colors.Blue, Colors.White, Colors.Green, Colors.Brown, Colors.Cyan,
        Colors.Yellow, Colors.DeepPink, Colors.Aqua, Colors.Orange
    };

    // Easy's six simpler shapes.
    private static readonly bool[][,] EasyShapes =
    {
        Shape("X"),
        Shape("XX"),
        Shape("XXX"),
        Shape("XX", "XX"),
        Shape("X.", "XX"),
        Shape("XXXX")
    };

    // Medium's nine: Easy's six and three more.
    private static readonly bool[][,] MediumShapes = EasyShapes.Concat(new[]
    {
        Shape("XXX", ".X."),
        Shape("X.", "X.", "XX"),
        Shape(".XX", "XX.")
    }).ToArray();

    // The full set: the nine and the larger ones.
    private static readonly bool[][,] FullShapes = MediumShapes.Concat(new[]
    {
        Shape("XXXXX"),
        Shape("XXX", "XXX", "XXX"),
        Shape("X..", "X..", "XXX")
    }).ToArray();

    private static Color? _easySharedColor;

    /// <summary>
    /// Makes the next Easy piece choose a new colour, which every piece then shares until the next
    /// reset.
    /// </summary>
    public static void ResetEasySharedColor() => _easySharedColor = null;

    /// <summary>
    /// Creates a piece for GameSettings.CurrentMode, rotated at random.
    /// </summary>
    public static GamePiece CreateRandom(Random rng)
    {
        var mode = GameSettings.CurrentMode;
        var shapes = mode switch
        {
            GameMode.Easy => EasyShapes,
            GameMode.Medium when !GameSettings.MediumUseMaxShapes => MediumShapes,
            _ => FullShapes
        };
        var shape = shapes[rng.Next(shapes.Length)];
        var color = mode == GameMode.Easy
            ? _easySharedColor ??= Palette[rng.Next(Palette.Length)]
            : Palette[rng.Next(Palette.Length)];

        // In Hard and Timed Hard about half the pieces give each cell its own colour.
        Color[,]? cellColors = null;
        if ((mode == GameMode.Hard || mode == GameMode.TimedHard) && rng.Next(2) == 0)
        {
            cellColors = new Color[shape.GetLength(0), shape.GetLength(1)];
            for (int r = 0; r < shape.GetLength(0); r++)
                for (int c = 0; c < shape.GetLength(1); c++)
                    if (shape[r, c])
                        cellColors[r, c] = Palette[rng.Next(Palette.Length)];
        }

        var piece = new GamePiece(shape, color, cellColors);
        for (int turns = rng.Next(4); turns > 0; turns--)
            piece = piece.RotateClockwise();
        return piece;
    }

    private static bool[,] Shape(params string[] rows)
    {
        var shape = new bool[rows.Length, rows[0].Length];
        for (int r = 0; r < rows.Length; r++)
            for (int c = 0; c < rows[r].Length; c++)
                shape[r, c] = rows[r][c] == 'X';
        return shape;
    }
}
