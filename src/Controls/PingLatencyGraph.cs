/*
 * Draws a latency-over-time chart for ping samples. SetSamples keeps only "Ping" samples, sorts
 * them by time, sets the visible time window and asks for a redraw. OnRender scales the y axis to
 * the largest latency and draws each sample as a green point or a red cross, joining neighbours
 * only where CanConnect allows. The plot rectangle stored during rendering is reused by Position
 * and by OnMouseMove, which finds the sample nearest the pointer for a tooltip, so hit testing
 * follows the last render.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using LorneRo.Models;

namespace LorneRo.Controls;

public sealed class PingLatencyGraph : FrameworkElement
{
	private IReadOnlyList<MonitoringSample> _samples = [];
	private DateTimeOffset _from;
	private DateTimeOffset _to;
	private Rect _plot;

	public void SetSamples(
		IReadOnlyList<MonitoringSample> samples,
		DateTimeOffset from,
		DateTimeOffset to)
	{
		_samples = samples
			.Where(sample => sample.MonitorType == "Ping")
			.OrderBy(sample => sample.Timestamp)
			.ToArray();
		if (_samples.Count > 0)
		{
			var firstTimestamp = _samples[0].Timestamp;
			var latestTimestamp = _samples[^1].Timestamp;
			// With samples, the window is fitted to the data, and the caller's range is ignored;
			// the margin is 2% of the span but at least one second. For example, a 100 s span
			// gives 2 s on each side, and a 10 s span gives 1 s rather than 0.2 s.
			var margin = TimeSpan.FromMilliseconds(
				Math.Max(1000, (latestTimestamp - firstTimestamp).TotalMilliseconds * 0.02));
			_from = firstTimestamp - margin;
			_to = latestTimestamp + margin;
		}
		else
		{
			_from = from;
			// Without samples, the caller's range is used; a range whose end is not after its
			// start becomes one second wide, so the axis labels still draw.
			_to = to > from ? to : from.AddSeconds(1);
		}

		InvalidateVisual();
	}

	/// <summary>
	/// Both samples must have succeeded with a non-negative round trip (a null value fails the `is
	/// not &gt;= 0` test) and be in time order. The allowed gap is 1.5 times the larger aggregation
	/// interval when either is aggregated, otherwise the larger of 15 s and three poll intervals. A
	/// 10 s poll allows 30 s, and a 2 s poll allows 15 s.
	/// </summary>
	public static bool CanConnect(MonitoringSample previous, MonitoringSample next)
	{
		if (previous.Success is false
			|| next.Success is false
			|| previous.RoundTripMilliseconds is not >= 0
			|| next.RoundTripMilliseconds is not >= 0)
		{
			return false;
		}

		var elapsedSeconds = (next.Timestamp - previous.Timestamp).TotalSeconds;
		if (elapsedSeconds < 0)
		{
			return false;
		}

		if (previous.IsAggregate || next.IsAggregate)
		{
			return elapsedSeconds <= Math.Max(
				previous.AggregationIntervalSeconds,
				next.AggregationIntervalSeconds) * 1.5;
		}

		return elapsedSeconds <= Math.Max(15, previous.PollIntervalSeconds * 3);
	}

	protected override void OnRender(DrawingContext drawing)
	{
		base.OnRender(drawing);
		drawing.DrawRectangle(Brushes.White, null, new Rect(RenderSize));
		// Below 180×140 only the white background is drawn.
		if (ActualWidth < 180 || ActualHeight < 140)
		{
			return;
		}

		// Insets are 58 left for y labels, 28 top, 24 right and 62 bottom for the time labels and
		// legend.
		_plot = new Rect(58, 28, ActualWidth - 82, ActualHeight - 90);
		// The axis top is the largest successful latency, preferring an aggregate's maximum, plus
		// 10% headroom, with 1 as the floor. For example, a peak of 50 ms gives a top of 55, with
		// grid lines at quarters of it.
		var maximum = Math.Max(
			1,
			_samples
					.Where(sample => sample.Success)
					.Select(sample => sample.MaximumRoundTripMilliseconds ?? sample.RoundTripMilliseconds)
					.Where(latency => latency is { } value && double.IsFinite(value))
					.Select(latency => latency!.Value)
					.DefaultIfEmpty(1)
					.Max()
				* 1.1);
		var grid = new Pen(Brushes.Gainsboro, 1);
		for (var tick = 0; tick <= 4; tick++)
		{
			var y = _plot.Bottom - (_plot.Height * tick / 4);
			drawing.DrawLine(grid, new Point(_plot.Left, y), new Point(_plot.Right, y));
			Text(drawing, (maximum * tick / 4).ToString("0.#", CultureInfo.CurrentCulture), new Point(4, y - 8));
		}

		Text(drawing, "ms", new Point(5, 5));
		if (_to > _from)
		{
			Text(drawing, _from.LocalDateTime.ToString("MM-dd HH:mm"), new Point(_plot.Left, _plot.Bottom + 8));
			Text(
				drawing,
				_to.LocalDateTime.ToString("MM-dd HH:mm"),
				new Point(Math.Max(_plot.Left, _plot.Right - 95), _plot.Bottom + 8));
		}
		Text(
			drawing,
			"Local time · Green: reply · Red: failed ping · Gaps: no samples",
			new Point(_plot.Left, _plot.Bottom + 30));
		if (_samples.Count == 0)
		{
			Text(drawing, "No ping history in this range.", new Point(_plot.Left + 12, _plot.Top + 18));
			return;
		}

		var line = new Pen(Brushes.ForestGreen, 1.75);
		var spread = new Pen(Brushes.LightSeaGreen, 1);
		var failure = new Pen(Brushes.Firebrick, 1.5);
		MonitoringSample? previous = null;
		var previousPoint = new Point();
		// The clip keeps points and lines inside the plot; the Pop at the end removes it.
		drawing.PushClip(new RectangleGeometry(_plot));
		foreach (var sample in _samples)
		{
			var x = Position(sample.Timestamp);
			if (sample.Success
				&& sample.RoundTripMilliseconds is { } latency
				&& double.IsFinite(latency)
				&& latency >= 0)
			{
				// Latency maps linearly, so 0 sits on the bottom edge and the axis maximum sits on
				// the top edge.
				var point = new Point(x, _plot.Bottom - (latency / maximum * _plot.Height));
				var minimum = sample.MinimumRoundTripMilliseconds ?? latency;
				var peak = sample.MaximumRoundTripMilliseconds ?? latency;
				var maximumY = _plot.Bottom - (peak / maximum * _plot.Height);
				var minimumY = _plot.Bottom - (minimum / maximum * _plot.Height);
				// Aggregated samples also get a vertical bar from their minimum to their maximum.
				if (sample.IsAggregate)
				{
					drawing.DrawLine(spread, new Point(x, maximumY), new Point(x, minimumY));
				}

				if (previous is not null && CanConnect(previous, sample))
				{
					drawing.DrawLine(line, previousPoint, point);
				}

				drawing.DrawEllipse(Brushes.ForestGreen, null, point, 1, 1);
				// An aggregate that still has failed pings gets a short red dash on the baseline.
				if (sample.FailureCount > 0)
				{
					drawing.DrawLine(
						failure,
						new Point(x - 2, _plot.Bottom - 2),
						new Point(x + 2, _plot.Bottom - 2));
				}
				previousPoint = point;
				previous = sample;
			}
			else
			{
				// Failures and samples without a usable latency get a red cross on the baseline,
				// and clearing previous stops the line from bridging across them.
				drawing.DrawLine(failure, new Point(x - 3, _plot.Bottom - 7), new Point(x + 3, _plot.Bottom - 1));
				drawing.DrawLine(failure, new Point(x - 3, _plot.Bottom - 1), new Point(x + 3, _plot.Bottom - 7));
				previous = null;
			}
		}
		drawing.Pop();
	}

	/// <summary>
	/// Maps a time linearly across the plot width, so a time halfway through the window lands at
	/// Left + Width/2; the span floor of 1 ms prevents division by zero.
	/// </summary>
	private double Position(DateTimeOffset timestamp)
	{
		return _plot.Left
			+ ((timestamp - _from).TotalMilliseconds
				/ Math.Max(1, (_to - _from).TotalMilliseconds) * _plot.Width);
	}

	private void Text(DrawingContext drawing, string text, Point position)
	{
		drawing.DrawText(
			new FormattedText(
				text,
				CultureInfo.CurrentCulture,
				FlowDirection.LeftToRight,
				new Typeface("Segoe UI"),
				11,
				Brushes.DimGray,
				VisualTreeHelper.GetDpi(this).PixelsPerDip),
			position);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		var point = e.GetPosition(this);
		// Only pointers inside the plot pick a sample, namely the one with the closest x position;
		// on a tie, MinBy keeps the first one.
		var nearest = _plot.Contains(point)
			? _samples.MinBy(item => Math.Abs(Position(item.Timestamp) - point.X))
			: null;
		ToolTip = nearest is null
			? null
			: nearest.IsAggregate
				? $"{nearest.LocalTime:G}: avg {nearest.RoundTripMilliseconds:0.##} ms, min {nearest.MinimumRoundTripMilliseconds:0.##}, max {nearest.MaximumRoundTripMilliseconds:0.##}; {nearest.SampleCount} samples, {nearest.FailureCount} failed ({TimeSpan.FromSeconds(nearest.AggregationIntervalSeconds):g})"
			: nearest.Success is false
				? $"{nearest.LocalTime:G}: {nearest.Error ?? "No successful reply"}"
				: $"{nearest.LocalTime:G}: {nearest.RoundTripMilliseconds:0.##} ms";
	}

	protected override void OnMouseLeave(MouseEventArgs e)
	{
		base.OnMouseLeave(e);
		ToolTip = null;
	}
}
