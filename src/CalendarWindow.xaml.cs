/*
 * Shows a single window that fades in when the mouse enters it and fades out when the mouse
 * leaves, keeps it docked beside the taskbar, and feeds caption text to the clock's view model. A
 * static constructor creates and shows the one instance, and the static FadeIn and FadeOut forward
 * to it. On each rendered frame, BeforeRender limits itself to about 30 updates a second. It steps
 * the opacity under a lock shared with the fade methods and re-anchors the window while it is
 * visible. A two-second timer started from OnLoaded expands placeholders in the saved top and
 * bottom texts, centres them and hands them to the view model, but it waits until window_Loaded
 * sets the loaded flag.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Windows.Media.Animation;

namespace SwissRailwayClock {
    /// <summary>
    /// Interaction logic for CalendarWindow.xaml
    /// </summary>
    public partial class CalendarWindow : System.Windows.Window {
        /// <summary>
        /// Case-insensitive matchers for the {cpusrc}, {cputotal}, {dateshort} and {datelong}
        /// placeholders in the top and bottom texts.
        /// </summary>
        private Regex cpuSrcRegex, cpuTotalRegex, dateShortRegex, dateLongRegex;
        /// <summary>
        /// Last formatted CPU readings, refreshed only when a text contains their placeholder;
        /// otherwise the previous value, initially "0%", is reused.
        /// </summary>
        private String cpuSrc = "0%", cpuTotal = "0%";
        private PerformanceCounter cpuCounterTotal, cpuCounterApp;
        /// <summary>
        /// Handle of the taskbar window, set in window_Loaded and read on every visible frame for
        /// positioning.
        /// </summary>
        private IntPtr TaskBarWin = IntPtr.Zero;

        /// <summary>
        /// Opacity change applied per processed frame: +0.05 while fading in, -0.05 while fading
        /// out, 0 when idle.
        /// </summary>
        private double _dOpacity = 0;
        private Stopwatch _frameStopwatch = new Stopwatch();
        private double elapsed;

        /// <summary>
        /// _frameCounter counts every Rendering callback and only serves to start the stopwatch on
        /// the first; _animCounter counts frames that passed the rate limit.
        /// </summary>
        private Int64 _frameCounter = 0;
        private Int64 _animCounter = 0;

        /// <summary>
        /// The single instance, created and shown by the static constructor.
        /// </summary>
        private static CalendarWindow _w;

        /// <summary>
        /// Set in window_Loaded; until then the text timer and the per-frame work return without
        /// touching the UI.
        /// </summary>
        private bool loaded = false;

        public CalendarWindow() {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            cpuSrcRegex   = new Regex(@"\{cpusrc\}"  , RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            cpuTotalRegex = new Regex(@"\{cputotal\}", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            dateShortRegex= new Regex(@"\{dateshort\}", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            dateLongRegex = new Regex(@"\{datelong\}", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            cpuCounterTotal = new PerformanceCounter();
            cpuCounterTotal.CategoryName  =     "Processor";
            cpuCounterTotal.CounterName   =     "% Processor Time";
            cpuCounterTotal.InstanceName  =     "_Total";

            cpuCounterApp           = new PerformanceCounter();
            cpuCounterApp.CategoryName      =     "Process";
            cpuCounterApp.CounterName       =     "% Processor Time";
            cpuCounterApp.InstanceName      =     Process.GetCurrentProcess().ProcessName;

            this.Loaded += OnLoaded;

            CompositionTarget.Rendering += this.BeforeRender;
        }

        private void OnLoaded(object sender, RoutedEventArgs e) {
            // The first NextValue call on a PerformanceCounter returns 0, so both counters are
            // primed here and the first timer tick gets a real reading.
            GetCurrentAppCpuUsage();
            GetCurrentTotalCpuUsage();
            
            // Clock3D is forced off first so it ends up matching the saved setting exactly.
            _clock.ClockViewModel.Clock3D = false;
            if (Properties.Settings.Default.Clock3D) { _clock.ClockViewModel.Clock3D = true; }

            StartTextService();
        }

        public int GetCurrentTotalCpuUsage() {
            return ((int)Math.Round(cpuCounterTotal.NextValue()));
        }
        public int GetCurrentAppCpuUsage() {
            // The per-process counter sums time over all cores and can exceed 100, so it is
            // divided by the core count; on 4 cores a raw 200 becomes 50.
            return ((int)Math.Round(cpuCounterApp.NextValue() / Environment.ProcessorCount));
        }

        private void StartTextService() {
            // Ticks every two seconds on this window's dispatcher, so the handler runs on the UI
            // thread and may set view model properties directly.
            DispatcherTimer t = new DispatcherTimer(TimeSpan.FromMilliseconds(2000), DispatcherPriority.Render,
            (s, e) => {
                if (loaded) {
                    string topTextSource = Properties.Settings.Default.TopText ?? String.Empty,
                    bottomTextSource = Properties.Settings.Default.BottomText ?? String.Empty;
                    // Counters are sampled only when a placeholder asks for them; "{0,3}%"
                    // right-aligns the number, so 7 becomes "  7%".
                    if (cpuSrcRegex.IsMatch(topTextSource) || cpuSrcRegex.IsMatch(bottomTextSource)) {
                        cpuSrc = String.Format("{0,3}%", GetCurrentAppCpuUsage());
                    }
                    if (cpuTotalRegex.IsMatch(topTextSource) || cpuTotalRegex.IsMatch(bottomTextSource)) {
                        cpuTotal = String.Format("{0,3}%", GetCurrentTotalCpuUsage());
                    }
                    // Null, empty or whitespace-only text is left unexpanded.
                    if (!string.IsNullOrEmpty(topTextSource) && !string.IsNullOrEmpty(topTextSource.Trim())) {
                        topTextSource = cpuSrcRegex.Replace(topTextSource, cpuSrc);
                        topTextSource = cpuTotalRegex.Replace(topTextSource, cpuTotal);
                        topTextSource = dateShortRegex.Replace(topTextSource, DateTime.Now.ToShortDateString());
                        topTextSource = dateLongRegex.Replace(topTextSource, DateTime.Now.ToLongDateString());
                    }
                    if (!string.IsNullOrEmpty(bottomTextSource) && !string.IsNullOrEmpty(bottomTextSource.Trim())) {
                        bottomTextSource = cpuSrcRegex.Replace(bottomTextSource, cpuSrc);
                        bottomTextSource = cpuTotalRegex.Replace(bottomTextSource, cpuTotal);
                        bottomTextSource = dateShortRegex.Replace(bottomTextSource, DateTime.Now.ToShortDateString());
                        bottomTextSource = dateLongRegex.Replace(bottomTextSource, DateTime.Now.ToLongDateString());
                    }

                    // Both texts are centred in a shared width of at least 16 characters. For
                    // example, a 5-character top and a 10-character bottom give a width of 16, so
                    // the top gets (16-5)/2 = 5 spaces on each side, and the odd remainder is
                    // dropped, giving 15.
                    int max = Math.Max(topTextSource.Trim().Length, bottomTextSource.Trim().Length);
                    int x;
                    if (!string.IsNullOrEmpty(topTextSource) && !string.IsNullOrEmpty(topTextSource.Trim())) {
                        x = (Math.Max(16, max) - topTextSource.Trim().Length) / 2;
                        if (x > 0) {
                            topTextSource = topTextSource.Trim().PadLeft(topTextSource.Trim().Length + x).PadRight(topTextSource.Trim().Length + 2 * x);
                        }
                    }
                    if (!string.IsNullOrEmpty(bottomTextSource) && !string.IsNullOrEmpty(bottomTextSource.Trim())) {
                        x = (Math.Max(16, max) - bottomTextSource.Trim().Length) / 2;
                        if (x > 0) {
                            bottomTextSource = bottomTextSource.Trim().PadLeft(bottomTextSource.Trim().Length + x).PadRight(bottomTextSource.Trim().Length + 2 * x);
                        }
                    }

                    // Both captions are upper-cased before they reach the view model.
                    _clock.ClockViewModel.TopText = topTextSource.ToUpper();
                    _clock.ClockViewModel.BottomText = bottomTextSource.ToUpper();
                }
            }, this.Dispatcher);
            t.Start();
        }

        private void BeforeRender(object sender, EventArgs e) {
            // The stopwatch starts on the first rendered frame, so the rate below counts from
            // then.
            if (_frameCounter++ == 0) { _frameStopwatch.Start(); }

            elapsed = _frameStopwatch.Elapsed.TotalSeconds;
            // The rate is divided by at least one second so the first frames cannot divide by
            // zero or push it sky-high.
            long fpsAnim = (long)(_animCounter / ((elapsed < 1) ? 1 : elapsed));

            // Frames above an average of 30 processed per second are skipped. After 2 s, an
            // _animCounter of 62 gives 31 and the frame returns, while 61 gives 30 and the frame
            // proceeds.
            if (fpsAnim > 30) {
                return;
            }
            // Counted before the loaded check, so frames before loading also use up the budget.
            _animCounter++;
            if (!loaded) { return; }
            try {
                // The same lock as InternalFadeIn and InternalFadeOut, so _dOpacity is not changed
                // in the middle of a frame.
                Monitor.Enter(this);

                if (_dOpacity > 0 && window.Opacity < 1) {}
                // Once opacity reaches 1 when fading in, or 0 when fading out, the delta is
                // cleared and the fade ends.
                if (_dOpacity > 0 && window.Opacity >= 1) { _dOpacity = 0; } else
                if (_dOpacity < 0 && window.Opacity >   0) {}
                if (_dOpacity < 0 && window.Opacity <=  0) { _dOpacity = 0; } else

                if ((_dOpacity > 0 && window.Opacity <1) ||
                    (_dOpacity < 0 && window.Opacity >0))
                {
                    // At ±0.05 a full fade takes 20 processed frames, about two thirds of a second
                    // at 30 per second.
                    window.Opacity += _dOpacity;
                }

                // Position and date text are updated only while the window is at least partly
                // visible.
                if (window.Opacity > 0)
                {
                    App.RECT rt;
                    App.GetWindowRect(TaskBarWin, out rt);
                    System.Drawing.RectangleF rs = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
                    // A taskbar wider than 80% of the primary screen counts as horizontal. If it
                    // sits in the upper half, the window goes 4 units below it at the right edge;
                    // otherwise it goes 4 units above it.
                    if (rt.Width() > rs.Width * 0.8f)
                    {
                        if (rt.Top < rs.Top + rs.Height * 0.5f)
                        {
                            this.Left = rs.Right - this.ActualWidth - 4;
                            this.Top = rt.Bottom + 4;
                        }
                        else
                        {
                            this.Left = rs.Right - this.ActualWidth - 4;
                            this.Top = rt.Top - this.ActualHeight - 4;
                        }
                    }
                    else
                    {
                        // A vertical taskbar in the left half puts the window 4 units to its
                        // right, otherwise 4 units to its left, both at the bottom of the screen.
                        if (rt.Left < rs.Left + rs.Width * 0.5f)
                        {
                            this.Left = rt.Right + 4;
                            this.Top = rs.Bottom - this.ActualHeight - 4;
                        }
                        else
                        {
                            this.Left = rt.Left - this.ActualWidth - 4;
                            this.Top = rs.Bottom - this.ActualHeight - 4;
                        }
                    }

                    DateTime d = DateTime.Now;
                    // Long date on the first line, short time on the second.
                    Message.Text = String.Format("{0}\n{1}", d.ToLongDateString(), d.ToShortTimeString());
                }
            }
            finally {
                Monitor.Exit(this);
            }
        }

        private void InternalFadeIn()
        {
            try {
                Monitor.Enter(this);
                _dOpacity = 0.05;
            }
            finally {
                Monitor.Exit(this);
            }
        }

        private void InternalFadeOut()
        {
            try {
                Monitor.Enter(this);
                _dOpacity = -0.05;
            }
            finally {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Runs the first time a static member such as FadeIn or FadeOut is used, so that first
        /// call also creates and shows the window.
        /// </summary>
        static CalendarWindow() {
            _w = new CalendarWindow();
            _w.Show();
        }

        public static void FadeIn()
        {
            _w.InternalFadeIn();
        }

        public static void FadeOut()
        {
            _w.InternalFadeOut();
        }

        private void window_Loaded(object sender, RoutedEventArgs e) {
            loaded = true;
            // Looked up by window class, with an empty title.
            TaskBarWin = App.FindWindow("Shell_TrayWnd", String.Empty);
        }

        private void window_MouseEnter(object sender, MouseEventArgs e) {
            InternalFadeIn();
        }

        private void window_MouseLeave(object sender, MouseEventArgs e) {
            InternalFadeOut();
        }
        /// <summary>
        /// Clicking this ellipse shuts down the whole application.
        /// </summary>
        private void Ellipse_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            Application.Current.Shutdown();
        }
    }
}
