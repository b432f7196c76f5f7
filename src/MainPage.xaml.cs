/*
 * Runs a block-placement puzzle page: three random pieces sit in a tray, the player drags one onto
 * a 10x10 board, and each committed placement is scored, its tray slot refilled and the game
 * checked for a loss. A pan gesture builds a floating clone in DragOverlay, follows the finger,
 * asks GameBoard for a preview cell and commits on release if the last previewed cell was valid.
 * The board's PiecePlacementCommitted event runs the same scoring and refill steps. Score, the
 * per-mode high score kept in Preferences, board-empty tracking and per-piece placement values are
 * page state shared by both paths. ResetGame starts each new game, and timed modes count down 300
 * seconds before ending the game.
 */
using BlockBlockGoose.Models;
using BlockBlockGoose.Views;
using Microsoft.Maui.Layouts;
using System.Timers;

namespace BlockBlockGoose;

public partial class MainPage : ContentPage
{
	private int _score = 0;
	private int _highScore = 0;
	private bool _lastBoardEmpty = false; // track previous empty state to trigger bonus when a board becomes empty
	/// <summary>
	/// Counted per game and reset to zero in ResetGame; the empty-board bonus requires it to be
	/// above zero.
	/// </summary>
	private int _piecesPlaced = 0; // ensure no bonus on a fresh empty board
	private System.Timers.Timer? gameTimer;
	private bool _initialized = false;
	/// <summary>
	/// Set once the board's PiecePlacementCommitted handler is attached, so OnHandlerChanged
	/// running again does not add a second handler that would score each placement twice.
	/// </summary>
	private bool _placementCommittedJoined = false;
	/// <summary>
	/// Belongs to the newest ShowGooseAsync call; a later call cancels it, and only the call whose
	/// source is still current hides the overlay.
	/// </summary>
	private CancellationTokenSource? _gooseCts;
	/// <summary>
	/// Cancelled by StopTimer; the one-second tick checks its token and stops itself once it is
	/// cancelled.
	/// </summary>
	private CancellationTokenSource? _timerCts;
	private int _timeRemaining = 0; // seconds
	/// <summary>
	/// The floating copy of the dragged piece inside DragOverlay; non-null only between drag start
	/// and CleanupClone.
	/// </summary>
	private View? _activeClone;
	private GamePiece? _activePiece;
	private Point _fingerStart;
	/// <summary>
	/// Whether the last previewed board cell can take the dragged piece; on release the piece is
	/// committed only when this is true, at _pendingRow and _pendingCol.
	/// </summary>
	private bool _pendingValid;
	private int _pendingRow;
	private int _pendingCol;
	/// <summary>
	/// Page position of the tray piece when the drag began; adding the pan's TotalX and TotalY to
	/// it gives the clone's current page position.
	/// </summary>
	private Point _cloneOrigin;
	/// <summary>
	/// Offset from the clone's top-left corner to the point used to pick a board cell; 24 by 24
	/// during a drag and 0 after cleanup.
	/// </summary>
	private double _anchorOffsetX;
	private double _anchorOffsetY;

	public MainPage()
	{
		InitializeComponent();
		// HighScore is initialized per active mode in ResetGame/OnAppearing
		_highScore = Microsoft.Maui.Storage.Preferences.Get(GetHighScoreKey(), 0);
		HighScoreLabel.Text = _highScore.ToString();
		GameBoard.Initialize(10, 10);
		_lastBoardEmpty = true;
		_piecesPlaced = 0;

		// Resize the board region once after layout is ready to keep it square and fit above the tray
		Loaded += (_, __) => ResizeBoard();
		// Show Goose image briefly when page loads
		Loaded += async (_, __) => await ShowGooseAsync(TimeSpan.FromSeconds(5));
		// Keep recalculating on size/layout changes (e.g., rotation)
		SizeChanged += (a, __) => ResizeBoard();
	}

	protected override async void OnAppearing()
	{
		base.OnAppearing();

		// OnAppearing runs again each time the page reappears; without this guard a return to the
		// page would wipe the current game.
		if (_initialized)
			return;

		// Default to Medium mode silently (no dialog)
		GameSettings.CurrentMode = GameMode.Medium;
		ResetGame();

		_initialized = true;
	}

	private async Task EnsureGameModeSelectedAsync()
	{
		// Check if game mode is already set
		var existing = Microsoft.Maui.Storage.Preferences.Get("GameMode", string.Empty);
		if (!string.IsNullOrEmpty(existing))
			return; // Mode already selected

		var action = await DisplayActionSheet(
			"Select Game Mode",
			null,  // No cancellation button
			null,  // No destruction button
			"Easy",
			"Medium",
			"Hard",
			"Timed Game (Medium)",
			"Timed Game (Hard)"
		);

		var mode = action switch
		{
			"Easy" => GameMode.Easy,
			"Hard" => GameMode.Hard,
			"Timed Game (Medium)" => GameMode.TimedMedium,
			"Timed Game (Hard)" => GameMode.TimedHard,
			"Medium" => GameMode.Medium,
			_ => GameMode.Medium
		};
		GameSettings.CurrentMode = mode;
	}

