// Stand-in for the iPhone's display: what the page shows, as text, and the typed commands that
// stand in for touches.
using System.Globalization;
using System.Reflection;
using System.Text;
using Microsoft.Maui.Controls.Shapes;

namespace StandIn;

/// <summary>A tray piece as shown: its cells, whether an X covers it, whether it is dimmed, and
/// whether it takes touches.</summary>
public sealed record TrayPiece(string[] Cells, bool Crossed, bool Dimmed, bool Touchable);

/// <summary>An open alert or action sheet.</summary>
public sealed record Dialog(string? Title, string? Message, string[] Buttons);

/// <summary>What the screen shows. Cells are one character each: '.' for an unnamed colour (an
/// empty cell), a capital letter for a named colour, a small letter for a see-through one.</summary>
public sealed class Screen
{
    public string Title { get; init; } = "";
    public List<string> Labels { get; } = new();
    public List<string[]> Grids { get; } = new();
    public List<TrayPiece> Tray { get; } = new();
    public List<string> Buttons { get; } = new();
    public List<string> Drawings { get; } = new();
    public Dialog? Dialog { get; init; }
    public List<string>? Flyout { get; init; }
    public List<string> Sounds { get; init; } = new();
    public Dictionary<char, string> Colours { get; init; } = new();

    /// <summary>The text of the label after the one with this text, as a value after its caption.</summary>
    public string? LabelAfter(string caption) => Labels.SkipWhile(l => l != caption).Skip(1).FirstOrDefault();

    public char Letter(string colour) => Colours.First(c => c.Value == colour).Key;

    public override string ToString()
    {
        var text = new StringBuilder();
        text.AppendLine($"==== {Title} ====");
        text.AppendLine(string.Join(" | ", Labels));
        foreach (var grid in Grids)
        {
            text.AppendLine("   " + string.Concat(Enumerable.Range(0, grid[0].Length).Select(c => c % 10)));
            for (int r = 0; r < grid.Length; r++)
                text.AppendLine($"{r,2} {grid[r]}");
        }
        for (int i = 0; i < Tray.Count; i++)
        {
            var piece = Tray[i];
            var notes = (piece.Crossed ? " X" : "") + (piece.Dimmed ? " dimmed" : "") + (piece.Touchable ? "" : " (takes no touch)");
            text.AppendLine($"piece {i + 1}:{notes}");
            foreach (var row in piece.Cells)
                text.AppendLine("   " + row);
        }
        text.AppendLine(string.Join(" ", Buttons.Select(b => $"[{b}]")));
        foreach (var drawing in Drawings)
            text.AppendLine($"({drawing} shows)");
        if (Colours.Count > 0)
            text.AppendLine("colours: " + string.Join(", ", Colours.OrderBy(c => c.Key).Select(c => $"{c.Key}={c.Value}")) + "; small letter = see-through preview");
        foreach (var sound in Sounds)
            text.AppendLine("♪ " + sound);
        if (Flyout is not null)
            text.AppendLine("menu: " + string.Join(" | ", Flyout));
        if (Dialog is not null)
        {
            text.AppendLine($"+-- {Dialog.Title}");
            foreach (var line in (Dialog.Message ?? "").Split('\n'))
                text.AppendLine("| " + line.TrimEnd('\r'));
            text.AppendLine("+-- " + string.Join(" ", Dialog.Buttons.Select(b => $"[{b}]")));
        }
        return text.ToString();
    }
}

public sealed partial class Phone
{
    private static readonly (string name, Color color)[] NamedColours = typeof(Colors)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Where(f => f.FieldType == typeof(Color) && f.Name != nameof(Colors.Transparent))
        .Select(f => (f.Name, (Color)f.GetValue(null)!)).ToArray();

    private readonly Dictionary<string, char> _letters = new();

    private const string Help =
        "commands: drag N ROW COL | drop N ROW COL | tap TEXT | menu | menu TEXT | answer TEXT | wait SECONDS | screen | help";

