/*
 * Plays the game through the launched phone. Fill sets board cells, and Drag and Drop move tray
 * pieces. The board letters and score from Screen() are then checked against values worked out
 * from the tray piece before it moved. The screen that Drag or Drop returns shows the landing
 * cells as small see-through letters, while placed cells show capitals and empty ones '.'.
 */
using BlockBlockGoose.Models;
using Microsoft.Maui.Storage;
using Xunit;
using static BlockBlockGoose.Tests.TestApp;

namespace BlockBlockGoose.Tests;

public class PlayTests
{
    [Fact]
    public void StartShowsAnEmptyMediumGameWithThreePiecesAndTheGoose()
    {
        var phone = Launch();
        var screen = phone.Screen();

        Assert.Equal("BBG - Medium", screen.Title);
        Assert.Equal(0, screen.Score());
        Assert.Equal("0", screen.LabelAfter("High Score"));
        Assert.Equal(EmptyBoard, screen.Board());
        Assert.Equal(3, screen.Tray.Count);
        Assert.All(screen.Tray, piece => Assert.NotEmpty(piece.Cells));
        Assert.Contains("GooseView", screen.Drawings);
        // ResizeBoard asks for a square board that fits between the header and the tray.
        var board = phone.Board();
        var header = phone.Page.FindByName<VisualElement>("ScoreGrid");
        var tray = phone.Page.FindByName<VisualElement>("PieceTray");
        Assert.Equal(board.WidthRequest, board.HeightRequest);
        Assert.True(board.Height > 300 && board.Y >= header.Y + header.Height && board.Y + board.Height <= tray.Y);

        phone.Wait(6);
        Assert.Empty(phone.Screen().Drawings);
    }

    [Fact]
    public void DraggedPieceLandsUnderTheFingerAndItsSlotRefills()
    {
        var phone = Launch();
        var piece = phone.Tray()[0];
        // Read before the drag, because the slot is refilled with a new piece once this one is
        // placed.
        var value = phone.PlacementValue(piece);

        var over = phone.Drag(1, 2, 3)!;
        var after = phone.Screen();

        foreach (var (r, c) in piece.At(2, 3))
        {
            // While held, the piece shows as small letters on its target cells. Once it is let go,
            // those cells hold the capital of the same letter.
            Assert.True(char.IsLower(over.Board()[r][c]));
            Assert.Equal(char.ToUpper(over.Board()[r][c]), after.Board()[r][c]);
        }
        Assert.Equal(piece.Cells().Count(), after.Board().Sum(row => row.Count(ch => ch != '.')));
        Assert.Equal(piece.Cells().Count() + value, after.Score());
        Assert.NotSame(piece, phone.Tray()[0]);
    }

    [Fact]
    public void LiftingWhereThePieceDoesNotFitOrOffTheBoardPlacesNothing()
    {
        var phone = Launch();
        phone.Fill([(5, 5)], Filler);
        var tray = phone.Tray().ToArray();
        var first = tray[1].Cells().First();

        // Aims piece 2 so its first cell lands on the filled (5,5). For example, if that cell is
        // (0,1) in the piece, the drag targets (5,4), and the clash shows as a see-through DarkRed
        // cell.
        var over = phone.Drag(2, 5 - first.r, 5 - first.c)!;
        Assert.Equal(char.ToLower(over.Letter("DarkRed")), over.Board()[5][5]);
        // Row 12 lies past the board's ten rows, so this lift lands off the board.
        phone.Drag(3, 12, 4);

        var after = phone.Screen();
        Assert.Equal(tray, phone.Tray());
        Assert.Equal(0, after.Score());
        Assert.Equal(1, after.Board().Sum(row => row.Count(ch => ch != '.')));
    }