	private async Task ShowGooseAsync(TimeSpan visibleFor)
	{
		if (GooseOverlay is null)
			return;

		// Cancelling the previous source makes an earlier, still-waiting call leave its delay with
		// TaskCanceledException, so only one five-second display runs at a time.
		_gooseCts?.Cancel();
		_gooseCts?.Dispose();
		_gooseCts = new CancellationTokenSource();
		var cts = _gooseCts;
		var ct = cts.Token;

		try
		{
			GooseOverlay.IsVisible = true;
			GooseOverlay.Opacity = 0;
			GooseOverlay.Start();
			await GooseOverlay.FadeTo(1, 200, Easing.CubicOut);
			// Throws TaskCanceledException when a newer call cancels the token, which skips the
			// fade-out and goes straight to the finally block.
			await Task.Delay(visibleFor, ct);
			if (!ct.IsCancellationRequested)
				await GooseOverlay.FadeTo(0, 200, Easing.CubicIn);
		}
		catch (TaskCanceledException)
		{
			// Ignored
		}
		finally
		{
			// Only the call that still owns _gooseCts stops and hides the overlay; an older,
			// cancelled call leaves it running for the newer one.
			if (ReferenceEquals(_gooseCts, cts))
			{
				GooseOverlay.Stop();
				GooseOverlay.IsVisible = false;
			}
		}
	}

	private readonly GamePiece[] _pieces = new GamePiece[3];
	private readonly Random _rng = new();
	private string _baseTitle = "BBG";
	/// <summary>
	/// Keyed by piece instance: a value is created the first time a piece is drawn in the tray and
	/// removed when that piece is placed, so re-rendering the tray keeps each piece's value the
	/// same.
	/// </summary>
	private readonly Dictionary<GamePiece, int> _piecePlacementValues = new();
	/// <summary>
	/// Tray slot of the piece being dragged, passed to CommitPlacement so the result reports which
	/// slot to refill; -1 when no drag is active.
	/// </summary>
	private int _activePieceIndex = -1;
	/// <summary>
	/// Last board cell previewed during a drag; -1 means no preview is shown, and comparing against
	/// it skips re-previewing while the finger stays in one cell.
	/// </summary>
	private int _lastPreviewRow = -1;
	private int _lastPreviewCol = -1;

	private void GenerateInitialPieces()
	{
		for (int i = 0; i < _pieces.Length; i++)
			_pieces[i] = GamePieceFactory.CreateRandom(_rng);

		RenderPieceTray();
	}

	private void RenderPieceTray()
	{
		// Rebuilds one child per slot, placeholders included, so PieceTray.Children[i] always
		// lines up with _pieces[i] for UpdatePieceAvailability.
		PieceTray.Children.Clear();
		for (int i = 0; i < _pieces.Length; i++)
		{
			var piece = _pieces[i];
			if (piece is null)
			{
				// placeholder to keep layout stable
				PieceTray.Children.Add(new ContentView { WidthRequest = 70, HeightRequest = 70 });
				continue;
			}

			// Called for its side effect: it makes sure every piece in the tray has a placement
			// value before it can be placed.
			GetOrCreatePlacementValue(piece);
			var wrapper = CreatePieceView(piece, i);
			PieceTray.Children.Add(wrapper);
		}

		UpdatePieceAvailability();
		ResizeBoard();
	}

	private void ResizeBoard()
	{
		// Size events can arrive before layout; without real dimensions the measurements below
		// would give a zero or negative board.
		if (!IsLoaded || Width <= 0 || Height <= 0)
			return;

		var horizPad = Padding.Left + Padding.Right;
		var totalVertPad = Padding.Top + Padding.Bottom;

		var availWidth = Math.Max(0, Width - horizPad);

		// Measure header, status, and tray
		var headerHeight = ScoreGrid?.Measure(double.PositiveInfinity, double.PositiveInfinity).Height ?? 0;
		var statusHeight = StatusText?.Measure(double.PositiveInfinity, double.PositiveInfinity).Height ?? 0;
		var trayHeight = PieceTray?.Measure(double.PositiveInfinity, double.PositiveInfinity).Height ?? 0;

		// A zero measurement falls back to fixed heights (40, 28, 96) so the board still leaves
		// room for the header, status and tray.
		var headerH = headerHeight > 0 ? headerHeight : 40;
		var statusH = statusHeight > 0 ? statusHeight : 28;
		var trayH = trayHeight > 0 ? trayHeight : 96;
		var verticalSpacing = headerH + 8d + 4d; // header plus spacing between header and board, plus a few extra

		var spaceBelowBoard = 10d + statusH + 8d + 8d + trayH + 8d; // space for rows 2-4

		// Example with zero padding, Width 400, Height 800 and the fallback heights: the space
		// above is 52 and below is 158, so availableHeight is 590 and the board size is min(400,
		// 590) = 400.
		var availableHeight = Math.Max(0, Height - totalVertPad - verticalSpacing - spaceBelowBoard);

		var size = Math.Floor(Math.Max(0, Math.Min(availWidth, availableHeight)));
		if (size <= 0)
			return;

		// Cap size on Tablet for Max 820
		if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
		{
			size = Math.Min(size, 820d);
		}

		// Updates only when the size moves by more than half a unit, so repeated SizeChanged calls
		// with the same size do not keep invalidating the layout.
		if (Math.Abs(GameBoard.WidthRequest - size) > 0.5 || Math.Abs(GameBoard.HeightRequest - size) > 0.5)
		{
			GameBoard.WidthRequest = size;
			GameBoard.HeightRequest = size;
			GameBoard.InvalidateMeasure();
		}
	}

