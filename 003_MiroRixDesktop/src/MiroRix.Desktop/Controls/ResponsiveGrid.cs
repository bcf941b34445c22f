/*
 * Rearranges a Grid's children into fewer, equal-width columns when the available width gets too
 * narrow, and restores the authored layout when there is room again. On its first measure,
 * ResponsiveGrid records the original column and row definitions and each child's cell and size
 * limits. On every measure, ColumnsFor picks a column count from the width. When that count
 * changes, Reflow maps the recorded cells onto the new grid, and Place writes the results back.
 * Child width and height caps are then recomputed before the base Grid measures.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiroRix.Desktop.Controls;

public record ResponsiveCell(int Row, int Column, int RowSpan = 1, int ColumnSpan = 1);

public static class ResponsiveGridLayout
{
    /// <summary>
    /// Width 950 with minimum 300 gives floor(3.16) = 3; with 4 original columns this becomes 2, so
    /// four columns never drop to three. The result is clamped to between 1 and originalColumns.
    /// </summary>
    public static int ColumnsFor(double width, int originalColumns, double minimum)
    {
        var count = Math.Clamp((int)Math.Floor(Math.Max(0, width) / Math.Max(1, minimum)), 1, originalColumns);
        return originalColumns == 4 && count == 3 ? 2 : count;
    }

    /// <summary>
    /// Returns one cell per input, at the same index, so callers can pair results with their inputs
    /// by position. Cells that are equal as records share one slot. Cells that span rows and do not
    /// start at column 0 are placed last.
    /// </summary>
    public static IReadOnlyList<ResponsiveCell> Reflow(IReadOnlyList<ResponsiveCell> cells, int columns)
    {
        var result = new ResponsiveCell[cells.Count];
        var row = 0;
        var column = 0;
        var cellGroups = cells
            .Select((cell, index) => (cell, index))
            .GroupBy(x => x.cell)
            .OrderBy(g => g.Key.RowSpan > 1 && g.Key.Column > 0 ? 1 : 0)
            .ThenBy(g => g.Key.Row)
            .ThenBy(g => g.Key.Column)
            .ToList();
        var previousRow = -1;
        foreach (var group in cellGroups)
        {
            var span = Math.Min(columns, group.Key.ColumnSpan);
            // A group from a different original row always starts a new row. With 2 columns, cells
            // (0,0) and (1,0) stay on separate rows, while (0,0) through (0,3) become (0,0),
            // (0,1), (1,0), (1,1).
            if (column > 0 && (previousRow != group.Key.Row || column + span > columns))
            {
                row++;
                column = 0;
            }
            foreach (var (_, index) in group)
                result[index] = new ResponsiveCell(row, column, 1, span);
            column += span;
            previousRow = group.Key.Row;
            if (column == columns)
            {
                row++;
                column = 0;
            }
        }
        return result;
    }
}

public class ResponsiveGrid : Grid
{
    public static readonly StyledProperty<double> MinColumnWidthProperty = AvaloniaProperty.Register<ResponsiveGrid, double>(nameof(MinColumnWidth), 300);
    public static readonly StyledProperty<double> PaneMinHeightProperty = AvaloniaProperty.Register<ResponsiveGrid, double>(nameof(PaneMinHeight));
    /// <summary>
    /// -1 never equals a real count, so the first measure always applies a layout.
    /// </summary>
    private int _columns = -1;
    private ColumnDefinitions _originalColumns;
    private RowDefinitions _originalRows;
    private List<(Control control, ResponsiveCell cell, double minHeight, double maxHeight, double maxWidth)> _originalChildren;

    static ResponsiveGrid() => AffectsMeasure<ResponsiveGrid>(MinColumnWidthProperty, PaneMinHeightProperty);
    public double MinColumnWidth { get => GetValue(MinColumnWidthProperty); set => SetValue(MinColumnWidthProperty, value); }
    public double PaneMinHeight { get => GetValue(PaneMinHeightProperty); set => SetValue(PaneMinHeightProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        _originalColumns ??= ColumnDefinitions;
        _originalRows ??= RowDefinitions;
        // This snapshot is taken once; children added after the first measure are not in it and
        // are never repositioned.
        _originalChildren ??= Children.Select(c => (c, new ResponsiveCell(GetRow(c), GetColumn(c), GetRowSpan(c), GetColumnSpan(c)), c.MinHeight, c.MaxHeight, c.MaxWidth)).ToList();
        var originalColumns = Math.Max(1, _originalColumns.Count);
        var columns = double.IsFinite(availableSize.Width) ? ResponsiveGridLayout.ColumnsFor(availableSize.Width, originalColumns, MinColumnWidth) : originalColumns;
        if (_columns != columns)
        {
            _columns = columns;
            if (columns == originalColumns)
            {
                ColumnDefinitions = _originalColumns;
                RowDefinitions = _originalRows;
                foreach (var (control, cell, _, _, _) in _originalChildren) Place(control, cell);
            }
            else
            {
                var cells = _originalChildren.Select(c => c.cell).ToList();
                var reflow = ResponsiveGridLayout.Reflow(cells, columns);
                ColumnDefinitions = new ColumnDefinitions();
                for (var i = 0; i < columns; i++) ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                RowDefinitions = new RowDefinitions();
                // DefaultIfEmpty(-1) makes the loop add no rows when there are no children.
                // Otherwise it adds one Auto row per reflowed row, up to the highest row index.
                for (var i = 0; i <= reflow.Select(c => c.Row).DefaultIfEmpty(-1).Max(); i++) RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                // Pairing by index relies on Reflow keeping input order.
                for (var i = 0; i < reflow.Count; i++) Place(_originalChildren[i].control, reflow[i]);
            }
        }
        // Falls back to an 800-pixel height without a top level; a 900-pixel-high window gives
        // 680. The result is never below PaneMinHeight.
        var maximumPaneHeight = Math.Max(PaneMinHeight, (TopLevel.GetTopLevel(this)?.ClientSize.Height ?? 800) - 220);
        foreach (var (control, cell, originalMinHeight, originalMaxHeight, originalMaxWidth) in _originalChildren)
        {
            // Only in reflowed mode is a child capped to its share of the width. For example,
            // width 600, 2 columns, span 1 and margins of 8 on each side give 300 - 16 = 284,
            // never more than the original MaxWidth.
            control.MaxWidth = columns < originalColumns && double.IsFinite(availableSize.Width)
                ? Math.Min(originalMaxWidth, Math.Max(0, availableSize.Width / columns * Math.Min(columns, cell.ColumnSpan) - (control.Margin.Left + control.Margin.Right)))
                : originalMaxWidth;
            // A cell counts as a pane if the grid had no rows, or its original row (clamped to the
            // last row) is star-sized, or it spans several rows.
            var defaultRow = _originalRows.Count == 0 || _originalRows[Math.Min(cell.Row, _originalRows.Count - 1)].Height.IsStar || cell.RowSpan > 1;
            if (PaneMinHeight > 0 && defaultRow)
            {
                control.MinHeight = Math.Max(originalMinHeight, PaneMinHeight);
                // Keeps MaxHeight from falling below MinHeight.
                control.MaxHeight = Math.Max(control.MinHeight, Math.Min(originalMaxHeight, maximumPaneHeight));
            }
        }
        return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Writes all four attached Grid properties, so RowSpan is reset too.
    /// </summary>
    private static void Place(Control control, ResponsiveCell cell)
    {
        SetRow(control, cell.Row);
        SetColumn(control, cell.Column);
        SetRowSpan(control, cell.RowSpan);
        SetColumnSpan(control, cell.ColumnSpan);
    }
}
