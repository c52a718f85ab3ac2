/*
 * Whatever child is set gets one shared pair of transforms, scale then translate, and the mouse
 * handlers change only that pair. The wheel rescales by 1.2 per event within 0.2 to 10 and shifts
 * the translation to match. A left-button drag captures the mouse and offsets the translation from
 * where it started. Reset puts both back to identity.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Evnelor.Translator.WPF
{
    /// <summary>
    /// Hosts the image view: the mouse wheel zooms the child around the pointer and dragging with
    /// the left button pans it. Reset shows the child as laid out.
    /// </summary>
    public class ZoomBorder : Border
    {
        private readonly ScaleTransform _scale = new ScaleTransform();
        private readonly TranslateTransform _translate = new TranslateTransform();
        private Point _dragStart;
        private Point _dragOrigin;

        public ZoomBorder()
        {
            ClipToBounds = true;
            Background = Brushes.Transparent;
        }

        public override UIElement Child
        {
            get => base.Child;
            set
            {
                if (value != null)
                {
                    // Scale comes before translate, so the translation is in border pixels at any
                    // zoom. The transform instances are shared, so a new child keeps the current
                    // zoom and pan.
                    value.RenderTransform = new TransformGroup { Children = { _scale, _translate } };
                    // The top-left origin keeps scaling anchored where the wheel arithmetic below
                    // assumes it is.
                    value.RenderTransformOrigin = new Point(0, 0);
                }
                base.Child = value;
            }
        }

        public void Reset()
        {
            _scale.ScaleX = _scale.ScaleY = 1;
            _translate.X = _translate.Y = 0;
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            if (Child == null) return;
            // The wheel's step size is ignored: any positive delta zooms in by 1.2, and zero or
            // negative zooms out.
            var zoom = e.Delta > 0 ? 1.2 : 1 / 1.2;
            // For example, at scale 9 the next step up gives 10.8, which is clamped to 10.
            var newScale = Math.Max(0.2, Math.Min(10, _scale.ScaleX * zoom));
            var position = e.GetPosition(this);
            // The point under the pointer stays where it is.
            _translate.X = position.X - (position.X - _translate.X) * newScale / _scale.ScaleX;
            // For example, with the pointer at x 100, translate 0 and scale going from 1 to 1.2, X
            // becomes 100 - 100 * 1.2 = -20. Content point 100 then draws at 100 * 1.2 - 20 = 100.
            _translate.Y = position.Y - (position.Y - _translate.Y) * newScale / _scale.ScaleY;
            _scale.ScaleX = _scale.ScaleY = newScale;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            _dragStart = e.GetPosition(this);
            // Each move sets the translation from this saved origin plus the total offset, rather
            // than adding per-move deltas.
            _dragOrigin = new Point(_translate.X, _translate.Y);
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            // Panning happens only while the mouse is captured, between a left press here and its
            // release.
            if (!IsMouseCaptured) return;
            var offset = e.GetPosition(this) - _dragStart;
            _translate.X = _dragOrigin.X + offset.X;
            _translate.Y = _dragOrigin.Y + offset.Y;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            ReleaseMouseCapture();
        }
    }
}