    /// <summary>Runs one typed command and returns what the screen then shows.</summary>
    public string Run(string command)
    {
        var words = command.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var rest = words.Length > 1 ? words[1].Trim() : "";
        int[] numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => int.TryParse(w, out var n) ? n : int.MinValue).ToArray();
        bool threeNumbers = numbers.Length == 3 && !numbers.Contains(int.MinValue);
        string? note = (words.FirstOrDefault(), threeNumbers) switch
        {
            ("drag", true) => Drag(numbers[0], numbers[1], numbers[2]) is { } over ? over + "---- lifted ----" : $"piece {numbers[0]} takes no touch",
            ("drop", true) => Drop(numbers[0], numbers[1], numbers[2]) is { } over ? over + "---- dropped ----" : $"piece {numbers[0]} takes no touch",
            ("tap", _) => Tap(rest) ? null : $"no button '{rest}' to tap",
            ("menu", _) => Menu(rest.Length > 0 ? rest : null) ? null : $"no menu item '{rest}'",
            ("answer", _) => Answer(rest) ? null : $"no open alert with '{rest}'",
            ("wait", _) when double.TryParse(rest, CultureInfo.InvariantCulture, out var seconds) => Waited(seconds),
            ("screen", _) => null,
            _ => Help
        };
        if (Ended)
            return (note is null ? "" : note + "\n") + "(the app has ended)";
        return (note is null ? "" : note + "\n") + Screen();
    }

    private string? Waited(double seconds)
    {
        Wait(seconds);
        return null;
    }

    /// <summary>What the screen shows now; the sounds are those played since it was last shown.</summary>
    public Screen Screen()
    {
        var shell = Shell;
        var alert = _alerts.FirstOrDefault();
        var screen = new Screen
        {
            Title = _page.Title ?? "",
            Dialog = alert is null ? null : new Dialog(alert.Title, alert.Message, alert.Buttons),
            Flyout = shell?.FlyoutIsPresented == true
                ? shell.Items.Where(i => i is IMenuItemController && Shell.GetFlyoutItemIsVisible(i)).Select(i => i.Title).ToList()
                : null,
            Sounds = Speaker.Played.ToList(),
        };
        Speaker.Played.Clear();
        Show(_page, screen);
        foreach (var (name, letter) in _letters)
            screen.Colours[letter] = name;
        return screen;
    }

    private void Show(Element element, Screen screen)
    {
        if (element is VisualElement { IsVisible: false })
            return;
        switch (element)
        {
            case View view when view.GestureRecognizers.OfType<PanGestureRecognizer>().Any():
                var cells = Descendants(view).OfType<Grid>().FirstOrDefault(g => g.Children.OfType<BoxView>().Any());
                screen.Tray.Add(new TrayPiece(
                    cells is null ? [] : Trim(Cells(cells)),
                    Descendants(view).OfType<Label>().Any(l => l.IsVisible && l.Text?.Length > 0),
                    view.Opacity < 1,
                    IsTouchable(view)));
                return;
            case Label label:
                if (!string.IsNullOrEmpty(label.Text))
                    screen.Labels.Add(label.Text);
                return;
            case Button button:
                screen.Buttons.Add(button.Text);
                return;
            case Grid grid when grid.Children.OfType<BoxView>().Any():
                screen.Grids.Add(Cells(grid));
                return;
            case View view when IsDrawing(view):
                screen.Drawings.Add(view.GetType().Name);
                return;
        }
        foreach (var child in ((IVisualTreeElement)element).GetVisualChildren().OfType<Element>())
            Show(child, screen);
    }

    // A drawing is a view made only of shapes.
    private static bool IsDrawing(View view)
    {
        var leaves = Descendants(view).Where(e => !((IVisualTreeElement)e).GetVisualChildren().Any()).ToList();
        return leaves.Count > 0 && leaves.All(l => l is Shape);
    }

    // A grid of BoxViews, one character a cell; see-through borders laid over it (previews) show
    // on the cell nearest their centre.
    private string[] Cells(Grid grid)
    {
        var boxes = grid.Children.OfType<BoxView>().ToList();
        var rows = boxes.Max(b => Grid.GetRow(b)) + 1;
        var cols = boxes.Max(b => Grid.GetColumn(b)) + 1;
        var chars = new char[rows, cols];
        foreach (var box in boxes)
            chars[Grid.GetRow(box), Grid.GetColumn(box)] = Letter(box.Color);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
                if (chars[r, c] == '\0')
                    chars[r, c] = ' ';
        foreach (var layer in grid.Children.OfType<AbsoluteLayout>())
            foreach (var cover in layer.Children.OfType<Border>())
            {
                var bounds = AbsoluteLayout.GetLayoutBounds(cover);
                var centre = new Point(layer.X + bounds.Center.X, layer.Y + bounds.Center.Y);
                var nearest = boxes.MinBy(b => centre.Distance(b.Frame.Center))!;
                chars[Grid.GetRow(nearest), Grid.GetColumn(nearest)] = Letter((cover.Background as SolidColorBrush)?.Color);
            }
        return Enumerable.Range(0, rows).Select(r => new string(Enumerable.Range(0, cols).Select(c => chars[r, c]).ToArray())).ToArray();
    }

    private static string[] Trim(string[] rows)
    {
        var kept = rows.Where(r => r.Trim('.', ' ').Length > 0).ToList();
        if (kept.Count == 0)
            return [];
        int left = kept.Min(r => r.Length - r.TrimStart('.', ' ').Length);
        int right = kept.Max(r => r.TrimEnd('.', ' ').Length);
        return kept.Select(r => r[left..right]).ToArray();
    }

    // A named colour shows as its letter, small when see-through; any other colour shows as '.'.
    private char Letter(Color? color)
    {
        if (color is null || color.Alpha == 0)
            return '.';
        var opaque = color.WithAlpha(1);
        var name = NamedColours.FirstOrDefault(n => n.color.ToArgbHex() == opaque.ToArgbHex()).name;
        if (name is null)
            return '.';
        if (!_letters.TryGetValue(name, out var letter))
        {
            var used = _letters.Values.ToHashSet();
            letter = name.ToUpperInvariant().Concat("ABCDEFGHIJKLMNOPQRSTUVWXYZ").First(ch => char.IsLetter(ch) && !used.Contains(ch));
            _letters[name] = letter;
        }
        return color.Alpha < 1 ? char.ToLowerInvariant(letter) : letter;
    }
}
