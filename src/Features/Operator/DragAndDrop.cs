/*
 * Moves an operator call from one element to a drop target with WPF drag and drop, while a
 * translucent snapshot of the element follows the cursor. DraggableCall stores itself as JSON
 * under its own data format and reads itself back on the drop side. DragSource watches the
 * element's preview mouse events and starts the drag once movement passes the system threshold.
 * While DoDragDrop blocks, each GiveFeedback callback moves a DragPreviewAdorner to the current
 * cursor position.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace MideVio.Features.Operator
{
    /// <summary>The payload of a dragged call, carried as JSON in the drag data.</summary>
    public sealed record DraggableCall(string CallId, string FromNumber, string FromName, string PeerName)
    {
        public const string Format = "MideVio.OperatorCall";

        public DataObject ToDataObject()
        {
            var data = new DataObject();
            data.SetData(Format, System.Text.Json.JsonSerializer.Serialize(this));
            return data;
        }

        public static DraggableCall? From(IDataObject data)
        {
            // Returns null when the format is absent or when the cast or JSON parsing throws, so
            // drop handlers can treat foreign data and malformed data the same way.
            if (!data.GetDataPresent(Format))
                return null;
            try
            {
                return System.Text.Json.JsonSerializer.Deserialize<DraggableCall>((string)data.GetData(Format)!);
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Initiates a drag once the pointer moves past the drag threshold.
    /// Dragged tells the element's click handlers to stand down.
    /// </summary>
    internal sealed class DragSource
    {
        private readonly FrameworkElement _element;
        private readonly Func<DraggableCall?> _payload;
        /// <summary>
        /// The press point in element coordinates, or null when no drag is pending; it is cleared
        /// on release and when a drag starts, so one press starts at most one drag.
        /// </summary>
        private Point? _down;

        public bool Dragged { get; private set; }

        public DragSource(FrameworkElement element, Func<DraggableCall?> payload)
        {
            _element = element;
            _payload = payload;
            element.PreviewMouseLeftButtonDown += (_, e) =>
            {
                _down = e.GetPosition(element);
                // Reset only on a new press, so Dragged stays true through the release that ends a
                // drag.
                Dragged = false;
            };
            element.PreviewMouseLeftButtonUp += (_, _) => _down = null;
            element.PreviewMouseMove += OnMove;
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (_down is not { } down || e.LeftButton != MouseButtonState.Pressed)
                return;

            var position = e.GetPosition(_element);
            // Only one axis needs to reach its minimum: if both minimums were 4, a move of (3,3)
            // stays a click and a move of (5,0) starts a drag.
            if (Math.Abs(position.X - down.X) < SystemParameters.MinimumHorizontalDragDistance &&
                Math.Abs(position.Y - down.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;

            // Cleared before the payload is requested, so a null payload drops this press instead
            // of asking again on every move.
            _down = null;
            if (_payload() is not { } call) return;

            Dragged = true;

            // A semi-transparent copy of the element follows the cursor for the
            // duration of the drag.
            var root = Window.GetWindow(_element)?.Content as UIElement;
            var layer = root is null ? null : AdornerLayer.GetAdornerLayer(root);
            DragPreviewAdorner? preview = null;
            // An element with no laid-out width gets no preview, and the drag runs without one.
            if (root is not null && layer is not null && _element.ActualWidth > 0)
            {
                preview = new DragPreviewAdorner(root, _element, down);
                layer.Add(preview);
                preview.MoveTo(CursorIn(root));
            }

            // The drag loop takes over the mouse, so the cursor is read from the OS on each
            // feedback callback.
            GiveFeedbackEventHandler onFeedback = (_, _) =>
            {
                if (preview is not null && root is not null)
                    preview.MoveTo(CursorIn(root));
            };
            _element.GiveFeedback += onFeedback;
            try
            {
                // Blocks until the drop or cancel, and the finally block then unhooks the handler
                // and removes the preview.
                DragDrop.DoDragDrop(_element, call.ToDataObject(), DragDropEffects.Move);
            }
            finally
            {
                _element.GiveFeedback -= onFeedback;
                if (preview is not null)
                    layer!.Remove(preview);
            }
        }

        /// <summary>The cursor in the root element's own coordinates.</summary>
        private static Point CursorIn(UIElement root)
        {
            GetCursorPos(out var screen);
            // Turns physical screen pixels into the root's device-independent coordinates.
            return root.PointFromScreen(new Point(screen.X, screen.Y));
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X, Y; }

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT p);
    }

    /// <summary>
    /// Draws a snapshot of the dragged element at the cursor during a drag.
    /// </summary>
    internal sealed class DragPreviewAdorner : Adorner
    {
        private readonly Rectangle _image;
        private readonly Point _grab;
        private Point _position;

        public DragPreviewAdorner(UIElement root, FrameworkElement source, Point grab)
            : base(root)
        {
            // With hit testing off, the preview under the cursor never becomes the drop target
            // itself.
            IsHitTestVisible = false;
            // This keeps the grabbed point under the cursor: if grabbed at (20,10) with the cursor
            // at (300,200), the image's top-left is at (280,190).
            _grab = grab;

            var width = source.ActualWidth;
            var height = source.ActualHeight;
            var dpi = VisualTreeHelper.GetDpi(source);

            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // The absolute viewbox at the element's own size captures exactly its bounds.
                dc.DrawRectangle(new VisualBrush(source) { Viewbox = new Rect(0, 0, width, height), ViewboxUnits = BrushMappingMode.Absolute, Stretch = Stretch.Fill }, null, new Rect(0, 0, width, height));
            }
            // The bitmap size is in physical pixels. At a 1.5 scale, 100×40 becomes 150×60, and
            // passing the monitor's DPI keeps its layout size at 100×40.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(width * dpi.DpiScaleX),
                (int)Math.Ceiling(height * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();

            _image = new Rectangle
            {
                Width = width,
                Height = height,
                Fill = new ImageBrush(bitmap),
                Opacity = 0.8,
                IsHitTestVisible = false,
            };
            // Together with the two overrides below, this makes the rectangle the adorner's single
            // visual child.
            AddVisualChild(_image);
        }

        public void MoveTo(Point position)
        {
            _position = position;
            InvalidateArrange();
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _image;

        protected override Size MeasureOverride(Size constraint)
        {
            _image.Measure(new Size(_image.Width, _image.Height));
            // Returning the whole constraint lets the adorner cover the root, so ArrangeOverride
            // can place the image anywhere.
            return constraint;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            _image.Arrange(new Rect(
                _position.X - _grab.X, _position.Y - _grab.Y,
                _image.Width, _image.Height));
            return finalSize;
        }
    }
}
