/*
 * Lays out the visible children in a grid of equal cells, filled row by row. The grid shape comes
 * from GetLayout. It is either the fixed LayoutColumns and LayoutRows, with rows added until every
 * child fits, or, when AutomaticLayout is set, a column count chosen to bring cells close to
 * square. Measure and arrange both derive the same grid from the size they receive, and changing
 * any of the three properties re-runs both passes.
 */
using System.Windows;
using System.Windows.Controls;

namespace LorneRo.Controls;

public sealed class ResponsiveTerminalGridPanel : Panel
{
	public static readonly DependencyProperty AutomaticLayoutProperty =
		DependencyProperty.Register(
			nameof(AutomaticLayout),
			typeof(bool),
			typeof(ResponsiveTerminalGridPanel),
			new FrameworkPropertyMetadata(
				true,
				FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

	public static readonly DependencyProperty LayoutRowsProperty =
		DependencyProperty.Register(
			nameof(LayoutRows),
			typeof(int),
			typeof(ResponsiveTerminalGridPanel),
			new FrameworkPropertyMetadata(
				1,
				FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

	public static readonly DependencyProperty LayoutColumnsProperty =
		DependencyProperty.Register(
			nameof(LayoutColumns),
			typeof(int),
			typeof(ResponsiveTerminalGridPanel),
			new FrameworkPropertyMetadata(
				1,
				FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsArrange));

	public bool AutomaticLayout
	{
		get => (bool)GetValue(AutomaticLayoutProperty);
		set => SetValue(AutomaticLayoutProperty, value);
	}

	public int LayoutRows
	{
		get => (int)GetValue(LayoutRowsProperty);
		set => SetValue(LayoutRowsProperty, value);
	}

	public int LayoutColumns
	{
		get => (int)GetValue(LayoutColumnsProperty);
		set => SetValue(LayoutColumnsProperty, value);
	}

	protected override Size MeasureOverride(Size availableSize)
	{
		var children = InternalChildren.Cast<UIElement>().Where(
			child => child.Visibility != Visibility.Collapsed).ToArray();
		var count = children.Length;
		if (count == 0)
		{
			// No visible children means no desired size, and collapsed children take no cell in
			// either pass.
			return default;
		}

		// Unconstrained space falls back to a 320×200 grid, which is also reported as the desired
		// size and laid out like the arranged grid.
		var width = double.IsInfinity(availableSize.Width) ? 320 : availableSize.Width;
		var height = double.IsInfinity(availableSize.Height) ? 200 : availableSize.Height;
		var (columns, rows) = GetLayout(count, new Size(width, height));
		var cellSize = new Size(width / columns, height / rows);
		foreach (var child in children)
		{
			child.Measure(cellSize);
		}
		return new Size(
			double.IsInfinity(availableSize.Width) ? columns * cellSize.Width : availableSize.Width,
			double.IsInfinity(availableSize.Height) ? rows * cellSize.Height : availableSize.Height);
	}

	protected override Size ArrangeOverride(Size finalSize)
	{
		var children = InternalChildren.Cast<UIElement>().Where(
			child => child.Visibility != Visibility.Collapsed).ToArray();
		var count = children.Length;
		if (count == 0)
		{
			return finalSize;
		}

		// Children are placed in row-major order. For example, with 3 columns, index 4 lands in
		// row 1, column 1.
		var (columns, rows) = GetLayout(count, finalSize);
		var cellWidth = finalSize.Width / columns;
		var cellHeight = finalSize.Height / rows;
		for (var index = 0; index < count; index++)
		{
			var row = index / columns;
			var column = index % columns;
			children[index].Arrange(new Rect(column * cellWidth, row * cellHeight, cellWidth, cellHeight));
		}
		return finalSize;
	}

	/// <summary>
	/// In manual mode the column count is at least 1 and the row count is at least LayoutRows and
	/// enough to hold every child. For example, 2 columns, 1 row and 5 children give 3 rows; extra
	/// rows simply stay empty.
	/// </summary>
	private (int Columns, int Rows) GetLayout(int count, Size size)
	{
		if (AutomaticLayout is false)
		{
			var columns = Math.Max(1, LayoutColumns);
			var rows = Math.Max(Math.Max(1, LayoutRows), (int)Math.Ceiling(count / (double)columns));
			return (columns, rows);
		}

		var calculatedColumns = GetColumnCount(count, size);
		return (calculatedColumns, (int)Math.Ceiling(count / (double)calculatedColumns));
	}

	/// <summary>
	/// Tries every column count from 1 to count and scores each by |log(cell width/height)|, where
	/// 0 means square. The lowest score wins, and the first count wins a tie. The result is capped
	/// at ceil(sqrt(count × aspect)). For example, 4 children in 800×400 score 2.08, 0.69, 0.29 and
	/// 0.69 for 1 to 4 columns; 3 wins, the cap is ceil(2.83) = 3, and the grid is 3×2.
	/// </summary>
	private static int GetColumnCount(int count, Size size)
	{
		// The floor of 1 keeps the aspect and the log finite when a size is zero.
		var width = Math.Max(size.Width, 1);
		var height = Math.Max(size.Height, 1);
		var aspect = width / height;
		var best = 1;
		var bestScore = double.MaxValue;
		for (var columns = 1; columns <= count; columns++)
		{
			var rows = (int)Math.Ceiling(count / (double)columns);
			var score = Math.Abs(Math.Log((width / columns) / (height / rows)));
			if (score < bestScore)
			{
				bestScore = score;
				best = columns;
			}
		}

		return Math.Min(best, Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count * aspect))));
	}
}
