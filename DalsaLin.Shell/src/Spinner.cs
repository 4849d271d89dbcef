/*
 * Draws a circular track with a three-quarter accent arc, and spins the whole element through a
 * rotate transform. The spin animation starts when the element becomes visible and stops when it
 * is hidden. Both pens are frozen once in the constructor, while the arc geometry is rebuilt from
 * the actual size on each render.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DalsaLin.Shell
{
    /// <summary>An indeterminate spinner: a thin accent arc over a faint track.</summary>
    internal sealed class Spinner : FrameworkElement
    {
        const double Thickness = 2.0;
        readonly RotateTransform _rotation;
        readonly Pen _arc;
        readonly Pen _track;

        public Spinner(double size = 16)
        {
            _rotation = new RotateTransform();
            Width = Height = size;
            // CloneCurrentValue takes a snapshot of the accent brush so the pen can be frozen,
            // which means later accent changes do not reach an existing spinner.
            _arc = new Pen(Ui.AccentBrush.CloneCurrentValue(), Thickness)
            {
                StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round
            };
            _arc.Freeze();
            // A grey at alpha 48 out of 255 keeps the track faint.
            _track = new Pen(new SolidColorBrush(Color.FromArgb(48, 128, 128, 128)), Thickness);
            _track.Freeze();
            RenderTransform = _rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
            // Passing null removes the animation, so a hidden spinner does not keep animating.
            IsVisibleChanged += (_, _) =>
                _rotation.BeginAnimation(RotateTransform.AngleProperty,
                    IsVisible
                        ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9)) { RepeatBehavior = RepeatBehavior.Forever }
                        : null);
        }

        protected override void OnRender(DrawingContext context)
        {
            // The radius is inset by half the pen width so the stroke stays inside the bounds. At
            // size 16: 8 - 1 = 7.
            var radius = Math.Min(ActualWidth, ActualHeight) / 2.0 - Thickness / 2.0;
            if (radius <= 0) return;
            var center = new Point(ActualWidth / 2.0, ActualHeight / 2.0);
            context.DrawEllipse(null, _track, center, radius, radius);

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                // The arc runs clockwise from the top to the left point as a large arc, which
                // covers three quarters of the circle.
                ctx.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                ctx.ArcTo(new Point(center.X - radius, center.Y), new Size(radius, radius),
                    0, isLargeArc: true, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            context.DrawGeometry(null, _arc, geometry);
        }
    }
}
