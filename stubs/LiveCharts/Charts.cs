// Stand-in (remplacement minimal) de la bibliothèque de graphiques LiveCharts (LiveCharts.Wpf, non servie
// ici) : seuls les contrôles placés par MelriLix (DashboardView : PieChart, CartesianChart et leur
// propriété Series), écrits d'après cet appelant. Le dessin se fait avec de simples formes WPF
// (Path, Rectangle, Polyline) sur un Canvas, avec une légende des titres sous le graphique.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace LiveCharts.Wpf
{
    /// <summary>Base commune : séries liées, zone de dessin et légende.</summary>
    public abstract class Chart : ContentControl
    {
        public static readonly DependencyProperty SeriesProperty = DependencyProperty.Register(
            nameof(Series), typeof(SeriesCollection), typeof(Chart),
            new PropertyMetadata(null, OnSeriesChanged));

        /// <summary>Séries à dessiner.</summary>
        public SeriesCollection? Series
        {
            get => (SeriesCollection?)GetValue(SeriesProperty);
            set => SetValue(SeriesProperty, value);
        }

        private static readonly Brush[] Palette = new[]
        {
            "#FF2D6FA8", "#FFE86F25", "#FF0E925E", "#FFD13340", "#FF7B4FA6",
            "#FF1A9BA8", "#FFC9A227", "#FF8A96A3", "#FF5A7D2A", "#FFB0467A"
        }.Select(c =>
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c));
            brush.Freeze();
            return (Brush)brush;
        }).ToArray();

        private readonly Canvas _canvas = new Canvas { ClipToBounds = true };
        private readonly WrapPanel _legend = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };

        protected Chart()
        {
            var panel = new DockPanel();
            DockPanel.SetDock(_legend, Dock.Bottom);
            panel.Children.Add(_legend);
            panel.Children.Add(_canvas);
            Content = panel;
            _canvas.SizeChanged += (s, e) => Redraw();
        }

        private static void OnSeriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var chart = (Chart)d;
            if (e.OldValue is SeriesCollection oldSeries)
                oldSeries.CollectionChanged -= chart.OnSeriesCollectionChanged;
            if (e.NewValue is SeriesCollection newSeries)
                newSeries.CollectionChanged += chart.OnSeriesCollectionChanged;
            chart.Redraw();
        }

        private void OnSeriesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Redraw();

        /// <summary>Redessine tout (légende comprise) à partir des séries courantes.</summary>
        private void Redraw()
        {
            _canvas.Children.Clear();
            _legend.Children.Clear();
            var series = Series?.Where(s => s != null).ToList();
            if (series == null || series.Count == 0) return;

            for (int i = 0; i < series.Count; i++)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 12, 2) };
                item.Children.Add(new Rectangle { Width = 10, Height = 10, Fill = ColorOf(i), Margin = new Thickness(0, 0, 4, 0) });
                item.Children.Add(new TextBlock { Text = series[i].Title ?? "", VerticalAlignment = VerticalAlignment.Center });
                _legend.Children.Add(item);
            }

            double width = _canvas.ActualWidth;
            double height = _canvas.ActualHeight;
            if (width <= 0 || height <= 0) return;
            Draw(_canvas, series, width, height);
        }

        /// <summary>Dessine les séries dans la zone donnée.</summary>
        protected abstract void Draw(Canvas canvas, IList<Series> series, double width, double height);

        /// <summary>Couleur de la série d'indice donné (même couleur dans la légende).</summary>
        protected static Brush ColorOf(int index) => Palette[index % Palette.Length];

        /// <summary>Étiquette de valeur centrée sur (x, y).</summary>
        protected static void AddLabel(Canvas canvas, double value, double x, double y)
        {
            var text = new TextBlock { Text = value.ToString("0.##"), FontSize = 11 };
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(text, x - text.DesiredSize.Width / 2);
            Canvas.SetTop(text, y - text.DesiredSize.Height / 2);
            canvas.Children.Add(text);
        }
    }

    /// <summary>Camembert : une part par série (somme de ses valeurs).</summary>
    public class PieChart : Chart
    {
        protected override void Draw(Canvas canvas, IList<Series> series, double width, double height)
        {
            var sums = series.Select(s => Math.Max(0, s.GetDoubles().Sum())).ToList();
            double total = sums.Sum();
            if (total <= 0) return;

            double radius = Math.Min(width, height) / 2 - 4;
            if (radius <= 0) return;
            var center = new Point(width / 2, height / 2);
            double start = -90; // départ en haut, sens horaire

            for (int i = 0; i < series.Count; i++)
            {
                if (sums[i] <= 0) continue;
                double sweep = sums[i] / total * 360;
                string tip = $"{series[i].Title} : {sums[i]:0.##}";

                Shape slice;
                if (sweep >= 359.99)
                {
                    slice = new Ellipse { Width = radius * 2, Height = radius * 2 };
                    Canvas.SetLeft(slice, center.X - radius);
                    Canvas.SetTop(slice, center.Y - radius);
                }
                else
                {
                    var figure = new PathFigure { StartPoint = center, IsClosed = true };
                    figure.Segments.Add(new LineSegment(PointAt(center, radius, start), true));
                    figure.Segments.Add(new ArcSegment(PointAt(center, radius, start + sweep), new Size(radius, radius),
                        0, sweep > 180, SweepDirection.Clockwise, true));
                    var geometry = new PathGeometry();
                    geometry.Figures.Add(figure);
                    slice = new Path { Data = geometry };
                }
                slice.Fill = ColorOf(i);
                slice.Stroke = Brushes.White;
                slice.StrokeThickness = 1;
                slice.ToolTip = tip;
                canvas.Children.Add(slice);

                if (series[i].DataLabels)
                {
                    var p = PointAt(center, radius * 0.65, start + sweep / 2);
                    AddLabel(canvas, sums[i], p.X, p.Y);
                }
                start += sweep;
            }
        }

        private static Point PointAt(Point center, double radius, double angleDegrees)
        {
            double a = angleDegrees * Math.PI / 180;
            return new Point(center.X + radius * Math.Cos(a), center.Y + radius * Math.Sin(a));
        }
    }

    /// <summary>Graphique à axes : barres (ColumnSeries) et courbes (LineSeries), un point par indice.</summary>
    public class CartesianChart : Chart
    {
        protected override void Draw(Canvas canvas, IList<Series> series, double width, double height)
        {
            var values = series.Select(s => s.GetDoubles()).ToList();
            int count = values.Max(v => v.Count);
            if (count == 0) return;

            double max = Math.Max(0, values.SelectMany(v => v).DefaultIfEmpty(0).Max());
            double min = Math.Min(0, values.SelectMany(v => v).DefaultIfEmpty(0).Min());
            double range = max - min > 0 ? max - min : 1;
            const double pad = 14; // place des étiquettes en haut et en bas
            double plotHeight = Math.Max(1, height - 2 * pad);
            double Y(double v) => pad + (max - v) / range * plotHeight;
            double band = width / count;

            // Ligne de base (valeur 0)
            canvas.Children.Add(new Line { X1 = 0, X2 = width, Y1 = Y(0), Y2 = Y(0), Stroke = Brushes.Gray, StrokeThickness = 1 });

            var columns = Enumerable.Range(0, series.Count).Where(i => series[i] is ColumnSeries).ToList();
            double columnWidth = columns.Count > 0 ? band * 0.8 / columns.Count : 0;

            for (int i = 0; i < series.Count; i++)
            {
                var v = values[i];
                var brush = ColorOf(i);
                if (series[i] is ColumnSeries)
                {
                    int slot = columns.IndexOf(i);
                    for (int k = 0; k < v.Count; k++)
                    {
                        double top = Math.Min(Y(v[k]), Y(0));
                        var rect = new Rectangle
                        {
                            Width = Math.Max(1, columnWidth - 1),
                            Height = Math.Abs(Y(v[k]) - Y(0)),
                            Fill = brush,
                            ToolTip = $"{series[i].Title} : {v[k]:0.##}"
                        };
                        double x = k * band + band * 0.1 + slot * columnWidth;
                        Canvas.SetLeft(rect, x);
                        Canvas.SetTop(rect, top);
                        canvas.Children.Add(rect);
                        if (series[i].DataLabels)
                            AddLabel(canvas, v[k], x + columnWidth / 2, top - pad / 2);
                    }
                }
                else
                {
                    var line = new Polyline
                    {
                        Stroke = brush,
                        StrokeThickness = 2,
                        StrokeDashArray = series[i].StrokeDashArray?.Clone(),
                        ToolTip = series[i].Title
                    };
                    for (int k = 0; k < v.Count; k++)
                        line.Points.Add(new Point(k * band + band / 2, Y(v[k])));
                    canvas.Children.Add(line);

                    for (int k = 0; k < v.Count; k++)
                    {
                        var dot = new Ellipse { Width = 6, Height = 6, Fill = brush, ToolTip = $"{series[i].Title} : {v[k]:0.##}" };
                        Canvas.SetLeft(dot, k * band + band / 2 - 3);
                        Canvas.SetTop(dot, Y(v[k]) - 3);
                        canvas.Children.Add(dot);
                        if (series[i].DataLabels)
                            AddLabel(canvas, v[k], k * band + band / 2, Y(v[k]) - pad / 2 - 3);
                    }
                }
            }
        }
    }
}
