using System;

namespace BlockBlockGoose.Views;

/// <summary>
/// Event arguments for piece placement.
/// </summary>
public class PiecePlacementEventArgs : EventArgs
{
    /// <summary>
    /// Gets the index of the source piece that was placed.
    /// </summary>
    public required int SourcePieceIndex { get; init; }

    /// <summary>
    /// Gets the number of cells placed in this placement.
    /// </summary>
    public required int CellsPlaced { get; init; }

    /// <summary>
    /// Gets the number of rows cleared by this placement.
    /// </summary>
    public required int RowsCleared { get; init; }

    /// <summary>
    /// Gets the number of columns cleared by this placement.
    /// </summary>
    public required int ColumnsCleared { get; init; }

    /// <summary>
    /// Gets the number of uniform rows for this placement.
    /// </summary>
    public required int UniformRows { get; init; }

    /// <summary>
    /// Gets the number of uniform columns for this placement.
    /// </summary>
    public required int UniformColumns { get; init; }
}
