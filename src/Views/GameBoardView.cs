/*
 * Runs a grid puzzle board that accepts dragged pieces, previews where they would land, places
 * them, and clears any rows or columns that become full. A drag supplies a piece through the drop
 * gesture's data, and OnDragOver records that piece and its anchor cell. OnDrop, or an outside
 * caller through CommitPlacement, then sends the placement to CommitPlacementInternalAsync. That
 * method writes the piece's colors into the _state array and the cell BoxViews, finds full lines,
 * and awaits AnimateAndClear. AnimateAndClear flashes the lines, plays honk sounds, empties the
 * lines and shifts neighbouring rows or columns into the gap. Initialize must run before any other
 * board method, because every method indexes _state and _cells.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Layouts;
using BlockBlockGoose.Models;
namespace BlockBlockGoose.Views;

public class GameBoardView : Grid
{
    private const string SoundEnabledKey = "SoundEnabled";
    // When true, show the dragged piece in its full color (no transparency)
    public bool ShowFullColorDragPreview { get; set; } = false; // default: keep old transparent highlight
    /// <summary>
    /// Raised only on the drop-gesture path; CommitPlacement returns its result to the caller and
    /// does not raise this event.
    /// </summary>
    public event EventHandler<PiecePlacementEventArgs>? PiecePlacementCommitted;

    /// <summary>
    /// Both stay 0 until Initialize; TryGetAnchor rejects every point while either is 0.
    /// </summary>
    private int _rows;
    private int _cols;
    private BoxView[,]? _cells;
    /// <summary>
    /// A null entry is an empty cell and a non-null color is an occupied one; every placement,
    /// full-line and emptiness check relies on this.
    /// </summary>
    private Color[,]?  _state;
    private readonly Random _rng;

    // Shared drag feedback layer spanning the full board.
    private AbsoluteLayout? _dragPreviewLayer;
    // Track the active drag piece so DropGesture can commit directly on hover location.
    private GamePiece? _currentDragPiece;
    /// <summary>
    /// -1 while no drag is active; OnDrop resets it to -1 after committing.
    /// </summary>
    private int _currentDragPieceIndex = -1;
    /// <summary>
    /// Set by ShowDragPreview and nulled by ClearDragPreview, so OnDrop commits only when the last
    /// DragOver produced a preview.
    /// </summary>
    private (int row, int col)? _previewAnchor;
    // The running line clear; a placement waits for it so its full lines are not counted again.
    private Task _lineClear = Task.CompletedTask;

    /// <summary>
    /// Color of an empty cell, which every clear, shift and flash returns cells to.
    /// </summary>
    private readonly Color _baseCellColor;

    // Honk audio (lazy-initialized)
    private Plugin.Maui.Audio.IAudioPlayer? _honkPlayer;
    /// <summary>
    /// Held in a field so the stream stays open for as long as the player uses it.
    /// </summary>
    private Stream? _honkStream;
    /// <summary>
    /// Guards against starting a second load while one is pending.
    /// </summary>
    private bool _honkLoading;

    public GameBoardView()
    {
        _cells  = null;
        _state  = null;
        _rng    = new Random();
        // Input-transparent so drag events reach the grid's drop recognizer rather than this
        // overlay.
        _dragPreviewLayer = new AbsoluteLayout { InputTransparent = true };
        _baseCellColor = Color.FromArgb("#222831"); // darker for higher contrast

        Padding = new Thickness(4);
        // Windows uses zero spacing and relies on the 1-unit cell margin set in Initialize; other
        // platforms use 2 units of spacing and no margin.
        if (OperatingSystem.IsWindows())
        {
            BackgroundColor = Color.FromArgb("#5F86A8"); // very distinct blue
            RowSpacing      = 0;  // no gaps on Windows
            ColumnSpacing   = 0;
        }
        else
        {
            BackgroundColor = Color.FromArgb("#30475E");
            RowSpacing      = 2;
            ColumnSpacing   = 2;
        }
        var dropGesture = new DropGestureRecognizer();
        dropGesture.DragOver += OnDragOver;
        dropGesture.Drop += OnDrop;
        dropGesture.DragLeave += OnDragLeave;
        GestureRecognizers.Add(dropGesture);
        Children.Add(_dragPreviewLayer);
    }

    /// <summary>
    /// Rebuilds the board from scratch, and also discards any existing board state and preview.
    /// </summary>
    public void Initialize(int rows, int cols)
    {
        _rows = rows;
        _cols = cols;

        RowDefinitions.Clear();
        ColumnDefinitions.Clear();
        // This also removes the preview layer added by the constructor, so a new one is created at
        // the end.
        Children.Clear();

        for (int r = 0; r < rows; r++)
            RowDefinitions.Add(new RowDefinition { Height = GridLength.Star });
        for (int c = 0; c < cols; c++)
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });

        _cells = new BoxView[rows, cols];
        _state = new Color[rows, cols];

        // Small margin on each cell gives a visible gap between squares on Windows
        var cellMargin = OperatingSystem.IsWindows()
            ? new Thickness(1)
            : new Thickness(0);

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                var cell = new BoxView
                {
                    Color        = _baseCellColor,
                    Margin       = cellMargin,
                    CornerRadius = 4
                };
                _cells[r, c] = cell;
                Children.Add(cell);
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, c);
            }
        }

        // Added after every cell so it draws on top of them.
        _dragPreviewLayer = new AbsoluteLayout { InputTransparent = true };
        Children.Add(_dragPreviewLayer);
    }

    /// <summary>
    /// Only valid after Initialize, since it indexes _state and _cells directly.
    /// </summary>
    public void ResetBoard()
    {
        for (int r = 0; r < _rows; r++)
            for (int c = 0; c < _cols; c++)
            {
                _state[r, c] = null;
                _cells[r, c].Color = _baseCellColor;
            }
        ClearDragPreview();
    }

    /// <summary>
    /// Returns true only when every cell in the grid is empty.
    /// </summary>
    public bool IsEmpty()
    {
        for (int r = 0; r < _rows; r++)
            for (int c = 0; c < _cols; c++)
                if (_state[r, c] is not null)
                    return false;
        return true;
    }

    /// <summary>
    /// Runs repeatedly while a drag moves over the board; each call redraws the preview or removes
    /// it.
    /// </summary>
    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Retrieve the GamePiece attached to the drag data.
        if (!e.Data.Properties.TryGetValue("piece", out var pObj) ||
            pObj is not GamePiece piece)
        {
            e.AcceptedOperation = DataPackageOperation.None;
            ClearDragPreview();
            return;
        }

        _currentDragPiece = piece;
        // The index is passed on to the placement event args so listeners can identify which
        // source piece was dropped.
        _currentDragPieceIndex = (int)(e.Data.Properties["pieceIndex"] ?? -1);

        // Use the direct drop coordinate as the preview anchor: cell under pointer = anchor.
        var boardPosOpt = e.GetPosition(this);
        if (boardPosOpt is null)
        {
            ClearDragPreview();
            return;
        }

        if (!TryGetAnchor(boardPosOpt.Value, out int anchorRow, out int anchorCol))
        {
            ClearDragPreview();
            return;
        }

        bool canPlace = CanPlaceAt(piece, anchorRow, anchorCol);
        ShowPreview(piece, anchorRow, anchorCol, canPlace);

        // Copy signals to the platform that a drop is accepted here; None rejects it at this
        // position.
        e.AcceptedOperation = canPlace ? DataPackageOperation.Copy : DataPackageOperation.None;
    }

    private void OnDragLeave(object? sender, DragEventArgs e)
    {
        ClearDragPreview();
    }

    private async void OnDrop(object? sender, DropEventArgs e)
    {
        // A drop with no recorded piece or no current preview anchor commits nothing.
        if (_currentDragPiece is null || _previewAnchor is null)
        {
            ClearDragPreview();
            return;
        }

        var (anchorRow, anchorCol) = _previewAnchor.Value;
    // Validity is not checked here; the internal commit re-checks it after any running line clear
    // has finished.
    var args = await CommitPlacementInternalAsync(_currentDragPiece, anchorRow, anchorCol, _currentDragPieceIndex);
        if (args is not null)
            PiecePlacementCommitted?.Invoke(this, args);
        _currentDragPiece = null;
        _currentDragPieceIndex = -1;
    }

    /// <summary>
    /// Maps a point to a cell by dividing the board's full size evenly; for example, Width 400 with
    /// 8 columns gives 50 per cell, and X = 125 gives column 2.
    /// </summary>
    public bool TryGetAnchor(Point boardRelativePoint, out int row, out int col)
    {
        row = col = -1;

        if (_rows == 0 || _cols == 0 || Width <= 0 || Height <= 0)
            return false;

        var cellWidth  = Width  / _cols;
        var cellHeight = Height / _rows;

        // Row/column directly from board-relative point — no extra offset needed
        // because the drop position is already the cell the pointer is over.
        row = (int)(boardRelativePoint.Y / cellHeight);
        col = (int)(boardRelativePoint.X / cellWidth);

        if (row < 0 || col < 0 || row >= _rows || col >= _cols)
            return false;

        return true;
    }

    public bool CanPlaceAt(GamePiece piece, int row, int col)
        => CanPlace(piece, row, col);

    /// <summary>
    /// Returns without drawing before the board has been laid out, which also leaves _previewAnchor
    /// unchanged.
    /// </summary>
    public void ShowPreview(GamePiece piece, int row, int col, bool valid)
    {
        if (Width <= 0 || Height <= 0) return;

        var cellWidth  = Width  / _cols;
        var cellHeight = Height / _rows;

        ShowDragPreview(piece, row, col, valid, cellWidth, cellHeight);
    }

    /// <summary>
    /// Checks placement once before waiting and again inside the internal commit, because a line
    /// clear that finishes in between can change the board.
    /// </summary>
    public async Task<PiecePlacementEventArgs?> CommitPlacement(GamePiece piece, int row, int col, int sourcePieceIndex)
    {
        if (!CanPlaceAt(piece, row, col))
        {
            ClearDragPreview();
            return null;
        }

        return await CommitPlacementInternalAsync(piece, row, col, sourcePieceIndex);
    }

    private void ShowDragPreview(
        GamePiece piece,
        int anchorRow,
        int anchorCol,
        bool valid,
        double cellWidth,
        double cellHeight)
    {
        _dragPreviewLayer!.Children.Clear();
        _previewAnchor = (anchorRow, anchorCol);

        const double visualInset = 2;
        // Valid cells use 72% opacity unless ShowFullColorDragPreview is set; invalid cells switch
        // to a dark red fill.
        float previewAlpha = ShowFullColorDragPreview ? 1.0f : 0.72f;
        var invalidFill = Colors.DarkRed.WithAlpha(ShowFullColorDragPreview ? 0.90f : 0.55f);

        foreach (var (r, c) in piece.Cells())
        {
            int row = anchorRow + r;
            int col = anchorCol + c;
            // Cells that fall off the board are skipped, so a piece that only partly overlaps the
            // board shows just its on-board part.
            if (row < 0 || col < 0 || row >= _rows || col >= _cols)
                continue;

            // Per-cell colors are used only when the CellColors array exactly matches the piece's
            // Height by Width; a null entry falls back to the piece's single Color.
            var baseColor = (piece.CellColors is not null &&
                             piece.CellColors.GetLength(0) == piece.Height &&
                             piece.CellColors.GetLength(1) == piece.Width)
                ? piece.CellColors[r, c] ?? piece.Color
                : piece.Color;
            var fillColor = valid ? baseColor.WithAlpha(previewAlpha) : invalidFill;
            var outlineColor = valid ? baseColor.WithAlpha(0.95f) : Colors.DarkRed;

            var previewCell = new Border
            {
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
                Background  = new SolidColorBrush(fillColor),
                Stroke      = new SolidColorBrush(outlineColor),
                StrokeThickness = 1
            };
            // With a cell width of 50, column 2 and the 2-unit inset, the preview square starts at
            // x 102 and is 46 wide, which leaves a visible gap around it.
            AbsoluteLayout.SetLayoutBounds(
                previewCell,
                new Rect(
                    (col * cellWidth) + visualInset,
                    (row * cellHeight) + visualInset,
                    cellWidth - (visualInset * 2),
                    cellHeight - (visualInset * 2)));
            AbsoluteLayout.SetLayoutFlags(previewCell, AbsoluteLayoutFlags.None);
            _dragPreviewLayer.Children.Add(previewCell);
        }
    }

    private void ClearDragPreview()
    {
        _dragPreviewLayer!.Children.Clear();
        _previewAnchor = null;
    }

    /// <summary>
    /// Rejects a placement if any piece cell is off the board or lands on an occupied cell; a piece
    /// with no cells always fits.
    /// </summary>
    private bool CanPlace(GamePiece piece, int anchorRow, int anchorCol)
    {
        foreach (var (r, c) in piece.Cells())
        {
            int row = anchorRow + r;
            int col = anchorCol + c;

            if (row < 0 || col < 0 || row >= _rows || col >= _cols)
                return false;

            if (_state[row, col] is not null)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Tries every cell as the anchor, so the cost grows with rows × columns × piece cells.
    /// </summary>
    public bool CanPlaceAnywhere(GamePiece piece)
    {
        for (int r = 0; r < _rows; r++)
            for (int c = 0; c < _cols; c++)
                if (CanPlace(piece, r, c))
                    return true;
        return false;
    }

    /// <summary>
    /// Assumes CanPlace has already passed, because it writes without bounds or occupancy checks;
    /// returns the number of cells written.
    /// </summary>
    private int PlacePiece(GamePiece piece, int anchorRow, int anchorCol)
    {
        int count = 0;

        foreach (var (r, c) in piece.Cells())
        {
            int row = anchorRow + r;
            int col = anchorCol + c;
            // Uses the same color choice as the drag preview, so the placed piece matches what was
            // shown.
            var cellColor = (piece.CellColors is not null &&
                             piece.CellColors.GetLength(0) == piece.Height &&
                             piece.CellColors.GetLength(1) == piece.Width)
                ? piece.CellColors[r, c] ?? piece.Color
                : piece.Color;
            _state[row, col] = cellColor;
            _cells[row, col].Color = cellColor;
            count++;
        }

        return count;
    }

    /// <summary>
    /// A row counts as full only when every column holds a color; the inner loop stops at the first
    /// empty cell.
    /// </summary>
    private List<int> GetFullRows()
    {
        var full = new List<int>();
        for (int r = 0; r < _rows; r++)
        {
            bool all = true;
            for (int c = 0; c < _cols; c++)
                if (_state[r, c] is null) { all = false; break; }
            if (all) full.Add(r);
        }
        return full;
    }

    private List<int> GetFullCols()
    {
        var full = new List<int>();
        for (int c = 0; c < _cols; c++)
        {
            bool all = true;
            for (int r = 0; r < _rows; r++)
                if (_state[r, c] is null) { all = false; break; }
            if (all) full.Add(c);
        }
        return full;
    }

    /// <summary>
    /// Compares each channel with a 0.001 tolerance instead of exact equality; a null on either
    /// side never counts as a match.
    /// </summary>
    private static bool SameColor(Color? a, Color? b)
    {
        if (a is null || b is null)
            return false;
        float ar = a.Red, ag = a.Green, ab = a.Blue, aa = a.Alpha;
        float br = b.Red, bg = b.Green, bb = b.Blue, ba = b.Alpha;
        return Math.Abs(ar - br) < 0.001f &&
               Math.Abs(ag - bg) < 0.001f &&
               Math.Abs(ab - bb) < 0.001f &&
               Math.Abs(aa - ba) < 0.001f;
    }

    /// <summary>
    /// Returns how many of the full rows and columns were entirely one color, measured before
    /// anything is cleared.
    /// </summary>
    private async Task<(int uniformRows, int uniformCols)> AnimateAndClear(List<int> fullRows, List<int> fullCols)
    {
        // Play honks immediately upon detecting at least one full row/col
        int totalClearsForSound = (fullRows?.Count ?? 0) + (fullCols?.Count ?? 0);
        if (totalClearsForSound > 0)
        {
            // Fire and forget to avoid delaying clear animations
            _ = PlayHonksAsync(totalClearsForSound);
        }

        var animations = new List<Task>();

        int uniformRows = 0;
        foreach (int row in fullRows)
        {
            // All cells are filled in a full line, so the first cell's color serves as the
            // reference for the rest.
            Color? first = _state[row, 0];
            bool uniform = first is not null;
            if (uniform)
            {
                for (int c = 1; c < _cols; c++)
                {
                    if (!SameColor(_state[row, c], first))
                    {
                        uniform = false;
                        break;
                    }
                }
            }
            if (uniform) uniformRows++;
        }

        int uniformCols = 0;
        foreach (int col in fullCols)
        {
            Color? first = _state[0, col];
            bool uniform = first is not null;
            if (uniform)
            {
                for (int r = 1; r < _rows; r++)
                {
                    if (!SameColor(_state[r, col], first))
                    {
                        uniform = false;
                        break;
                    }
                }
            }
            if (uniform) uniformCols++;
        }

        // Start flash animations so blocks brighten prior to disappearing
        foreach (int row in fullRows)
            for (int c = 0; c < _cols; c++)
                animations.Add(FlashCell(_cells[row, c]));

        // A cell where a full row meets a full column gets a flash from each.
        foreach (int col in fullCols)
            for (int r = 0; r < _rows; r++)
                animations.Add(FlashCell(_cells[r, col]));

        // Wait for all flashes to finish before removing blocks
        await Task.WhenAll(animations);

        // Clear the cells visually and logically AFTER flash completes
        foreach (int row in fullRows.OrderBy(x => x))
            for (int c = 0; c < _cols; c++)
            {
                _state[row, c] = null;
                _cells[row, c].Color = _baseCellColor;
            }

        // Adjust remaining full rows: pull/push down above cleared rows and track movement
        var sortedRows = fullRows.OrderBy(x => x).ToList();
        // Each cleared row is filled at random from above or below; for example, after clearing
        // row 3, pulling down moves rows 0–2 into rows 1–3 and empties row 0.
        for (int i = 0; i < sortedRows.Count; i++)
        {
            int row = sortedRows[i];
            bool pullDown = _rng.Next(2) == 0; // 50% chance quirk

            if (pullDown)
            {
                // Shift rows above this row downward: row-1 -> row, row-2 -> row-1, etc.
                for (int rr = row; rr > 0; rr--)
                {
                    for (int c = 0; c < _cols; c++)
                    {
                        _state[rr, c] = _state[rr - 1, c];
                        _cells[rr, c].Color = _state[rr, c] ?? _baseCellColor;
                    }
                }
                // Topmost row gets cleared
                for (int c = 0; c < _cols; c++)
                {
                    _state[0, c] = null;
                    _cells[0, c].Color = _baseCellColor;
                }
            }
            else
            {
                // Shift rows below this row upward: row+1 -> row, row+2 -> row+1, etc.
                for (int rr = row; rr < _rows - 1; rr++)
                {
                    for (int c = 0; c < _cols; c++)
                    {
                        _state[rr, c] = _state[rr + 1, c];
                        _cells[rr, c].Color = _state[rr, c] ?? _baseCellColor;
                    }
                }
                // Bottommost row gets cleared
                for (int c = 0; c < _cols; c++)
                {
                    _state[_rows - 1, c] = null;
                    _cells[_rows - 1, c].Color = _baseCellColor;
                }

                // IMPORTANT: update the loop to account for shifted indices.
                // Since we removed this row and shifted others, the next target row index
                // must be adjusted by -1 for any subsequent indices > row.
                for (int j = i + 1; j < sortedRows.Count; j++)
                    if (sortedRows[j] > row)
                        sortedRows[j]--;
            }
        }

        // Clear full cols, then pull/push neighbouring cols and track movement
        foreach (int col in fullCols.OrderBy(x => x))
            for (int r = 0; r < _rows; r++)
            {
                _state[r, col] = null;
                _cells[r, col].Color = _baseCellColor;
            }

        var sortedCols = fullCols.OrderBy(x => x).ToList();
        for (int i = 0; i < sortedCols.Count; i++)
        {
            int col = sortedCols[i];
            // Mirrors the row handling: a left shift fills the gap from lower columns and empties
            // column 0, while a right-side shift fills it from higher columns and empties the last
            // column.
            bool moveLeft = _rng.Next(2) == 0;

            if (moveLeft)
            {
                for (int cc = col; cc > 0; cc--)
                {
                    for (int r = 0; r < _rows; r++)
                    {
                        _state[r, cc] = _state[r, cc - 1];
                        _cells[r, cc].Color = _state[r, cc] ?? _baseCellColor;
                    }
                }
                for (int r = 0; r < _rows; r++)
                {
                    _state[r, 0] = null;
                    _cells[r, 0].Color = _baseCellColor;
                }
            }
            else
            {
                for (int cc = col; cc < _cols - 1; cc++)
                {
                    for (int r = 0; r < _rows; r++)
                    {
                        _state[r, cc] = _state[r, cc + 1];
                        _cells[r, cc].Color = _state[r, cc] ?? _baseCellColor;
                    }
                }
                for (int r = 0; r < _rows; r++)
                {
                    _state[r, _cols - 1] = null;
                    _cells[r, _cols - 1].Color = _baseCellColor;
                }

                // Account for shift when removing this column
                for (int j = i + 1; j < sortedCols.Count; j++)
                    if (sortedCols[j] > col)
                        sortedCols[j]--;
            }
        }

        return (uniformRows, uniformCols);
    }

    /// <summary>
    /// Performs the placement and the line clearing, and always clears the preview unless it is
    /// still waiting at the start.
    /// </summary>
    private async Task<PiecePlacementEventArgs?> CommitPlacementInternalAsync(
        GamePiece piece,
        int anchorRow,
        int anchorCol,
        int sourcePieceIndex)
    {
        // Loops because another placement may start a new clear while this one waits, so it waits
        // until no clear is running.
        while (!_lineClear.IsCompleted)
            await _lineClear;
        if (!CanPlace(piece, anchorRow, anchorCol))
        {
            ClearDragPreview();
            return null;
        }

        int placedCells = PlacePiece(piece, anchorRow, anchorCol);
        ClearDragPreview();

        var fullRows = GetFullRows();
        var fullCols = GetFullCols();
        int rowsCleared = fullRows.Count;
        int colsCleared = fullCols.Count;

        int uniformRows = 0;
        int uniformCols = 0;

        if (rowsCleared > 0 || colsCleared > 0)
        {
            // AnimateAndClear runs up to its first await before _lineClear is assigned; a
            // placement arriving during the animation therefore sees this task and waits for it.
            var clear = AnimateAndClear(fullRows, fullCols);
            _lineClear = clear;
            // Finding full lines again only after this completes means rows and columns that were
            // just cleared are never counted twice.
            var uniform = await clear;
            uniformRows = uniform.uniformRows;
            uniformCols = uniform.uniformCols;
        }

    // (Honk sounds already triggered in AnimateAndClear)

        return new PiecePlacementEventArgs
        {
            SourcePieceIndex = sourcePieceIndex,
            CellsPlaced = placedCells,
            RowsCleared = rowsCleared,
            ColumnsCleared = colsCleared,
            UniformRows = uniformRows,
            UniformColumns = uniformCols
        };
    }
    public void ClearPreview() => ClearDragPreview();

    /// <summary>
    /// Creates the player at most once; a call made while loading, or after a failed load that left
    /// the player null, simply returns or retries later.
    /// </summary>
    private async Task EnsureHonkPlayerAsync()
    {
    if (!Preferences.Get(SoundEnabledKey, true)) return; // Skip if disabled
    if (_honkPlayer is not null || _honkLoading) return;
        _honkLoading = true;
        try
        {
            // Stream honk.mp3 from the app package
            _honkStream = await FileSystem.OpenAppPackageFileAsync("honk.mp3");
            // Volume 1.0 is the player's maximum, so each honk plays at full volume.
            _honkPlayer = Plugin.Maui.Audio.AudioManager.Current.CreatePlayer(_honkStream);
            _honkPlayer.Volume = 1.0;
            System.Diagnostics.Debug.WriteLine("[Honk] Player created and ready.");
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine("[Honk] Failed to load honk.mp3: " + ex.Message);
        }
        finally
        {
            _honkLoading = false;
        }
    }

    /// <summary>
    /// Plays one honk for each cleared line, with about 120 ms between them; calling Stop before
    /// Play restarts the sound from the beginning each time.
    /// </summary>
    private async Task PlayHonksAsync(int count)
    {
    if (!Preferences.Get(SoundEnabledKey, true)) return; // Skip if disabled
    await EnsureHonkPlayerAsync();
        if (_honkPlayer is null)
        {
            System.Diagnostics.Debug.WriteLine("[Honk] Player not available; skipping.");
            return;
        }

        // A playback error stops only that honk; the loop still continues with the remaining ones.
        for (int i = 0; i < count; i++)
        {
            try
            {
                _honkPlayer.Stop();
                _honkPlayer.Play();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("[Honk] Playback error: " + ex.Message);
            }
            // Small delay between honks for a staggered effect
            await Task.Delay(120);
        }
    }

    /// <summary>
    /// Fades the cell to white and then to the empty color over about 300 ms in total, so the cell
    /// already looks empty before its state is cleared.
    /// </summary>
    private async Task FlashCell(BoxView cell)
    {
        await cell.ColorTo(cell.Color, Colors.White, 150);
        await cell.ColorTo(Colors.White, _baseCellColor, 150);
    }
}

internal static class AnimationExtensions
{
    /// <summary>
    /// Interpolates each color channel linearly as v goes from 0 to 1; halfway from black to white,
    /// for example, every channel is 0.5.
    /// </summary>
    public static Task ColorTo(this VisualElement element, Color fromColor, Color toColor, uint length = 250, Easing? easing = null)
    {
        var tcs = new TaskCompletionSource<bool>();
        var animation = new Animation(v =>
        {
            var r = fromColor.Red + (toColor.Red - fromColor.Red) * v;
            var g = fromColor.Green + (toColor.Green - fromColor.Green) * v;
            var b = fromColor.Blue + (toColor.Blue - fromColor.Blue) * v;
            var a = fromColor.Alpha + (toColor.Alpha - fromColor.Alpha) * v;
            // Only BoxView colors are changed; for any other element the animation runs and
            // completes but changes nothing visible.
            if (element is BoxView box) box.Color = new Color((float)r, (float)g, (float)b, (float)a);
        }, 0, 1, null);
        // The unique name gives every call its own animation handle, so flashes on different cells
        // run side by side; the task completes when the animation's finished callback fires.
        animation.Commit(element, Guid.NewGuid().ToString(), 16, length, easing ?? Easing.Linear, (v,c) => tcs.TrySetResult(true));
        return tcs.Task;
    }
}