	private Border CreatePieceView(GamePiece piece, int index)
	{
		// Reserve a 1-cell margin around the piece to match the border margin in the preview
		var totalRows = piece.Height + 2;
		var totalCols = piece.Width + 2;

		// Base cell and spacing in px
		const double baseCell = 16;
		const double baseSpacing = 2;

		// Compute intrinsic size at base sizes
		var baseWidth = (totalCols * baseCell) + ((totalCols - 1) * baseSpacing);
		var baseHeight = (totalRows * baseCell) + ((totalRows - 1) * baseSpacing);

		// Target logical container size (iOS shows tiles at ~36pt). We keep 70x70 request for hit area,
		// but scale internal cells so the visible piece fits neatly within 70px.
		const double targetContainer = 70d;

		// Uniform scale so the larger dimension fits target; never shrink below base intrinsic
		double scale = 1.0;
		// Small pieces keep scale 1; for a 1x1 piece the 3x3 grid is 3*16 + 2*2 = 52 units, which
		// already fits in 70.
		if (baseWidth > targetContainer || baseHeight > targetContainer)
		{
			scale = Math.Min(targetContainer / baseWidth, targetContainer / baseHeight);
		}

		var cell = baseCell * scale;
		var spacing = baseSpacing * scale;
		var inner = 3 * scale; // CornerRadius scales with cell size

		var root = new Border
		{
			Padding = 0,
			Background = new SolidColorBrush(Color.FromArgb("#393E46")),
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
			StrokeThickness = 0,
			WidthRequest = targetContainer,
			HeightRequest = targetContainer
		};

		var grid = new Grid
		{
			RowSpacing = spacing,
			ColumnSpacing = spacing,
			HorizontalOptions = LayoutOptions.Center,
			VerticalOptions = LayoutOptions.Center
		};

		// Build rows/columns to match preview (piece + 1-cell margin on each side)
		for (int r = 0; r < totalRows; r++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		}

		for (int c = 0; c < totalCols; c++)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		}

		// Create a full tiled background for the 1-cell margin to match tray appearance
		for (int r = 0; r < totalRows; r++)
		{
			for (int c = 0; c < totalCols; c++)
			{
				bool isBorder = (r == 0 || c == 0 || r == totalRows - 1 || c == totalCols - 1);
				if (isBorder)
				{
					var bg = new BoxView
					{
						Color = Color.FromArgb("#393E46"),
						WidthRequest = cell,
						HeightRequest = cell,
						CornerRadius = inner,
						InputTransparent = true
					};
					grid.Children.Add(bg);
					Grid.SetColumn(bg, c);
					Grid.SetRow(bg, r);
				}
			}
		}

		for (int r = 0; r < piece.Height; r++)
		{
			for (int c = 0; c < piece.Width; c++)
			{
				if (!piece.Shape[r, c])
					continue;

				// A per-cell color is used only when CellColors matches the shape's dimensions; a
				// null entry or a mismatched array falls back to the piece color.
				var cellColor = (piece.CellColors is not null
					&& piece.CellColors.GetLength(0) == piece.Height
					&& piece.CellColors.GetLength(1) == piece.Width)
					? (piece.CellColors[r, c] ?? piece.Color)
					: piece.Color;

				var tile = new BoxView
				{
					Color = cellColor,
					WidthRequest = cell,
					HeightRequest = cell,
					CornerRadius = inner
				};
				grid.Children.Add(tile);
				Grid.SetColumn(tile, c + 1); // offset by 1 for margin
				Grid.SetRow(tile, r + 1);    // offset by 1 for margin
			}
		}

