using System.Windows;
using System.Windows.Controls;

namespace CyteRel.Native
{
    /// <summary>Layout of the tiles that open the record's drawers.</summary>
    internal static class PatientRecordDrawers
    {
        /// <summary>
        /// Adds the tile to the grid at the given column and row, counted from the origin cell
        /// (originRow, originColumn).
        /// </summary>
        internal static void PlaceTile(Grid grid, UIElement tile, int originRow, int originColumn, int column, int row)
        {
            Grid.SetRow(tile, originRow + row);
            Grid.SetColumn(tile, originColumn + column);
            grid.Children.Add(tile);
        }
    }
}