    [Fact]
    public void PiecesThatFitNowhereAreCrossedDimmedAndTakeNoTouch()
    {
        var phone = Launch();
        // Deals again until some piece has more than one cell, so that at least one piece fits
        // nowhere on the checkerboard.
        while (phone.Tray().All(p => p.Cells().Count() == 1))
            phone.Tap("New Game");
        // Holes on a checkerboard hold single cells only.
        phone.Fill(from r in Enumerable.Range(0, 10) from c in Enumerable.Range(0, 10) where (r + c) % 2 == 1 select (r, c), Filler);

        phone.Drag(1, 20, 0);

        var screen = phone.Screen();
        for (int i = 0; i < 3; i++)
        {
            bool fitsNowhere = phone.Tray()[i].Cells().Count() > 1;
            Assert.Equal(fitsNowhere, screen.Tray[i].Crossed);
            Assert.Equal(fitsNowhere, screen.Tray[i].Dimmed);
            Assert.Equal(!fitsNowhere, screen.Tray[i].Touchable);
            if (fitsNowhere)
                Assert.Null(phone.Drag(i + 1, 0, 0));
        }
    }

    [Fact]
    public void DroppedPieceIsPlacedAndScoredAndADropWhereItDoesNotFitPlacesNothing()
    {
        var phone = Launch();
        var piece = phone.Tray()[0];
        var value = phone.PlacementValue(piece);

        var over = phone.Drop(1, 4, 4)!;
        var after = phone.Screen();

        Assert.All(piece.At(4, 4), cell => Assert.True(char.IsLower(over.Board()[cell.r][cell.c])));
        Assert.All(piece.At(4, 4), cell => Assert.NotEqual('.', after.Board()[cell.r][cell.c]));
        Assert.Equal(piece.Cells().Count() + value, after.Score());
        Assert.NotSame(piece, phone.Tray()[0]);

        var tray = phone.Tray().ToArray();
        var first = piece.At(4, 4)[0];
        var second = tray[1].Cells().First();
        // Aims tray[1]'s first cell at the first cell the earlier piece filled. For example, with
        // that cell at (4,5) and the new piece's first cell at (0,1), the drop goes to (4,4), onto
        // an occupied cell.
        phone.Drop(2, first.r - second.r, first.c - second.c);

        Assert.Equal(tray, phone.Tray());
        Assert.Equal(after.Score(), phone.Screen().Score());
        Assert.Equal(after.Board(), phone.Screen().Board());
    }

    [Fact]
    public void ADropIsScoredOnceAfterThePagesHandlerIsAttachedAgainAndOneNamingNoTraySlotKeepsTheTray()
    {
        var phone = Launch();
        var handler = phone.Page.Handler;
        // The handler is detached and attached again before play. If the drop were then scored
        // twice, the score would exceed one placement's points.
        phone.Page.Handler = null;
        phone.Page.Handler = handler;
        var piece = phone.Tray()[0];
        var value = phone.PlacementValue(piece);

        phone.Drop(1, 0, 0);

        Assert.Equal(piece.Cells().Count() + value, phone.Screen().Score());

        // A drag that carries a piece but no tray slot is placed and pays its cells alone.
        var tray = phone.Tray().ToArray();
        var before = phone.Screen().Score();
        var drag = ((View)phone.Page.FindByName<Layout>("PieceTray").Children[2]).GestureRecognizers.OfType<DragGestureRecognizer>().First();
        // Subscribed after any handler the page added, so it runs after them and leaves the drag's
        // pieceIndex null.
        drag.DragStarting += (s, e) => e.Data.Properties["pieceIndex"] = null;

        phone.Drop(3, 5, 5);

        // Without a slot, the drop pays only the piece's cells with no PlacementValue, and no tray
        // slot is refilled.
        Assert.Equal(before + tray[2].Cells().Count(), phone.Screen().Score());
        Assert.Equal(tray, phone.Tray());
    }

