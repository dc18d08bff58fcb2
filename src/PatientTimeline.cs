/*
 * Lays out cards in a snaking grid of one to three columns, with odd rows running right to left,
 * and draws a line through a marker above each card. Measure sets the column count and row heights
 * that arrange reuses, and arrange records the marker points that render joins and circles.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteRel.Native
{
  sealed class PatientTimeline : Panel
  {
    const double Marker = 22;
    const double Gap = 14;
    const double Edge = 16;
    readonly List<Point> markers = new List<Point>();
    int columns;
    double[] rowHeights;

    public PatientTimeline()
    {
      Loaded += delegate { NativeTheme.Changed += InvalidateVisual; };
      Unloaded += delegate { NativeTheme.Changed -= InvalidateVisual; };
    }

    protected override Size MeasureOverride(Size available)
    {
      // Unbounded width falls back to 680, which gives two columns.
      double width = double.IsInfinity(available.Width) ? 680 : available.Width;
      columns = width >= 900 ? 3 : width >= 510 ? 2 : 1;
      rowHeights = new double[(Children.Count + columns - 1) / columns];
      double cardWidth = CardWidth(width);
      for (int i = 0; i < Children.Count; i++)
      {
        Children[i].Measure(new Size(cardWidth, double.PositiveInfinity));
        int row = i / columns;
        // Each row is as tall as its tallest card plus the marker strip above and the gap below.
        rowHeights[row] = Math.Max(rowHeights[row], Marker + Children[i].DesiredSize.Height + Gap);
      }
      double height = 0;
      foreach (double value in rowHeights) height += value;
      return new Size(width, height);
    }

    double CardWidth(double width)
    {
      // Example: width 680 with two columns gives (680 − 32 − 14) / 2 = 317; a single column loses
      // 20 more for its zigzag offset.
      return Math.Max(0, (width - 2 * Edge - (columns - 1) * Gap) / columns - (columns == 1 ? 20 : 0));
    }

    protected override Size ArrangeOverride(Size size)
    {
      markers.Clear();
      double y = 0;
      double cardWidth = CardWidth(size.Width);
      for (int i = 0; i < Children.Count; i++)
      {
        int row = i / columns;
        // Odd rows are reversed so the path continues from where the previous row ended.
        int position = row % 2 == 0 ? i % columns : columns - 1 - i % columns;
        if (i > 0 && i % columns == 0) y += rowHeights[row - 1];
        double x = Edge + position * (cardWidth + Gap) + (columns == 1 && row % 2 == 1 ? 20 : 0);
        Children[i].Arrange(new Rect(x, y + Marker, cardWidth, rowHeights[row] - Marker - Gap));
        markers.Add(new Point(columns == 1 ? x : x + cardWidth / 2, y + 11));
      }
      return size;
    }

    protected override void OnRender(DrawingContext drawing)
    {
      base.OnRender(drawing);
      var accent = (Brush)FindResource("PatientAccent");
      var pen = new Pen(accent, 2);
      for (int i = 1; i < markers.Count; i++)
      {
        var previous = markers[i-1];
        var point = markers[i];
        if (previous.Y == point.Y)
          drawing.DrawLine(pen, previous, point);
        else
        {
          // A row change routes the line down the right margin when entering an odd row, whose
          // first card is rightmost, and down the left margin otherwise.
          double side = columns == 1 || (i/columns)%2 == 0 ? 8 : ActualWidth - 8;
          var a = new Point(side, previous.Y);
          var b = new Point(side, point.Y);
          drawing.DrawLine(pen, previous, a);
          drawing.DrawLine(pen, a, b);
          drawing.DrawLine(pen, b, point);
        }
      }
      foreach (var point in markers)
      {
        drawing.DrawLine(pen, point, new Point(point.X, point.Y + 11));
        drawing.DrawEllipse((Brush)FindResource("PatientSurface"), pen, point, 5, 5);
      }
    }
  }
}
