/*
 * Turns mouse input into a crop of one screen capture. Take fills _screen with the whole virtual
 * screen and, when grabbing windows, fills _windows with their bounds, both in bitmap pixels. The
 * mouse handlers convert window units to those pixels through Scale and keep the current rectangle
 * in _selection by way of ShowSelection. The left-button release then crops _screen to that
 * rectangle. Mode is fixed at construction and decides which of these handlers act.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace application
{
    using Win32API;

    /// <summary>
    /// Take() captures the whole virtual screen and shows it in a borderless topmost window over
    /// it. In CustomSelection the user drags a rectangle; in WindowGrabbing the top-level window
    /// under the mouse is outlined and a click takes it. Escape cancels. Either way this window
    /// closes itself before the event is raised.
    /// </summary>
    public class ScreenshotWindow : Window
    {
        public enum Modes
        {
            CustomSelection,
            WindowGrabbing
        }

        public delegate void ScreenshotTakenEventHandler(BitmapSource bitmap, ScreenshotWindow screenshotWindow);

        public delegate void ScreenshotCancelledEventHandler(ScreenshotWindow screenshotWindow);

        public event ScreenshotTakenEventHandler ScreenshotTaken;

        public event ScreenshotCancelledEventHandler ScreenshotCancelled;

        public Modes Mode { get; private set; }

        /// <summary>
        /// Stays IntPtr.Zero until the mouse has been over a listed window, and keeps the last hit
        /// when the mouse moves over none.
        /// </summary>
        public IntPtr LastSelectedWindow { get; private set; }

        private readonly Canvas _canvas = new Canvas();
        private readonly Rectangle _outline = new Rectangle { Stroke = Brushes.Red, StrokeThickness = 2, Fill = new SolidColorBrush(Color.FromArgb(40, 255, 0, 0)), Visibility = Visibility.Collapsed };
        /// <summary>
        /// Handle and bounds of each visible, non-minimised top-level window, shifted into bitmap
        /// pixels; filled only in WindowGrabbing mode and searched in list order.
        /// </summary>
        private readonly List<KeyValuePair<IntPtr, Int32Rect>> _windows = new List<KeyValuePair<IntPtr, Int32Rect>>();
        private BitmapSource _screen;
        private System.Drawing.Rectangle _screenBounds;
        /// <summary>
        /// Set on button-down in CustomSelection; while it is null, moves and releases in that mode
        /// are ignored.
        /// </summary>
        private Point? _dragStart;
        /// <summary>
        /// The rectangle last shown, in bitmap pixels; the release crops to it.
        /// </summary>
        private Int32Rect _selection;

        public ScreenshotWindow(Modes mode) {
            Mode = mode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Topmost = true;
            Cursor = Cursors.Cross;
            _canvas.Children.Add(_outline);
            Content = _canvas;
        }

        public void Take() {
            _screenBounds = System.Windows.Forms.SystemInformation.VirtualScreen;
            using (var bitmap = new System.Drawing.Bitmap(_screenBounds.Width, _screenBounds.Height)) {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap)) {
                    // Copies from the virtual screen's top-left corner, which is negative when a
                    // monitor lies left of or above the primary one, to bitmap origin, so bitmap
                    // pixels are screen pixels minus _screenBounds.Left and Top.
                    graphics.CopyFromScreen(_screenBounds.Left, _screenBounds.Top, 0, 0, bitmap.Size);
                }
                var stream = new MemoryStream();
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                stream.Position = 0;
                // OnLoad decodes the PNG at once, so the pixels outlive the GDI bitmap that is
                // disposed right after.
                _screen = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            }

            // The windows are listed before this one is shown, topmost first, so the first that
            // holds the mouse is the one it is over.
            if (Mode == Modes.WindowGrabbing) {
                User32.EnumWindows((hWnd, lParam) => {
                    User32.RECT rect;
                    // Hidden, minimised and zero-area windows are skipped; returning true keeps
                    // the enumeration going.
                    if (User32.IsWindowVisible(hWnd) && !User32.IsIconic(hWnd) && User32.GetWindowRect(hWnd, out rect) && rect.Right > rect.Left && rect.Bottom > rect.Top) {
                        // Example: with the virtual screen starting at x = -1920, a window whose
                        // rect.Left is -1000 lands at X = 920 in the bitmap.
                        _windows.Add(new KeyValuePair<IntPtr, Int32Rect>(hWnd, new Int32Rect(rect.Left - _screenBounds.Left, rect.Top - _screenBounds.Top, rect.Right - rect.Left, rect.Bottom - rect.Top)));
                    }
                    return true;
                }, IntPtr.Zero);
            }

            _canvas.Background = new ImageBrush(_screen);
            // These are device-independent units while the bitmap is in pixels; Scale measures the
            // gap between the two.
            Left = SystemParameters.VirtualScreenLeft;
            Top = SystemParameters.VirtualScreenTop;
            Width = SystemParameters.VirtualScreenWidth;
            Height = SystemParameters.VirtualScreenHeight;
            Show();
            Activate();
        }

        /// <summary>
        /// Screen pixels per unit of this window, for screens that are scaled.
        /// </summary>
        private double Scale {
            // Example: a capture 3840 pixels wide in a window 2560 units wide gives 1.5.
            get { return _screen.PixelWidth / ActualWidth; }
        }

        private Point MouseInPixels(MouseEventArgs e) {
            Point point = e.GetPosition(this);
            // Example: with Scale 1.5, a mouse at (100, 40) maps to (150, 60).
            return new Point(point.X * Scale, point.Y * Scale);
        }

        private void ShowSelection(Int32Rect selection) {
            _selection = selection;
            // Dividing back by Scale places the outline, in window units, over the same pixels.
            Canvas.SetLeft(_outline, selection.X / Scale);
            Canvas.SetTop(_outline, selection.Y / Scale);
            _outline.Width = selection.Width / Scale;
            _outline.Height = selection.Height / Scale;
            _outline.Visibility = Visibility.Visible;
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e) {
            if (Mode == Modes.CustomSelection) {
                _dragStart = MouseInPixels(e);
                // A zero-size rectangle at the press point, so a click without a drag ends as a
                // cancel.
                ShowSelection(new Int32Rect((int)_dragStart.Value.X, (int)_dragStart.Value.Y, 0, 0));
                CaptureMouse();
            }
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            Point point = MouseInPixels(e);
            if (Mode == Modes.CustomSelection) {
                if (_dragStart == null) return;
                Point start = _dragStart.Value;
                // Taking the smaller coordinates and the absolute differences lets the drag go up
                // or left: start (200, 300) and mouse (50, 100) give X 50, Y 100, width 150 and
                // height 200.
                ShowSelection(new Int32Rect((int)Math.Min(start.X, point.X), (int)Math.Min(start.Y, point.Y), (int)Math.Abs(point.X - start.X), (int)Math.Abs(point.Y - start.Y)));
                return;
            }

            foreach (var window in _windows) {
                Int32Rect rect = window.Value;
                // Edges are half-open, and the first listed window holding the point wins; over no
                // window, the previous outline stays.
                if (point.X >= rect.X && point.X < rect.X + rect.Width && point.Y >= rect.Y && point.Y < rect.Y + rect.Height) {
                    LastSelectedWindow = window.Key;
                    ShowSelection(rect);
                    return;
                }
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) {
            // A release with no drag begun, or with no window hit yet, does nothing and the window
            // stays open.
            if (Mode == Modes.CustomSelection && _dragStart == null) return;
            if (Mode == Modes.WindowGrabbing && LastSelectedWindow == IntPtr.Zero) return;
            ReleaseMouseCapture();

            // A window partly off the screens is cut to the part that was captured.
            int left = Math.Max(0, _selection.X), top = Math.Max(0, _selection.Y);
            // Example: a window at X = -20 with width 100 gives left 0 and right 80.
            int right = Math.Min(_screen.PixelWidth, _selection.X + _selection.Width), bottom = Math.Min(_screen.PixelHeight, _selection.Y + _selection.Height);
            Close();

            // An empty area after clipping, such as a click without a drag, is reported as a
            // cancel.
            if (right <= left || bottom <= top) {
                if (ScreenshotCancelled != null) ScreenshotCancelled(this);
                return;
            }

            if (ScreenshotTaken != null) ScreenshotTaken(new CroppedBitmap(_screen, new Int32Rect(left, top, right - left, bottom - top)), this);
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            // Only Escape acts; every other key is ignored.
            if (e.Key != Key.Escape) return;

            Close();
            if (ScreenshotCancelled != null) ScreenshotCancelled(this);
        }
    }
}