    [Fact]
    public void ClearingARowAndAColumnScoresCellsLinesComboAndValueAndKeepsTheHighScore()
    {
        var data = Directory.CreateTempSubdirectory("bbg-test").FullName;
        var phone = Launch(data);
        var piece = phone.Tray()[0];
        var value = phone.PlacementValue(piece);
        var column = piece.Cells().First(p => p.r == 0).c;
        // Besides(piece, 0, 0) fills row 0 and the column of the piece's first top-row cell, so
        // placing the piece at (0,0) completes both lines.
        phone.Fill(Row(0).Union(Column(column)).Besides(piece, 0, 0), Filler);

        phone.Drag(1, 0, 0);

        var score = phone.Screen().Score();
        // Two lines give 10 points each, plus 300 for the combo. For example, a 4-cell piece with
        // value 5 scores 4 + 20 + 300 + 5 = 329.
        Assert.Equal(piece.Cells().Count() + 2 * 10 + 300 + value, score);
        Assert.Equal(score, Preferences.Get("HighScore_Medium", 0));
        Assert.Equal(score.ToString(), Launch(data).Screen().LabelAfter("High Score"));
    }

    [Fact]
    public void FullLinesAreEmptiedTheBoardShiftsAndTheGooseHonksOnlyWithSoundOn()
    {
        var phone = Launch();
        for (int round = 0; round < 2; round++)
        {
            var piece = phone.Tray()[0];
            // Placing at (5,0) completes row 5. The markers at (4,9) and (6,9) show the shift: if
            // the board is pulled down, (4,9) moves into row 5; if pushed up, (6,9) does.
            phone.Fill(Row(5).Besides(piece, 5, 0), Filler);
            phone.Fill([(4, 9), (6, 9)], Filler);
            var before = phone.Screen().Board().Select(row => row.Select(ch => ch != '.').ToArray()).ToArray();
            foreach (var (r, c) in piece.At(5, 0))
                before[r][c] = true;

            phone.Drag(1, 5, 0);

            var after = phone.Screen();
            var board = after.Board().Select(row => row.Select(ch => ch != '.').ToArray()).ToArray();
            var empty = new bool[10];
            // Row 5 is emptied, then either the rows above move down or those below move up.
            var pulledDown = before[..5].Prepend(empty).Concat(before[6..]).ToArray();
            var pushedUp = before[..5].Concat(before[6..]).Append(empty).ToArray();
            Assert.True(board.SequenceEqual(pulledDown, Rows) || board.SequenceEqual(pushedUp, Rows));
            // Screen() empties the played-sound list each time it runs, so this counts only sounds
            // since the screen read before the drag: one honk with sound on, none once sound is
            // off.
            Assert.Equal(round == 0 ? 1 : 0, after.Sounds.Count);

            if (round == 0)
            {
                phone.Menu("Sound: On");
                phone.Answer("OK");
                phone.Tap("New Game");
            }
        }
    }

    [Fact]
    public void APlacementDuringALineClearWaitsForItAndClearsNothingTwice()
    {
        var phone = Launch();
        var dot = new GamePiece(new[,] { { true } }, Filler);
        phone.Fill(Row(5).Skip(1).Append((4, 5)).Append((6, 5)), Filler);

        // Row 5 is full and flashing when the second dot comes; it is cleared once, and the
        // markers that shift into it stay.
        phone.Board().CommitPlacement(dot, 5, 0, -1);
        phone.Board().CommitPlacement(dot, 0, 0, -1);
        phone.Wait(1);

        // Row 5's ten cells are gone, while the two markers and the (0,0) dot stay, giving 3. A
        // second clear of row 5 would remove the marker that shifted into it and leave 2.
        Assert.Equal(3, phone.Screen().Board().Sum(row => row.Count(ch => ch != '.')));
    }

    private static readonly RowComparer Rows = new();

    /// <summary>
    /// GetHashCode returns 0 for every row, so equality rests on Equals alone, which compares the
    /// rows cell by cell.
    /// </summary>
    private sealed class RowComparer : IEqualityComparer<bool[]>
    {
        public bool Equals(bool[]? x, bool[]? y) => x!.SequenceEqual(y!);
        public int GetHashCode(bool[] obj) => 0;
    }
}
