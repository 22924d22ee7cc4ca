using System.Windows.Controls;

namespace aTubeCatcher
{
    /// <summary>
    /// A translucent window laid over a display's working area (its caller sets Left, Top, Width
    /// and Height) in which the user drags the rectangle to record. Releasing the mouse stores the
    /// region in <see cref="mSelectedRegion"/> and closes the window; Escape closes it and keeps the
    /// previous region.
    /// </summary>
    public partial class AreaWindow : Window
    {
        /// <summary>
        /// The chosen region in physical pixels, relative to the top-left corner of the display it
        /// lies on; <see cref="Rect.Empty"/> until a region has been chosen.
        /// </summary>
        public static Rect mSelectedRegion = Rect.Empty;

        private System.Windows.Point _dragStart;
        private bool _dragging;

        public AreaWindow()
        {
            InitializeComponent();
            SourceInitialized += AreaWindow_SourceInitialized;
            Loaded += (s, e) => Activate();
        }

        /// <summary>
        /// The caller places the window on a display's working area measured in pixels (as the
        /// WinForms Screen reports it), while WPF places windows in device-independent units; the
        /// area of the display so given is converted here, so the window covers exactly that area
        /// at any scaling. A window given no size covers the primary display's working area.
        /// </summary>
        private void AreaWindow_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                System.Windows.Forms.Screen screen = System.Windows.Forms.Screen.PrimaryScreen;
                if (Width >= 1 && Height >= 1)
                    screen = System.Windows.Forms.Screen.FromRectangle(new System.Drawing.Rectangle((int)Left, (int)Top, (int)Width, (int)Height));
                System.Drawing.Rectangle area = screen.WorkingArea;

                System.Windows.Media.Matrix fromDevice = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? System.Windows.Media.Matrix.Identity;
                System.Windows.Point topLeft = fromDevice.Transform(new System.Windows.Point(area.Left, area.Top));
                System.Windows.Point bottomRight = fromDevice.Transform(new System.Windows.Point(area.Right, area.Bottom));
                Left = topLeft.X;
                Top = topLeft.Y;
                Width = bottomRight.X - topLeft.X;
                Height = bottomRight.Y - topLeft.Y;
            }
            catch (Exception)
            {
                // Keeps the placement the caller gave.
            }
        }

        private void AreaWindow_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                _dragging = false;
                if (IsMouseCaptured)
                    ReleaseMouseCapture();
                Close();
            }
        }

        private void AreaWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(selectionCanvas);
            _dragging = true;
            CaptureMouse();
            hintText.Visibility = Visibility.Collapsed;
            UpdateSelection(_dragStart);
            selectionRectangle.Visibility = Visibility.Visible;
        }

        private void AreaWindow_MouseMove(object sender, MouseEventArgs e)
        {
            if (_dragging)
                UpdateSelection(e.GetPosition(selectionCanvas));
        }

        private void AreaWindow_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_dragging)
                return;
            _dragging = false;
            ReleaseMouseCapture();

            Rect region = ToDisplayPixels(new Rect(_dragStart, e.GetPosition(selectionCanvas)));
            if (region.Width < 1 || region.Height < 1)
            {
                // A click without a drag selects nothing; the user can drag again.
                selectionRectangle.Visibility = Visibility.Collapsed;
                hintText.Visibility = Visibility.Visible;
                return;
            }
            mSelectedRegion = region;
            Close();
        }

        /// <summary>
        /// Draws the rectangle between the drag start and the given point.
        /// </summary>
        private void UpdateSelection(System.Windows.Point current)
        {
            var rect = new Rect(_dragStart, current);
            Canvas.SetLeft(selectionRectangle, rect.Left);
            Canvas.SetTop(selectionRectangle, rect.Top);
            selectionRectangle.Width = rect.Width;
            selectionRectangle.Height = rect.Height;
        }

        /// <summary>
        /// Converts a rectangle in this window's coordinates to physical pixels relative to the
        /// display under its top-left corner. Width and height are rounded down to even numbers,
        /// which video encoders require.
        /// </summary>
        private Rect ToDisplayPixels(Rect local)
        {
            System.Windows.Point topLeft = selectionCanvas.PointToScreen(local.TopLeft);
            System.Windows.Point bottomRight = selectionCanvas.PointToScreen(local.BottomRight);
            var screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)topLeft.X, (int)topLeft.Y));

            double left = Math.Floor(topLeft.X) - screen.Bounds.Left;
            double top = Math.Floor(topLeft.Y) - screen.Bounds.Top;
            double right = Math.Min(Math.Floor(bottomRight.X) - screen.Bounds.Left, screen.Bounds.Width);
            double bottom = Math.Min(Math.Floor(bottomRight.Y) - screen.Bounds.Top, screen.Bounds.Height);
            left = Math.Max(0, left);
            top = Math.Max(0, top);

            double width = Math.Max(0, right - left);
            double height = Math.Max(0, bottom - top);
            width -= width % 2;
            height -= height % 2;
            return new Rect(left, top, width, height);
        }
    }
}
