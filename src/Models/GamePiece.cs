using System.Collections.Generic;
using Microsoft.Maui.Graphics;

namespace BlockBlockGoose.Models
{
    public class GamePiece
    {
        /// <summary>
        /// The array is indexed [row, column], so dimension 0 is the height and dimension 1 is the
        /// width.
        /// </summary>
        public bool[,] Shape { get; }
        public Color Color { get; }
        //Use the piece color by default, but allow blocks to override colors
        //We can use this when we want to have a more colorful piece
        public Color[,]? CellColors { get; }

        /// <summary>
        /// Width and Height are read from the array each time, so they always reflect the stored
        /// shape.
        /// </summary>
        public int Width => Shape.GetLength(1);
        public int Height => Shape.GetLength(0);

        public GamePiece(bool[,] shape, Color color, Color[,]? cellColors = null)
        {
            Shape = shape; 
            Color = color;
            CellColors = cellColors;
        }

        /*
        having IEnumerable to loop over active cells in a piece
        */
        public IEnumerable<(int r, int c)> Cells()
        {
            // Cells are yielded in row-major order, top row first and left to right.
            for (int r = 0; r < Height; r++)
                for (int c = 0; c < Width; c++)
                    if (Shape[r, c]) yield return (r, c);
        }

        /*
        Rotation logic for pieces, preserving CellColors
        when rotating 90 degrees clockwise. The current piece is left
        unchanged; a new piece is made and returned.
        */
        public GamePiece RotateClockwise()
        {
            bool[,] rotated = RotateClockwiseInternal(Shape);
            Color[,]? rotatedColors = null;

            // When CellColors is given, it is expected to have the same dimensions as Shape so
            // each cell keeps its colour after rotating.
            if (CellColors is not null)
            {
                // rotate colors to match the shape rotation
                int rows = CellColors.GetLength(0);
                int cols = CellColors.GetLength(1);
                // The dimensions swap on rotation: a piece 2 rows by 3 columns becomes 3 rows by 2
                // columns.
                var newColors = new Color[cols, rows];
                // Each cell (r, c) moves to (c, rows-1-r); in a 2x3 piece, cell (0,0) moves to
                // (0,1), the top-right corner.
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        newColors[c, rows - 1 - r] = CellColors[r, c];
                rotatedColors = newColors;
            }
            // The piece's own Color is kept unchanged; only the shape and per-cell colours are
            // rotated.
            return new GamePiece(rotated, Color, rotatedColors);
        }

        //helper for rotating the shape (parameter pattern) and returns new object.
        private static bool[,] RotateClockwiseInternal(bool[,] source)
        {
            int rows = source.GetLength(0), cols = source.GetLength(1);
            // This uses the same mapping as the colour rotation above, so a cell's shape and its
            // colour always end up at the same place.
            var rotated = new bool[cols, rows];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    rotated[c, rows - 1 - r] = source[r, c];
            return rotated; //returns a new shape
        }

    }
}