		var cellWrapper = new Grid { WidthRequest = targetContainer, HeightRequest = targetContainer, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
		cellWrapper.Children.Add(grid);
		root.Content = new Grid
		{
			WidthRequest = targetContainer,
			HeightRequest = targetContainer,
			Children = { cellWrapper, new Label
				{
					Text = "X",
					AutomationId = "XOverlay",
					TextColor = Colors.DarkRed,
					HorizontalTextAlignment = TextAlignment.Center,
					VerticalTextAlignment = TextAlignment.Center,
					HorizontalOptions = LayoutOptions.Fill,
					VerticalOptions = LayoutOptions.Fill,
					FontAttributes = FontAttributes.Bold,
					FontSize = 36,
					IsVisible = false,
					InputTransparent = true
				}
			}
		};
		var pan = new PanGestureRecognizer();
		pan.PanUpdated += async (s, e) =>
		{
			if (e.StatusType == GestureStatus.Started)
			{
				if (!CanDragMobile(piece))
					return; // don't start drag on mobile if currently has disabled tag
				_activePiece = piece;
				_activePieceIndex = index;
				// Captures the tray tile's page position as the drag start; CreateCloneVisual
				// places the clone at the same point.
				_fingerStart = root.GetAbsolutePosition(this);
				_lastPreviewRow = -1;
				_lastPreviewCol = -1;
				CreateCloneVisual(root, piece);
				root.Opacity = 0.25; // show a hint on the original piece
			}
			else if (e.StatusType == GestureStatus.Running)
			{
				var p = _activePiece;
				if (_activeClone is null || p is null)
					return;
				// TotalX and TotalY are measured from where the pan started, so they are applied
				// as a translation from the clone's original position.
				var dx = e.TotalX;
				var dy = e.TotalY;
				_activeClone.TranslationX = dx;
				_activeClone.TranslationY = dy;

				// Compute a central anchor near the finger and align preview to that
				var tx = _cloneOrigin.X + dx;
				var ty = _cloneOrigin.Y + dy;
				var pagePoint = new Point(tx + _anchorOffsetX, ty + _anchorOffsetY);
				// The anchor point is converted from page coordinates to board coordinates before
				// the board maps it to a row and column.
				var boardPoint = GetPointRelativeTo(pagePoint, GameBoard);

				// Enforce board-only: only preview when anchor cell contains a valid top-left
				if (GameBoard.TryGetAnchor(boardPoint, out var row, out var col))
				{
					// Re-checks placement and redraws the preview only when the anchor enters a
					// different cell, not on every pan update.
					if (row != _lastPreviewRow || col != _lastPreviewCol)
					{
						var canPlace = GameBoard.CanPlaceAt(p, row, col);
						GameBoard.ShowPreview(p, row, col, canPlace);
						_pendingValid = canPlace;
						_pendingRow = row;
						_pendingCol = col;
						_lastPreviewRow = row;
						_lastPreviewCol = col;
					}
				}
				else
				{
					// Outside the board: clear preview and invalidate pending
					if (_lastPreviewRow != -1)
					{
						GameBoard.ClearPreview();
						_pendingValid = false;
						_lastPreviewRow = -1;
						_lastPreviewCol = -1;
					}
				}
			}
			else if (e.StatusType == GestureStatus.Canceled || e.StatusType == GestureStatus.Completed)
			{
				// Clear last board preview immediately so overlay tiles get removed
				GameBoard.ClearPreview();
				// With no clone or no active piece (for example when the drag never started),
				// there is nothing to commit, and only the visuals are reset.
				if (_activeClone is null || _activePiece is null)
				{
					CleanupClone(root);
					return;
				}
				var p = _activePiece;
				if (_pendingValid && p is not null)
				{
					// Uses the last cell previewed with a valid result; the returned args carry
					// the cell count, cleared lines, single-color lines and source slot, or null
					// when nothing was placed.
					var args = await GameBoard.CommitPlacement(p, _pendingRow, _pendingCol, _activePieceIndex);
					if (args is not null)
					{
						AddScore(args.CellsPlaced, args.RowsCleared, args.ColumnsCleared); // +10 each per cleared line; plus combo bonuses
						if (TryConsumePlacementValue(p, out var placementValue))
							AddRawScore(placementValue);

						// Single-color line bonuses apply in every mode except Easy; for example,
						// two such rows add 2 * 5000 = 10000.
						if (GameSettings.CurrentMode != GameMode.Easy)
						{
							if (args.UniformRows > 0)
							{
								AddRawScore(args.UniformRows * 5000);
								await DisplayAlert("Bonus!", "One color row cleared! +5000 points/row!", "Nice job!");
							}

							if (args.UniformColumns > 0)
							{
								AddRawScore(args.UniformColumns * 5000);
								await DisplayAlert("Bonus!", "One color column cleared! +5000 points/column!", "Amazing!");
							}
						}

						_piecesPlaced++;
						// Replace this piece in the tray
						OnPiecePlaced(args.SourcePieceIndex);

						// Check for empty board transition and award bonus once (requires at least one placed piece)
						var isEmpty = GameBoard.IsEmpty();

						// The bonus fires only when a placement turns a non-empty board empty.
						// ResetGame sets _lastBoardEmpty to true, so a fresh board earns nothing
						// until pieces are placed and then all cleared.
						if (GameSettings.CurrentMode != GameMode.Easy && isEmpty && !_lastBoardEmpty && _piecesPlaced > 0)
						{
							// Hard and TimedHard pay 50000; Medium and TimedMedium pay 20000.
							int bonus = (GameSettings.CurrentMode == GameMode.Hard || GameSettings.CurrentMode == GameMode.TimedHard) ? 50000 : 20000;
							AddRawScore(bonus);
							await DisplayAlert("Bonus!", $"Board completely cleared! +{bonus:N0} points!", "Awesome");
						}
						_lastBoardEmpty = isEmpty;
					}
				}

				// Runs whether or not the commit happened: it removes the clone, restores the tray
				// tile's opacity and clears all drag state.
				CleanupClone(root);
				// The board has changed, so each tray piece's placeable state is recalculated.
				UpdatePieceAvailability();
			}
		};
		root.GestureRecognizers.Add(pan);
		var drag = new DragGestureRecognizer();
		// Stores the piece and its tray slot under the keys piece and pieceIndex in the drag data
		// package.
		drag.DragStarting += (s, e) => { e.Data.Properties["piece"] = piece; e.Data.Properties["pieceIndex"] = index; };
		root.GestureRecognizers.Add(drag);

		return root;
	}

