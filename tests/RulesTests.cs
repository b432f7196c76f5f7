/*
 * Drives the game through a launched app as a player would, then checks its scoring and
 * end-of-game rules. Each test fills board cells around a tray piece, drags the piece into place,
 * and reads the score, board and dialog from the screen. Expected scores add up the piece's cell
 * count, ten per cleared row, a combo term, the placement value and any bonus.
 */
using BlockBlockGoose.Models;
using Xunit;
using static BlockBlockGoose.Tests.TestApp;

namespace BlockBlockGoose.Tests;

public class RulesTests
{
    [Theory]
    [InlineData(null, 5000)]
    [InlineData("Easy", 0)]
    public void AOneColourLinePaysItsBonusExceptInEasy(string? mode, int bonus)
    {
        var phone = Launch();
        // A null mode keeps the launch default, which the data expects to pay the 5000 bonus.
        if (mode is not null)
            phone.ChangeMode(mode);
        var piece = phone.Tray()[0];
        var value = phone.PlacementValue(piece);
        // Fills the rest of row 0 with the piece's own colour, so dropping it at the top-left
        // completes a one-colour row.
        phone.Fill(Row(0).Besides(piece, 0, 0), piece.Color);

        phone.Drag(1, 0, 0);

        var screen = phone.Screen();
        // One cleared row gives the 10 and 100. In the default mode, a 3-cell piece expects 3 + 10
        // + 100 + value + 5000.
        Assert.Equal(piece.Cells().Count() + 10 + 100 + value + bonus, screen.Score());
        Assert.Equal(bonus > 0 ? "One color row cleared! +5000 points/row!" : null, screen.Dialog?.Message);
    }

    [Theory]
    [InlineData("Medium", 20000)]
    [InlineData("Hard", 50000)]
    public void EmptyingTheBoardPaysTheModesBonus(string mode, int bonus)
    {
        var phone = Launch();
        phone.ChangeMode(mode);
        // The shorter piece goes first; the taller one then completes every row either touches.
        var (first, second) = phone.Tray()[0].Height <= phone.Tray()[1].Height ? (1, 2) : (2, 1);
        var (lower, tall) = (phone.Tray()[first - 1], phone.Tray()[second - 1]);
        phone.Fill(Enumerable.Range(0, tall.Height).SelectMany(Row).Besides(lower, 0, 0).Besides(tall, 0, 5), Filler);
        phone.Drag(first, 0, 0);
        // The score is taken after the first drop, so only the second drop's gain is checked.
        var before = phone.Screen().Score();
        var value = phone.PlacementValue(tall);

        phone.Drag(second, 0, 5);

        var screen = phone.Screen();
        Assert.Equal(EmptyBoard, screen.Board());
        Assert.Equal($"Board completely cleared! +{bonus:N0} points!", screen.Dialog?.Message);
        // A tall piece three rows high adds 30 for its rows plus Combo(3).
        Assert.Equal(before + tall.Cells().Count() + tall.Height * 10 + Combo(tall.Height) + value + bonus, screen.Score());
    }

    [Fact]
    public void WhenNoPieceFitsTheGameIsOverAndANewOneStarts()
    {
        var phone = Launch();
        // A single-cell piece fits any hole, so the game can only end when the tray holds none.
        for (int attempt = 0; phone.Screen().Dialog?.Title != "Game Over"; attempt++)
        {
            // The cap of 20 deals keeps the loop from spinning if the tray keeps dealing a
            // single-cell piece.
            Assert.True(attempt < 20);
            phone.Tap("New Game");
            var piece = phone.Tray()[0];
            if (phone.Tray()[1..].Any(p => p.Cells().Count() == 1))
                continue;
            // Isolated holes, away from the spot where piece 1 goes at the top-left.
            var holes = from r in Enumerable.Range(0, 10) from c in Enumerable.Range(0, 10)
                        where (r + c) % 2 == 0 && (r > piece.Height || c > piece.Width) select (r, c);
            // Holes sit only where r + c is even, so no two holes touch, and multi-cell pieces
            // cannot fit.
            phone.Fill((from r in Enumerable.Range(0, 10) from c in Enumerable.Range(0, 10) select (r, c)).Except(holes).Besides(piece, 0, 0), Filler);
            phone.Drag(1, 0, 0);
        }
        var score = phone.Screen().Score();
        Assert.Equal($"Final Score: {score}", phone.Screen().Dialog!.Message);

        // Answering OK starts a new game, with the score reset and the board empty.
        phone.Answer("OK");

        Assert.Equal(0, phone.Screen().Score());
        Assert.Equal(EmptyBoard, phone.Screen().Board());
    }

    [Fact]
    public void RotatingAPieceTurnsItsCellColoursWithIt()
    {
        var piece = new GamePiece(new[,] { { true, true, true }, { true, false, false } }, Colors.Blue,
            new[,] { { Colors.Green, Colors.White, Colors.Yellow }, { Colors.Orange, null!, null! } });

        // Cell (r, c) of the two-row shape moves to (c, 1 - r), so Orange goes from (1,0) to
        // (0,0), Green from (0,0) to (0,1), and Yellow from (0,2) to (2,1).
        var turned = piece.RotateClockwise();

        Assert.Equal(new[,] { { true, true }, { false, true }, { false, true } }, turned.Shape);
        Assert.Equal(Colors.Orange, turned.CellColors![0, 0]);
        Assert.Equal(Colors.Green, turned.CellColors[0, 1]);
        Assert.Equal(Colors.Yellow, turned.CellColors[2, 1]);
        // The piece's overall colour is unchanged by turning.
        Assert.Equal(Colors.Blue, turned.Color);
    }
}
