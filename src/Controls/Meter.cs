using System.Windows;
using System.Windows.Media;

namespace MartianMortars.Controls
{
    /// <summary>
    /// A lozenge-shaped progress meter: a flat smoked-glass track
    /// with a rounded fill and a glossy top highlight, plus an optional lighter "ghost" segment
    /// that trails the value and drains away - so a hit shows both where the meter is and how
    /// far it just fell.
    /// </summary>
    public sealed class Meter : FrameworkElement
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(double), typeof(Meter),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty GhostProperty = DependencyProperty.Register(
            nameof(Ghost), typeof(double), typeof(Meter),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FillProperty = DependencyProperty.Register(
            nameof(Fill), typeof(Brush), typeof(Meter),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>Whole-meter fraction, 0..1.</summary>
        public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        /// <summary>The lighter trailing fraction; drains toward <see cref="Value"/> each frame via <see cref="Track"/>.</summary>
        public double Ghost { get => (double)GetValue(GhostProperty); set => SetValue(GhostProperty, value); }

        public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }

        static readonly Brush TrackBrush = Frozen(new SolidColorBrush(Color.FromArgb(64, 0, 0, 0)));
        static readonly Brush GhostBrush = Frozen(new SolidColorBrush(Color.FromArgb(176, 255, 240, 224)));
        static readonly Brush GlossBrush = Frozen(new LinearGradientBrush(
            Color.FromArgb(80, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90));
        static readonly Pen OutlinePen = Frozen(new Pen(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)), 1));

        /// <summary>
        /// Sets <see cref="Value"/> and advances <see cref="Ghost"/>: it jumps up to a rising value,
        /// and drains toward a falling one at <c>drainRate</c> points per second.
        /// </summary>
        public void Track(double value, double dt, double drainRate = 0.5)
        {
            // Clamped before Ghost is compared, so Ghost tracks the clamped fraction.
            Value = Math.Clamp(value, 0, 1);
            // Ghost never sits below Value: a rise snaps it up, and a fall drains it linearly. For
            // example, Ghost 0.8, Value 0.5, drainRate 0.5 and dt 0.1 give 0.75.
            Ghost = Ghost <= Value ? Value : Math.Max(Value, Ghost - drainRate * dt);
        }

        protected override void OnRender(DrawingContext dc)
        {
            Rect bounds = new(RenderSize);
            if (bounds.Width <= 0 || bounds.Height <= 0) return;
            double radius = bounds.Height / 2;

            dc.DrawRoundedRectangle(TrackBrush, null, bounds, radius, radius);

            // The fills are square rectangles, and this clip gives them the lozenge's rounded
            // ends.
            dc.PushClip(new RectangleGeometry(bounds, radius, radius));
            // Drawn before the fill, so only the part of Ghost beyond Value stays visible.
            DrawPart(dc, bounds, Ghost, GhostBrush);
            DrawPart(dc, bounds, Value, Fill);
            // A lighter slab over the top half gives the flat block a shallow curve and a gleam.
            DrawPart(dc, new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height / 2), Value, GlossBrush);
            dc.Pop();

            // Drawn after Pop because the stroke straddles the edge, and the clip would cut away
            // its outer half.
            dc.DrawRoundedRectangle(null, OutlinePen, bounds, radius, radius);
        }

        static void DrawPart(DrawingContext dc, Rect bounds, double fraction, Brush brush)
        {
            // DrawPart clamps here because the Value and Ghost setters don't.
            if (fraction <= 0) return;
            dc.DrawRectangle(brush, null, new Rect(bounds.X, bounds.Y,
                bounds.Width * Math.Clamp(fraction, 0, 1), bounds.Height));
        }

        /// <summary>
        /// Frozen brushes are shared by every Meter instance and can't be modified afterwards.
        /// </summary>
        static T Frozen<T>(T freezable) where T : Freezable { freezable.Freeze(); return freezable; }
    }
}