	private static bool CanDragMobile(GamePiece piece)
	{
		return piece is not null;
	}

	private void CreateCloneVisual(Border original, GamePiece piece)
	{
		if (DragOverlay is null)
			return;

		// Build a full-size clone with a 1-cell margin up-left
		var totalRows = piece.Height + 2;
		var totalCols = piece.Width + 2;

		// The clone is drawn at the fixed tray base size (16-unit cells, 2-unit spacing) and is
		// not shrunk like the tray tile.
		var grid = new Grid { RowSpacing = 2, ColumnSpacing = 2 };
		for (int r = 0; r < totalRows; r++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		}

		for (int c = 0; c < totalCols; c++)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		}

		// Transparent margin tiles (1-cell thickness)
		for (int r = 0; r < totalRows; r++)
		{
			for (int c = 0; c < totalCols; c++)
			{
				// The margin tiles are transparent, so the one-cell frame reserves space without
				// being visible.
				bool isBorder = (r == 0 || c == 0 || r == totalRows - 1 || c == totalCols - 1);
				if (isBorder)
				{
					var bg = new BoxView
					{
						Color = Colors.Transparent,
						WidthRequest = 16,
						HeightRequest = 16,
						CornerRadius = 3,
						InputTransparent = true
					};
					grid.Children.Add(bg);
					Grid.SetRow(bg, r);
					Grid.SetColumn(bg, c);
				}
			}
		}

		for (int r = 0; r < piece.Height; r++)
		{
			for (int c = 0; c < piece.Width; c++)
			{
				if (!piece.Shape[r, c])
					continue;

				var cellColor = (piece.CellColors is not null
					&& piece.CellColors.GetLength(0) == piece.Height
					&& piece.CellColors.GetLength(1) == piece.Width)
					? (piece.CellColors[r, c] ?? piece.Color)
					: piece.Color;

				var tile = new BoxView
				{
					Color = cellColor,
					WidthRequest = 16,
					HeightRequest = 16,
					CornerRadius = 3
				};
				grid.Children.Add(tile);
				Grid.SetRow(tile, r + 1);
				Grid.SetColumn(tile, c + 1);
			}
		}

