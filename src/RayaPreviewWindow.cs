/*
 * Opens a separate, non-modal window that shows an image decoded from raw bytes, with zoom and pan
 * applied as render transforms. A ScaleTransform and a TranslateTransform, grouped in that order
 * on the Image, are changed by mouse handlers on a clipping Grid, and Reset sets both back to
 * identity.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Pelnerel.Pcon
{
    /// <summary>
    /// Separate viewer for a rendered scene image: mouse-wheel zoom, left-drag pan,
    /// right-click / double-click reset. It is independent of the embedded WebView2 panel.
    /// </summary>
    internal sealed class RayaPreviewWindow : Window
    {
        private readonly ScaleTransform mScale = new ScaleTransform(1, 1);
        private readonly TranslateTransform mTrans = new TranslateTransform(0, 0);
        private Point mLast;
        private bool mPanning;

        public static void ShowImage(byte[] bytes)
        {
            // Show is non-modal, so the caller returns at once. Undecodable bytes make the
            // constructor throw; the error is logged and no window opens.
            try { new RayaPreviewWindow(bytes).Show(); }
            catch (Exception ex) { RLog.W("preview failed: " + ex.Message); }
        }

        private RayaPreviewWindow(byte[] bytes)
        {
            Title = "Raya - Preview";
            Width = 1000; Height = 750;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Brushes.Black;

            var bi = new BitmapImage();
            using (var ms = new MemoryStream(bytes))
            {
                bi.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is why the MemoryStream can
                // be disposed right after. Freeze then makes the bitmap read-only.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
            }
            bi.Freeze();

            var group = new TransformGroup();
            // Scaling is applied before translation, so pan offsets stay in screen pixels and are
            // not multiplied by the zoom.
            group.Children.Add(mScale);
            group.Children.Add(mTrans);
            var img = new Image
            {
                Source = bi,
                Stretch = Stretch.Uniform,
                RenderTransform = group,
                RenderTransformOrigin = new Point(0.5, 0.5)
            };
            // ClipToBounds keeps the zoomed image inside the window. The black background makes
            // the whole area hit-testable, so mouse events fire even outside the image.
            var host = new Grid { ClipToBounds = true, Background = Brushes.Black };
            host.Children.Add(img);
            Content = host;

            host.MouseWheel += OnWheel;
            host.MouseLeftButtonDown += OnDown;
            host.MouseLeftButtonUp += OnUp;
            host.MouseMove += OnMove;
            host.MouseRightButtonDown += (s, e) => Reset();
            MouseDoubleClick += (s, e) => Reset();
        }

        private void OnWheel(object sender, MouseWheelEventArgs e)
        {
            double step = e.Delta > 0 ? 1.15 : (1.0 / 1.15);
            // Each wheel notch multiplies the scale by 1.15 or divides it by 1.15, clamped to the
            // range 0.2 to 8. For example, 7.5 × 1.15 = 8.625 becomes 8.
            double ns = Math.Max(0.2, Math.Min(8.0, mScale.ScaleX * step));
            mScale.ScaleX = mScale.ScaleY = ns;
        }

        private void OnDown(object sender, MouseButtonEventArgs e)
        {
            mPanning = true;
            // Capturing the mouse keeps MouseMove and the button-up event arriving at the grid
            // even if the pointer leaves the window during a drag.
            mLast = e.GetPosition(this);
            ((UIElement)sender).CaptureMouse();
        }

        private void OnUp(object sender, MouseButtonEventArgs e)
        {
            mPanning = false;
            ((UIElement)sender).ReleaseMouseCapture();
        }

        private void OnMove(object sender, MouseEventArgs e)
        {
            if (!mPanning) return;
            Point p = e.GetPosition(this);
            // The offsets are measured in window coordinates, so the image moves exactly as far as
            // the pointer does.
            mTrans.X += p.X - mLast.X;
            mTrans.Y += p.Y - mLast.Y;
            mLast = p;
        }

        private void Reset()
        {
            mScale.ScaleX = mScale.ScaleY = 1.0;
            mTrans.X = mTrans.Y = 0;
        }
    }
}
