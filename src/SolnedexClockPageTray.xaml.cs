/*
 * Hosts the clock control in a WPF page that takes the size and background colour of a given
 * native window. The constructor turns off 3D and sound on the clock's view model, stores the
 * handles and subscribes to the per-frame rendering event. On load the page draws the clock window
 * into a bitmap once and keeps its bottom-right pixel as the background colour. After that, each
 * frame (throttled to about 20 per second) resizes the page to the window's bounds and reapplies
 * that colour. Mouse enter and leave call CalendarWindow's FadeIn and FadeOut.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Diagnostics;

namespace SwissRailwayClock
{
    /// <summary>
    /// Interaction logic for SolnedexClockPageTray.xaml
    /// </summary>
    public partial class SolnedexClockPageTray : Page
    {
        HwndSource _hwnd;
        IntPtr TaskBarWin;
        IntPtr TrayWin;
        IntPtr ClockWin;


        [DllImport("user32.dll", SetLastError = true)]
        static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);

        Stopwatch _frameStopwatch = new Stopwatch();
        long _frameCounter = 0;
        long _animCounter = 0;
        double elapsed;

        public SolnedexClockPageTray(HwndSource hwnd, IntPtr TaskBarWin, IntPtr TrayWin, IntPtr ClockWin)
        {
            InitializeComponent();

            _clock.ClockViewModel.Clock3D = false;
            _clock.ClockViewModel.Sound = false;

            _hwnd = hwnd;
            this.TaskBarWin = TaskBarWin;
            this.TrayWin = TrayWin;
            this.ClockWin = ClockWin;

            // BeforeRender runs once per WPF frame until the page is unloaded with its HwndSource.
            System.Windows.Media.CompositionTarget.Rendering += new EventHandler(BeforeRender);            
            Unloaded += delegate { System.Windows.Media.CompositionTarget.Rendering -= BeforeRender; };
        }

        private void BeforeRender(object sender, EventArgs e)
        {
            this._frameCounter++;

            // The stopwatch starts on the first frame, so the elapsed time is measured from the
            // first rendered frame.
            if (_frameCounter == 1) this._frameStopwatch.Start();
            this.elapsed = this._frameStopwatch.Elapsed.TotalSeconds;
            // The divisor is held at 1 during the first second so the rate is not inflated; for
            // example, 10 frames after 0.5 s gives 10, not 20.
            long fpsAnim = (long)(_animCounter / (elapsed < 1 ? 1 : elapsed));

            // This throttles the page to about 20 updates per second, and skipped frames are not
            // counted. For example, at 4 s with 81 frames passed the rate is 20 and the frame
            // passes, but with 84 it is 21 and the frame is skipped.
            if (fpsAnim > 20) return;
            _animCounter++;

            // Until Page_Loaded has sampled the background there is nothing to apply, although the
            // frame still counts towards the throttle.
            if (!loaded) return;

            App.RECT rect;
            App.GetWindowRect(ClockWin, out rect);
            // The page is two units smaller than the window in each direction; for example, a
            // 100x40 window gives 98x38.
            this.Width = rect.Width() - 2;
            this.Height = rect.Height() - 2;

            // Converts the sampled System.Drawing colour to a WPF brush and builds a new one every
            // frame.
            this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(background.A, background.R, background.G, background.B));
        }

        System.Drawing.Color background = System.Drawing.SystemColors.Control;
        private System.Drawing.Color GetPixel(IntPtr handle, App.RECT rect)
        {
            // A zero-sized window has nothing to capture, so Black is returned instead of creating
            // an empty bitmap.
            if (rect.Width() == 0 || rect.Height() == 0) return System.Drawing.Color.Black;
     
            System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(rect.Width(), rect.Height());
            System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bitmap);
            // PrintWindow with flags 0 draws the window into the bitmap's device context. That
            // context is released before the bitmap's pixels are read.
            PrintWindow(handle, g.GetHdc(), 0);
            g.ReleaseHdc();
            g.Flush();
            g.Dispose();

            // The bottom-right corner pixel is taken as the window's background colour.
            System.Drawing.Color ret = bitmap.GetPixel(rect.Width() - 1, rect.Height() - 1);

            bitmap.Dispose();

            return ret;
        }

        bool loaded = false;
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            loaded = true;

            App.RECT rect;
            App.GetWindowRect(ClockWin, out rect);
            // The colour is sampled only once, so later changes to the window's colour are not
            // picked up.
            background = GetPixel(ClockWin, rect);
        }

        private void Page_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CalendarWindow.FadeIn();
        }

        private void Page_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            CalendarWindow.FadeOut();
        }
    }
}