		var clone = new Border
		{
			Padding = 6,
			Background = original.Background,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(8) },
			StrokeThickness = 0,
			Content = grid,
			Opacity = 0.95
		};

		// Measuring with unlimited space gives the clone's natural size, which becomes the width
		// and height of its layout bounds in the overlay.
		clone.Measure(double.PositiveInfinity, double.PositiveInfinity);
		var desired = clone.DesiredSize;

		// Position clone exactly over the original tray piece
		var origin = original.GetAbsolutePosition(this);
		AbsoluteLayout.SetLayoutBounds(clone, new Rect(origin.X, origin.Y, desired.Width, desired.Height));

		// The overlay takes input only while a clone is shown; CleanupClone makes it
		// input-transparent again so taps reach the page underneath.
		DragOverlay.InputTransparent = false;
		DragOverlay.Children.Add(clone);
		_activeClone = clone;
		_pendingValid = false;

		_cloneOrigin = origin;
		clone.TranslationX = 0;
		clone.TranslationY = 0;

		// Anchor a bit below and to the right of the finger so the preview sits under the pointer
		_anchorOffsetX = 24;
		_anchorOffsetY = 24;
	}

	private void CleanupClone(Border original)
	{
		// The Contains check lets cleanup run more than once, or with no clone, without error.
		if (_activeClone is not null && DragOverlay?.Children.Contains(_activeClone) == true)
			DragOverlay.Children.Remove(_activeClone);
		if (DragOverlay is not null)
			DragOverlay.InputTransparent = true;

		if (original is not null)
			original.Opacity = 1;

		_activeClone = null;
		_activePiece = null;
		_activePieceIndex = -1;
		_pendingValid = false;
		_lastPreviewRow = -1;
		_lastPreviewCol = -1;
		_anchorOffsetX = 0;
		_anchorOffsetY = 0;
	}

	private Point GetPointRelativeTo(Point pagePoint, VisualElement target)
	{
		// Uses the same GetAbsolutePosition helper as the drag code, so the subtraction puts both
		// points in one coordinate frame.
		var targetOrigin = target.GetAbsolutePosition(this);
		return new Point(pagePoint.X - targetOrigin.X, pagePoint.Y - targetOrigin.Y);
	}

	private void UpdatePieceAvailability()
	{
		for (int i = 0; i < _pieces.Length; i++)
		{
			var piece = _pieces[i];
			if (piece is null)
				continue;

			if (i >= PieceTray.Children.Count)
				continue;

			if (PieceTray.Children[i] is not Border wrapper)
				continue;

			// A piece that fits nowhere is dimmed to 0.35, shows the X overlay, ignores input and
			// is described as not placeable.
			var canPlace = GameBoard.CanPlaceAnywhere(piece);
			var overlay = FindDescendantByAutomationId<Label>(wrapper.Content, "XOverlay");
			if (overlay is not null)
				overlay.IsVisible = !canPlace;
			wrapper.Opacity = canPlace ? 1.0 : 0.35;
			wrapper.InputTransparent = !canPlace;
			AutomationProperties.SetIsInAccessibleTree(wrapper, canPlace);
			SemanticProperties.SetDescription(wrapper, canPlace ? "Placeable game piece" : "Not placeable game piece");
		}
	}

	private void OnPiecePlaced(int pieceIndex)
	{
		// Generate a new piece only for the used tray slot; an index outside the tray frees none
		if (pieceIndex >= 0 && pieceIndex < _pieces.Length)
			_pieces[pieceIndex] = GamePieceFactory.CreateRandom(_rng);
		RenderPieceTray(); // re-render all pieces to reflect the new piece

		// Check for loss condition
		if (IsGameOver())
			GameOverAsync();
	}


	private bool IsGameOver()
	{
		// The game is over only when every slot holds a piece and none of them fits anywhere; one
		// fitting piece or one empty slot keeps it going.
		foreach (var piece in _pieces)
		{
			if (piece is null)
				return false; // missing piece means not game over yet

			if (GameBoard.CanPlaceAnywhere(piece))
				return false; // if any piece has at least one valid spot, it's not over
		}

		return true; // all three pieces have no spot available
	}


	private async void GameOverAsync()
	{
		StopTimer();
		await DisplayAlert("Game Over", $"Final Score: {_score}", "OK");
		ResetGame();
	}

	private static string GetModeDisplayName(GameMode mode)
	{
		return mode switch
		{
			GameMode.Easy => "Easy",
			GameMode.Medium => "Medium",
			GameMode.Hard => "Hard",
			GameMode.TimedMedium => "Timed Game (Medium)",
			GameMode.TimedHard => "Timed Game (Hard)",
			_ => mode.ToString()
		};
	}

	public void ResetGame()
	{
		// Only Easy mode resets the factory's shared color when a new game starts.
		if (GameSettings.CurrentMode == GameMode.Easy)
			GamePieceFactory.ResetEasySharedColor();

		// High scores are stored per mode, so the stored value is reloaded whenever the mode may
		// have changed.
		_highScore = Microsoft.Maui.Storage.Preferences.Get(GetHighScoreKey(), 0);
		HighScoreLabel.Text = _highScore.ToString();
		Title = _baseTitle + " - " + GetModeDisplayName(GameSettings.CurrentMode);

		// Reset large-piece mode on new game
		GameSettings.MediumUseMaxShapes = false;

		_score = 0;
		ScoreLabel.Text = "0";
		GameBoard.ResetBoard();
		_lastBoardEmpty = true;
		_piecesPlaced = 0;
		GenerateInitialPieces(); // Renders pieces last

		// Handle timer state
		if (GameSettings.CurrentMode == GameMode.TimedMedium || GameSettings.CurrentMode == GameMode.TimedHard)
		{
			// Don't start automatically; prompt the player
			StopTimer();
			// Fire-and-forget: ResetGame returns without waiting for the player's answer.
			_ = PromptStartTimerAsync();
		}
		else
		{
			StopTimer();
		}

		_ = ShowGooseAsync(TimeSpan.FromSeconds(5));
	}

	private void StartTimer(int seconds)
	{
		// Cancel any existing timer first to avoid double decrement
		StopTimer();

		_timeRemaining = seconds;
		TimerLabel.IsVisible = true;
		UpdateTimerDisplay();

		_timerCts = new CancellationTokenSource();
		var ct = _timerCts.Token;
		// The callback runs once a second; returning false ends the repeat, which happens on
		// cancellation or when time runs out.
		Microsoft.Maui.Controls.Device.StartTimer(TimeSpan.FromSeconds(1), () =>
		{
			if (ct.IsCancellationRequested)
				return false;

			// Example: starting from 300, the first tick shows 04:59 and the 300th tick reaches 0
			// and ends the game.
			_timeRemaining--;
			UpdateTimerDisplay();
			if (_timeRemaining <= 0)
			{
				// End game; GameOverAsync will stop timer, hide label, prompt, and reset
				GameOverAsync();
				return false;
			}
			return true;
		});
	}

	private void StopTimer()
	{
		_timerCts?.Cancel();
		_timerCts?.Dispose();
		_timerCts = null;

		if (TimerLabel is not null)
		{
			TimerLabel.IsVisible = false;
		}
	}

	private void UpdateTimerDisplay()
	{
		if (TimerLabel is not null)
		{
			var seconds = Math.Max(0, _timeRemaining);
			// Example: 125 seconds gives 2 minutes and 5 seconds, shown as Time: 02:05; negative
			// values are clamped to 00:00.
			int minutes = seconds / 60;
			int secs = seconds % 60;
			TimerLabel.Text = $"Time: {minutes:D2}:{secs:D2}";
		}
	}

	private async Task PromptStartTimerAsync()
	{
		var start = await DisplayAlert("Start Timer?", "This is a timed game (5:00). Start the timer now?", "Start", "Not now");
		if (start)
		{
			// 300 seconds matches the 5:00 shown in the prompt.
			StartTimer(300);
		}
		else
		{
			// Switch mode back to Medium and reset game state
			GameSettings.CurrentMode = GameMode.Medium;
			ResetGame();
		}
	}

	/// <summary>
	/// Example: 4 cells placed while clearing 2 rows and 1 column gives 4 + 20 + 10, plus the
	/// 3-line combo of 600, for a total of 634.
	/// </summary>
	private void AddScore(int baseCells, int clearedRows, int clearedColumns)
	{
		// Base: number of cells placed
		var delta = baseCells;

		if (clearedRows > 0)
		{
			delta += clearedRows * 10;
		}

		if (clearedColumns > 0)
		{
			delta += clearedColumns * 10;
		}

		// Combo bonus based on total cleared rows+columns in this move
		var linesCleared = clearedRows + clearedColumns;
		delta += linesCleared switch
		{
			1 => 100,
			2 => 300,
			3 => 600,
			4 => 1000,
			5 => 2000,
			6 => 4000,
			_ => linesCleared > 6 ? 10000 : 0
		};

		AddRawScore(delta);
	}

	protected override void OnHandlerChanged()
	{
		base.OnHandlerChanged();

		// Keeps the board able to receive input each time the page's platform handler changes.
		GameBoard.InputTransparent = false;
		// The board's event is joined once, however often the handler changes.
		if (_placementCommittedJoined)
			return;
		_placementCommittedJoined = true;
		GameBoard.PiecePlacementCommitted += async (s, args) =>
		{
			AddScore(args.CellsPlaced, args.RowsCleared, args.ColumnsCleared);
			// Out-of-range slot indexes skip the piece's placement value and the single-color
			// bonuses, but the cell and line score above has already been added.
			if (args.SourcePieceIndex >= 0 && args.SourcePieceIndex < _pieces.Length)
			{
				var committedPiece = _pieces[args.SourcePieceIndex];
				if (committedPiece is not null && TryConsumePlacementValue(committedPiece, out var placementValue))
					AddRawScore(placementValue);

				if (GameSettings.CurrentMode != GameMode.Easy)
				{
					if (args.UniformRows > 0)
					{
						AddRawScore(args.UniformRows * 5000);
						await DisplayAlert("Bonus!", "One color row cleared! +5000 points/row!", "Nice job!");
					}

					if (args.UniformColumns > 0)
					{
						AddRawScore(args.UniformColumns * 5000);
						await DisplayAlert("Bonus!", "One color column cleared! +5000 points/column!", "Amazing!");
					}
				}
			}

			// Re-render the tray and free the used position
			_piecesPlaced++;
			// The event path refills the slot and checks for a loss the same way the drag path
			// does.
			OnPiecePlaced(args.SourcePieceIndex);

			// Also check for Empty Board transition in click-to-place
			var isEmpty = GameBoard.IsEmpty();
			if (GameSettings.CurrentMode != GameMode.Easy
				&& isEmpty && !_lastBoardEmpty && _piecesPlaced > 0)
			{
				int bonus = (GameSettings.CurrentMode == GameMode.Hard || GameSettings.CurrentMode == GameMode.TimedHard) ? 50000 : 20000;
				AddRawScore(bonus);
				await DisplayAlert("Bonus!", $"Board completely cleared! +{bonus:N0} points!", "Awesome");
			}
			_lastBoardEmpty = isEmpty;

			UpdatePieceAvailability();
		};
	}

	private void OnNewGameClicked(object sender, EventArgs e) => ResetGame();

	private async void OnExitClicked(object sender, EventArgs e)
	{
		var confirm = await DisplayAlert("Exit", "Are you sure you want to exit?", "Yes", "No");
		if (confirm)
			Microsoft.Maui.Controls.Application.Current?.Quit();
	}

	private static T? FindDescendantByAutomationId<T>(Element? root, string automationId) where T : VisualElement
	{
		// Depth-first search that returns the first match and includes the root itself.
		if (root is T typed && typed.AutomationId == automationId)
			return typed;

		foreach (var child in GetChildren(root))
		{
			var found = FindDescendantByAutomationId<T>(child, automationId);
			if (found is not null)
				return found;
		}

		return null;
	}

	/// <summary>
	/// Descends only into Layout children and the single Content of a ContentView or Border; any
	/// other element is treated as a leaf.
	/// </summary>
	private static IEnumerable<Element> GetChildren(Element? root)
	{
		switch (root)
		{
			case Layout layout:
				foreach (var child in layout.Children)
				{
					if (child is Element element)
						yield return element;
				}
				break;
			case ContentView cv when cv.Content is not null:
				yield return cv.Content;
				break;
			case Border b when b.Content is not null:
				yield return b.Content;
				break;
		}
	}

	private static string GetColorName(Color c)
	{
		var named = new (Color color, string name)[]
		{
			(Colors.Blue, "Blue"),
			(Colors.White, "White"),
			(Colors.Green, "Green"),
			(Colors.Brown, "Brown"),
			(Colors.Cyan, "Cyan"),
			(Colors.Yellow, "Yellow"),
			(Colors.DeepPink, "Deep Pink"),
			(Colors.Aqua, "Aqua"),
			(Colors.Orange, "Orange")
		};

		foreach (var (color, name) in named)
		{
			if (NearlyEqual(color, c))
				return name;
		}

		return ToHex(c);
	}

	private static bool NearlyEqual(Color a, Color b)
	{
		const float eps = 0.01f;
		return Math.Abs(a.Red - b.Red) < eps
			&& Math.Abs(a.Green - b.Green) < eps
			&& Math.Abs(a.Blue - b.Blue) < eps
			&& Math.Abs(a.Alpha - b.Alpha) < eps;
	}

	private static string ToHex(Color c)
	{
		int r = (int)Math.Round(c.Red * 255);
		int g = (int)Math.Round(c.Green * 255);
		int b = (int)Math.Round(c.Blue * 255);
		return $"#{r:X2}{g:X2}{b:X2}";
	}

	private int GetOrCreatePlacementValue(GamePiece piece)
	{
		if (_piecePlacementValues.TryGetValue(piece, out var value))
			return value;

		var cellCount = CountCells(piece);
		// The random factor lies in [25, 100), so a 4-cell piece is worth from 100 up to just
		// under 400 points.
		var randomFactor = 25d + (_rng.NextDouble() * (100d - 25d));
		value = (int)Math.Round(cellCount * randomFactor);
		_piecePlacementValues[piece] = value;
		return value;
	}

	private bool TryConsumePlacementValue(GamePiece piece, out int value)
	{
		// Removing the entry means a piece's value can be added at most once, even if both scoring
		// paths see the same piece.
		if (_piecePlacementValues.TryGetValue(piece, out value))
		{
			_piecePlacementValues.Remove(piece);
			return true;
		}

		value = 0;
		return false;
	}

	private static int CountCells(GamePiece piece)
	{
		var count = 0;
		for (int r = 0; r < piece.Height; r++)
		{
			for (int c = 0; c < piece.Width; c++)
			{
				if (piece.Shape[r, c])
					count++;
			}
		}

		return count;
	}

	private static string GetHighScoreKey()
	{
		return GameSettings.CurrentMode switch
		{
			GameMode.Easy => "HighScore_Easy",
			GameMode.Hard => "HighScore_Hard",
			GameMode.TimedMedium => "HighScore_TimedMedium",
			GameMode.TimedHard => "HighScore_TimedHard",
			_ => "HighScore_Medium"
		};
	}

	private void AddRawScore(int delta)
	{
		_score += delta;
		ScoreLabel.Text = _score.ToString();
		// Writes the new high score to Preferences on every increase, so it is kept even if the
		// game is never finished.
		if (_score > _highScore)
		{
			_highScore = _score;
			HighScoreLabel.Text = _highScore.ToString();
			Microsoft.Maui.Storage.Preferences.Set(GetHighScoreKey(), _highScore);
		}

		// Only untimed Medium passes the threshold check; TimedMedium never switches on the larger
		// shapes.
		if (GameSettings.CurrentMode == GameMode.Medium && _score > 200_000)
		{
			GameSettings.MediumUseMaxShapes = true;
		}
	}

	private void StartGameTimer()
	{
		int timeLeftInSeconds = 5 * 60; // 5 minutes
		gameTimer = new System.Timers.Timer(1000); // Tick every second
		int timeLeft = timeLeftInSeconds;

		gameTimer.Elapsed += (s, e) =>
		{
			timeLeft--;

			if (timeLeft <= 0)
			{
				gameTimer.Stop();
			}
		};

		gameTimer.Start();
	}
}
