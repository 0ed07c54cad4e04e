/*
 * Hosts the railway clock control on a WPF page and runs it in one of two modes chosen by
 * Animated. In animated mode the page is black and has no cursor. The clock grows from nothing,
 * then a loop begins in which each completion of the flyer storyboard calls Fly again. Fly picks
 * the next edge target and sometimes starts the oscillator storyboard to rescale the clock in
 * mid-flight. In interactive mode, window mouse and key handlers let the user drag, zoom, fade and
 * magnify the clock; its offset, scale and square bounds are saved to the settings on exit and
 * restored on load. In both modes a two-second timer fills CPU and date placeholders into the top
 * and bottom texts, and nothing moves until Page_Loaded has fixed the bounds and set loaded.
 */
namespace SwissRailwayClock
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using System.Windows.Media.Animation;
    using System.Windows.Shapes;
    using System.Windows.Threading;
    using Solnedex;

    public partial class SolnedexClockPage : Page
    {
        private Cursor moveCur, zoomInOutCur, magicWandCur;
        private Random random;
        private Regex cpuSrcRegex, cpuTotalRegex, dateShortRegex, dateLongRegex;
        /// <summary>
        /// Scale animation; OscillateToScale gives both children the same From and To, so the clock
        /// stays square.
        /// </summary>
        Storyboard oscillator;
        DoubleAnimation oscillationX, oscillationY;
        /// <summary>
        /// Position animation; its two children carry the clock's move offset from where it is now
        /// to the target chosen by Fly.
        /// </summary>
        Storyboard flyer;
        DoubleAnimation flyingX, flyingY;
        /// <summary>
        /// maxAlpha is the angle of the bounds diagonal against the longer side; x and y hold the
        /// clock offset at the start of a drag.
        /// </summary>
        double maxAlpha, x, y;
        /// <summary>
        /// bounds is the area the clock lives in and stays empty until the constructor or
        /// Page_Loaded sets it; clockRect is the clock's square as last measured on mouse up.
        /// </summary>
        System.Drawing.RectangleF bounds = System.Drawing.RectangleF.Empty, clockRect = System.Drawing.RectangleF.Empty;
        /// <summary>
        /// Zero means not yet computed; the properties below fill these on first read and never
        /// recompute them.
        /// </summary>
        double maxScale, minScale;
        /// <summary>
        /// oscillationToggle is the sign of the next scale change (-1 shrink, +1 grow); the states
        /// are edges (0 left, 1 top, 2 right, 3 bottom), and -1 means no flight has started yet.
        /// </summary>
        int oscillationToggle = -1, currentState = -1, nextState = -1;
        /// <summary>
        /// Null whenever no left-button drag is in progress.
        /// </summary>
        Point? startLoc;
        Point magnifierCanvasPos;
        /// <summary>
        /// Last formatted readings, reused on timer ticks when neither text holds the matching
        /// placeholder.
        /// </summary>
        string cpuSrc = "0%", cpuTotal = "0%";
        PerformanceCounter cpuCounterTotal, cpuCounterApp;
        bool loaded;

        public static readonly DependencyProperty TopTextProperty = DependencyProperty.Register("TopText", typeof(string), typeof(SolnedexClockPage), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty BottomTextProperty = DependencyProperty.Register("BottomText", typeof(string), typeof(SolnedexClockPage), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty AnimatedProperty = DependencyProperty.Register("Animated", typeof(bool), typeof(SolnedexClockPage), new PropertyMetadata(false));

        public string TopText { get { return (string)GetValue(TopTextProperty); } set { SetValue(TopTextProperty, value); } }
        public string BottomText { get { return (string)GetValue(BottomTextProperty); } set { SetValue(BottomTextProperty, value); } }
        /// <summary>
        /// The window handlers are wired only when this CLR setter runs and the page's Parent is a
        /// Window at that moment; animated mode removes them, so mouse and keys do nothing.
        /// </summary>
        public bool Animated
        {
            get { return (bool)GetValue(AnimatedProperty); }
            set
            {
                SetValue(AnimatedProperty, value);
                Window w = Parent as Window;
                if (value)
                {
                    Background = new SolidColorBrush(Colors.Black);
                    _clockCanvas.Background = new SolidColorBrush(Colors.Black);
                    Cursor = Cursors.None;
                    if (w != null)
                    {
                        w.MouseDown -= Window_MouseDown;
                        w.MouseUp -= Window_MouseUp;
                        w.MouseMove -= Window_MouseMove;
                        w.MouseWheel -= Window_MouseWheel;
                        w.MouseLeave -= Window_MouseLeave;
                        w.KeyDown -= Window_KeyDown;
                        w.KeyUp -= Window_KeyUp;
                    }
                }
                else
                {
                    Background = new SolidColorBrush(Colors.Transparent);
                    _clockCanvas.Background = new SolidColorBrush(Colors.Transparent);
                    Cursor = Cursors.Arrow;
                    if (w != null)
                    {
                        w.MouseDown += Window_MouseDown;
                        w.MouseUp += Window_MouseUp;
                        w.MouseMove += Window_MouseMove;
                        w.MouseWheel += Window_MouseWheel;
                        w.MouseLeave += Window_MouseLeave;
                        w.KeyDown += Window_KeyDown;
                        w.KeyUp += Window_KeyUp;
                    }
                }
            }
        }
        /// <summary>
        /// The clock is 57 units wide at scale 1, so MaxScale makes its diameter half the shorter
        /// side; for 1920x1080 it is 1080*0.5/57 ≈ 9.47, i.e. 540 units wide.
        /// </summary>
        private double MaxScale
        {
            get
            {
                if (maxScale == 0)
                {
                    if (bounds.IsEmpty)
                    {
                        maxScale = 10;
                    }
                    else
                    {
                        maxScale = Math.Min(bounds.Width, bounds.Height) * 0.5 / 57;
                    }
                }
                return maxScale;
            }
        }
        /// <summary>
        /// A quarter of the shorter side; for 1080 it is 1080*0.25/57 ≈ 4.74. With empty bounds the
        /// fallback 1 is cached for good.
        /// </summary>
        private double MinScale
        {
            get
            {
                if (minScale == 0)
                {
                    if (bounds.IsEmpty)
                    {
                        minScale = 1;
                    }
                    else
                    {
                        minScale = Math.Min(bounds.Width, bounds.Height) * 0.25 / 57;
                    }
                }
                return minScale;
            }
        }

        /// <summary>
        /// The bounds are stored after the parameterless constructor has run; non-empty bounds skip
        /// the window-size fallback in Page_Loaded.
        /// </summary>
        public SolnedexClockPage(System.Drawing.RectangleF bounds)
            : this()
        {
            this.bounds = bounds;
        }

        public SolnedexClockPage()
        {
            InitializeComponent();

            _clock.ClockViewModel.FrameRate = 20;

            oscillator = (Storyboard)_clockCanvas.Resources["_oscillator"];
            oscillationX = (DoubleAnimation)oscillator.Children[0];
            oscillationY = (DoubleAnimation)oscillator.Children[1];

            flyer = (Storyboard)_clockCanvas.Resources["_flyer"];
            flyingX = (DoubleAnimation)flyer.Children[0];
            flyingY = (DoubleAnimation)flyer.Children[1];

            _clockMove.Changed += delegate(object sender, EventArgs e)
            {
                // The clock's centre is 35 units right and below its move offset, so the scale
                // pivots around the centre and zooming keeps the clock in place.
                _clockScale.CenterX = _clockMove.X + 35;
                _clockScale.CenterY = _clockMove.Y + 35;
            };

            // Start of the animation chain: the first finished rescale starts the first flight,
            // and each finished flight starts the next.
            oscillator.Completed += new EventHandler(OnFirstOscillationCompleted);
            flyer.Completed += new EventHandler(Fly);
            Application.Current.Exit += new ExitEventHandler(Application_Exit);

            // The magnifier ellipse is painted with a live view of the clock canvas; its viewbox
            // picks which part is shown.
            VisualBrush b = (VisualBrush)magnifierEllipse.Fill;
            b.Visual = _clockCanvas;

            TopText = SwissRailwayClock.Properties.Settings.Default.TopText;
            BottomText = SwissRailwayClock.Properties.Settings.Default.BottomText;

            // Placeholders in the texts, matched in any letter case.
            cpuSrcRegex = new Regex(@"\{cpusrc\}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            cpuTotalRegex = new Regex(@"\{cputotal\}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            dateShortRegex = new Regex(@"\{dateshort\}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
            dateLongRegex = new Regex(@"\{datelong\}", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

            // Custom cursors are built from resource bytes; the wheel handler compares the current
            // cursor with these to pick its mode.
            moveCur = new Cursor(new MemoryStream(SwissRailwayClock.Properties.Resources.Move));
            zoomInOutCur = new Cursor(new MemoryStream(SwissRailwayClock.Properties.Resources.ZoomInOut));
            magicWandCur = new Cursor(new MemoryStream(SwissRailwayClock.Properties.Resources.MagicWand));
            Cursor = Cursors.Arrow;
            random = new Random();

            cpuCounterTotal = new PerformanceCounter();
            cpuCounterTotal.CategoryName = "Processor";
            cpuCounterTotal.CounterName = "% Processor Time";
            cpuCounterTotal.InstanceName = "_Total";

            cpuCounterApp = new PerformanceCounter();
            cpuCounterApp.CategoryName = "Process";
            cpuCounterApp.CounterName = "% Processor Time";
            // The per-process counter is found by process name.
            cpuCounterApp.InstanceName = Process.GetCurrentProcess().ProcessName;
        }

        /// <summary>
        /// Runs once: removing itself means later rescales do not start extra flights.
        /// </summary>
        private void OnFirstOscillationCompleted(object sender, EventArgs e)
        {
            // A new delegate for the same target and method compares equal, so this removes the
            // subscription made in the constructor.
            oscillator.Completed -= new EventHandler(OnFirstOscillationCompleted);
            Fly(null, EventArgs.Empty);
        }

        /// <summary>
        /// Picks the next edge and target point, sets up the flyer and, when the flight is long
        /// enough, schedules a rescale during it. It ends by starting the flyer, whose Completed
        /// event calls this again.
        /// </summary>
        private void Fly(object sender, EventArgs e)
        {
            if (!loaded)
                return;

            DispatcherTimer timer = null;
            // First flight: pick a random target edge and pretend the clock came from a random
            // neighbouring edge. The neighbour sets the direction in which the clock will circle.
            if (nextState < 0)
            {
                nextState = random.Next(4);
                switch (nextState)
                {
                    case 0:
                        if (random.Next(2) > 0)
                            currentState = 1;
                        else
                            currentState = 3;
                        break;
                    case 1:
                        if (random.Next(2) > 0)
                            currentState = 0;
                        else
                            currentState = 2;
                        break;
                    case 2:
                        if (random.Next(2) > 0)
                            currentState = 1;
                        else
                            currentState = 3;
                        break;
                    case 3:
                        if (random.Next(2) > 0)
                            currentState = 0;
                        else
                            currentState = 2;
                        break;
                }
            }
            else
            {
                // The new target is the edge opposite the one the clock left two flights ago.
                // Example: next 0, current 1 gives 3, then 2, then 1, then 0 again, circling left,
                // bottom, right, top; starting with current 3 circles the other way.
                int s = nextState;
                switch (currentState)
                {
                    case 0:
                        nextState = 2;
                        break;
                    case 1:
                        nextState = 3;
                        break;
                    case 2:
                        nextState = 0;
                        break;
                    case 3:
                        nextState = 1;
                        break;
                }
                currentState = s;
            }

            // Half the clock's present size, since 28.5 is half of 57.
            double w = _clockScale.ScaleX * 28.5;
            double nextScale = GetNextScale();
            double nextSize = nextScale * 28.5;
            flyingX.From = _clockMove.X;
            flyingY.From = _clockMove.Y;

            double toX = 0;
            double toX2 = 0;
            double toY = 0;
            double toY2 = 0;
            // The first target keeps the present size and the second uses nextSize. In each, the
            // clock touches the chosen edge and gets a random spot along it, so its centre stays
            // between a half-size and the far side minus a half-size.
            switch (nextState)
            {
                case 0:
                    toX = w - 35;
                    // MaxScale keeps the diameter at most half the shorter side, so the range
                    // passed to Random.Next stays positive.
                    toY = (w - 35) + random.Next((int)(bounds.Height - 2 * w));
                    toX2 = nextSize - 35;
                    toY2 = (nextSize - 35) + random.Next((int)(bounds.Height - 2 * nextSize));
                    break;
                case 1:
                    toX = (w - 35) + random.Next((int)(bounds.Width - 2 * w));
                    toY = w - 35;
                    toX2 = (nextSize - 35) + random.Next((int)(bounds.Width - 2 * nextSize));
                    toY2 = nextSize - 35;
                    break;
                case 2:
                    toX = bounds.Width - w - 35;
                    toY = (w - 35) + random.Next((int)(bounds.Height - 2 * w));
                    toX2 = bounds.Width - nextSize - 35;
                    toY2 = (nextSize - 35) + random.Next((int)(bounds.Height - 2 * nextSize));
                    break;
                case 3:
                    toX = (w - 35) + random.Next((int)(bounds.Width - 2 * w));
                    toY = bounds.Height - w - 35;
                    toX2 = (nextSize - 35) + random.Next((int)(bounds.Width - 2 * nextSize));
                    toY2 = bounds.Height - nextSize - 35;
                    break;
            }
            // Speed is a fifth of the smallest clock's diameter per second. With MinScale 4.74
            // that is 54 units/s, so a 540-unit flight lasts 10000 ms.
            double duration = Math.Sqrt(Math.Pow(Math.Abs(toX - flyingX.From.Value), 2) + Math.Pow(Math.Abs(toY - flyingY.From.Value), 2)) / (57 * MinScale * 0.2) * 1000;
            double duration2 = Math.Sqrt(Math.Pow(Math.Abs(toX2 - flyingX.From.Value), 2) + Math.Pow(Math.Abs(toY2 - flyingY.From.Value), 2)) / (57 * MinScale * 0.2) * 1000;
            double absX = Math.Abs(flyingX.From.Value - toX2);
            double absY = Math.Abs(flyingY.From.Value - toY2);
            // Angle between the flight path and its nearer axis, from 0 for a straight run up to
            // π/4 for a true diagonal.
            double alpha = Math.Atan(Math.Min(absX, absY) / Math.Max(absX, absY));

            // The clock keeps its size when the resized flight would take under 5 s, or when it
            // would grow along a path flatter than 0.7 of the diagonal angle. In that case the
            // toggle does not flip, so the same direction is tried on the next flight.
            if (duration2 < 5000 || (oscillationToggle > 0 && alpha < 0.7 * maxAlpha))
            {
                flyingX.To = toX;
                flyingY.To = toY;
                flyingX.Duration = new Duration(TimeSpan.FromMilliseconds(duration));
                flyingY.Duration = new Duration(TimeSpan.FromMilliseconds(duration));
            }
            else
            {
                flyingX.To = toX2;
                flyingY.To = toY2;
                flyingX.Duration = new Duration(TimeSpan.FromMilliseconds(duration2));
                flyingY.Duration = new Duration(TimeSpan.FromMilliseconds(duration2));
                // Flipping the toggle makes shrinking and growing alternate over the flights that
                // do rescale.
                oscillationToggle *= -1;
                // The rescale starts two thirds of the way into the time beyond 5 s; a flight of
                // 11000 ms starts it at 4000 ms. The timer stops itself after one tick.
                timer = new DispatcherTimer(TimeSpan.FromMilliseconds(2 * (duration2 - 5000) / 3),
                    DispatcherPriority.Render,
                    delegate(object s, EventArgs e2)
                    {
                        OscillateToScale(nextScale);
                        timer.Stop();
                    },
                    this.Dispatcher);
                timer.Start();
            }

            flyer.Begin();
        }

        /// <summary>
        /// Steps 50% to 99.5% of the scale range away from the last target scale, clamped to the
        /// limits. Example: range 4.74 and draw 40 give a step of 3.32; shrinking from 9.47 gives
        /// 6.15, and growing again clamps at 9.47.
        /// </summary>
        private double GetNextScale()
        {
            double maxDiff = MaxScale - MinScale;
            double nextDiff = maxDiff / 2 + (random.Next(100) * maxDiff / 200);
            double nextScale = 0;
            if (oscillationToggle > 0)
            {
                nextScale = Math.Min(MaxScale, oscillationX.To.Value + oscillationToggle * nextDiff);
            }
            else
            {
                nextScale = Math.Max(MinScale, oscillationX.To.Value + oscillationToggle * nextDiff);
            }
            return nextScale;
        }

        /// <summary>
        /// Each rescale starts from the previous target scale rather than the live value; Y copies
        /// X's From, which by then holds the old target.
        /// </summary>
        private void OscillateToScale(double scale)
        {
            if (!loaded)
                return;

            oscillationX.From = oscillationX.To.Value;
            oscillationX.To = scale;
            oscillationY.From = oscillationX.From.Value;
            oscillationY.To = scale;
            oscillator.Begin();
        }

        /// <summary>
        /// After a one-second pause the clock grows to MaxScale, starting from the zero scale
        /// Page_Loaded set. Its completion starts the first flight.
        /// </summary>
        private void StartAnimation()
        {
            DispatcherTimer timer = null;
            timer = new DispatcherTimer(TimeSpan.FromMilliseconds(1000),
                DispatcherPriority.Render,
                delegate(object s, EventArgs e)
                {
                    OscillateToScale(MaxScale);
                    timer.Stop();
                },
                this.Dispatcher);
            timer.Start();
        }

        /// <summary>
        /// Only a single left click starts a drag; the double-click check stops the second click
        /// from restarting it.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!Animated && e.ChangedButton == MouseButton.Left && e.ClickCount < 2)
            {
                startLoc = e.GetPosition(this);
                x = _clockMove.X;
                y = _clockMove.Y;
            }
        }

        /// <summary>
        /// Ends the drag and measures the clock square from its centre (offset + 35) and half-size.
        /// Offset (100,100) at scale 2 gives left-top (78,78) and width 114. clockRect changes only
        /// here.
        /// </summary>
        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!Animated && e.ChangedButton == MouseButton.Left)
            {
                startLoc = null;
                Cursor = Cursors.Arrow;
                Point pUpLeft = new Point(_clockMove.X + 35 - _clockScale.ScaleX * 28.5, _clockMove.Y + 35 - _clockScale.ScaleY * 28.5);
                Point pDownRight = new Point(pUpLeft.X + _clockScale.ScaleX * 57, pUpLeft.Y + _clockScale.ScaleY * 57);

                clockRect.Width = (float)(pDownRight.X - pUpLeft.X);
                clockRect.Height = clockRect.Width;
                clockRect.X = (float)pUpLeft.X;
                clockRect.Y = (float)pUpLeft.Y;
            }
        }

        /// <summary>
        /// Maps a point in the clock canvas's unscaled units to where it is drawn, by scaling
        /// around the local centre (35,35) and adding the move offset.
        /// </summary>
        private void InitializeMagnifier(Point mousePos)
        {
            //Floating mouse pos
            double pLoupeX = (mousePos.X - 35) * _clockScale.ScaleX + _clockMove.X + 35;
            double pLoupeY = (mousePos.Y - 35) * _clockScale.ScaleY + _clockMove.Y + 35;
            double dist = Math.Pow(Math.Pow(mousePos.X - 35, 2) + Math.Pow(mousePos.Y - 35, 2), 0.5);

            // When the mapped point rounds to the origin at three decimals, the clock centre is
            // used instead.
            if (Math.Round(pLoupeX * 1000) == 0 && Math.Round(pLoupeY * 1000) == 0)
            {
                mousePos.X = 35;
                mousePos.Y = 35;
                pLoupeX = (mousePos.X - 35) * _clockScale.ScaleX + _clockMove.X + 35;
                pLoupeY = (mousePos.Y - 35) * _clockScale.ScaleY + _clockMove.Y + 35;
                dist = Math.Pow(Math.Pow(mousePos.X - 35, 2) + Math.Pow(mousePos.Y - 35, 2), 0.5);
            }
            // A point more than the clock's 28.5 radius (with a small margin) from the centre
            // leaves the magnifier where it was.
            if (dist > 28.6)
            {
                return;
            }

            VisualBrush b = (VisualBrush)magnifierEllipse.Fill;
            Rect viewbox = b.Viewbox;
            // Centres the viewbox on the mapped point and keeps its size, which the wheel sets.
            viewbox.X = pLoupeX - viewbox.Width / 2;
            viewbox.Y = pLoupeY - viewbox.Height / 2;
            b.Viewbox = viewbox;

            // Moves the magnifier so the point sits 125 units right and below its origin.
            _magnifierMove.X = pLoupeX - 125;
            _magnifierMove.Y = pLoupeY - 125;
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            // Save mouse position for later.
            if (!Animated)
            {
                magnifierCanvasPos = e.MouseDevice.GetPosition(_magnifierCanvas);
                magnifierCanvasPos = _magnifierCanvas.PointToScreen(magnifierCanvasPos);

                // While the magnifier shows it follows the mouse and dragging is ignored.
                if (_magnifierCanvas.Visibility == Visibility.Visible)
                {
                    InitializeMagnifier(e.MouseDevice.GetPosition(_clockCanvas));
                }
                else if (startLoc != null)
                {
                    Cursor = moveCur;
                    Point p = e.GetPosition(this);
                    // The new offset is the offset at the start plus the mouse travel since the
                    // press; a move of (+30,-10) from (100,100) gives (130,90).
                    _clockMove.X = x + (p.X - startLoc.Value.X);
                    _clockMove.Y = y + (p.Y - startLoc.Value.Y);
                }
            }
        }

        private void Window_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The notch bubbles from the page to its window, whose handler is this one too.
            e.Handled = true;
            // The wheel mode comes from the cursor SetCursor chose: fade with LeftCtrl, zoom with
            // LeftShift, magnify while the magnifier shows.
            if (Cursor == magicWandCur)
            {
                if (e.Delta > 0)//scroll up
                {
                    // Opacity moves in steps of 0.05 and stops stepping down once it is no longer
                    // above 0.2.
                    if (_clockCanvas.Opacity < 1)
                    {
                        _clockCanvas.Opacity += 0.05;
                    }
                }
                else//scroll down
                {
                    if (_clockCanvas.Opacity > 0.2)
                    {
                        _clockCanvas.Opacity -= 0.05;
                    }
                }
            }
            else if (Cursor == zoomInOutCur)
            {
                // Zooming in has no upper limit; holding LeftCtrl as well gives 10% steps instead
                // of 1%.
                double factor = 0;
                if (e.Delta > 0)//scroll up
                {
                    if (Keyboard.IsKeyDown(Key.LeftCtrl))
                        factor = 1.1;
                    else
                        factor = 1.01;
                }
                else//scroll down
                {
                    // Zooming out stops once the scale is no longer above 0.3; 0.31 × 0.9 gives
                    // 0.279, after which further notches return.
                    if (_clockScale.ScaleX > 0.3)
                    {
                        if (Keyboard.IsKeyDown(Key.LeftCtrl))
                            factor = 0.9;
                        else
                            factor = 0.99;
                    }
                    else
                    {
                        return;
                    }
                }

                _clockScale.ScaleX *= factor;
                _clockScale.ScaleY = _clockScale.ScaleX;
            }
            else if (_magnifierCanvas.Visibility == Visibility.Visible)
            {
                // A smaller viewbox shows less of the clock in the same ellipse and so magnifies
                // more. Its width moves by 2 and stays roughly between 10 and 100.
                VisualBrush b = (VisualBrush)magnifierEllipse.Fill;
                Rect viewbox = b.Viewbox;
                double width = viewbox.Width;
                if (e.Delta > 0)//scroll up
                {
                    if (width < 100)
                    {
                        width += 2;
                    }
                }
                else//scroll down
                {
                    if (width > 10)
                    {
                        width -= 2;
                    }
                }

                viewbox.Width = width;
                viewbox.Height = width;
                b.Viewbox = viewbox;
                InitializeMagnifier(e.MouseDevice.GetPosition(_clockCanvas));
            }
        }

        /// <summary>
        /// Leaving the window ends any drag so the clock does not jump on return.
        /// </summary>
        private void Window_MouseLeave(object sender, MouseEventArgs e)
        {
            if (!Animated)
            {
                startLoc = null;
                SetCursor();
            }
        }

        /// <summary>
        /// Keys are ignored during a drag and while the magnifier is shown.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (!Animated)
            {
                if (startLoc != null)
                    return;
                if (_magnifierCanvas.Visibility == Visibility.Visible)
                    return;
                // Tab shows the magnifier only with the plain arrow cursor, that is with neither
                // LeftCtrl nor LeftShift held.
                if (Keyboard.IsKeyDown(Key.Tab) && Cursor == Cursors.Arrow)
                {
                    InitializeMagnifier(Mouse.GetPosition(_clockCanvas));
                    _magnifierCanvas.Visibility = Visibility.Visible;
                }
                else
                {
                    SetCursor();
                }
            }
        }

        /// <summary>
        /// LeftCtrl alone selects fading and LeftShift selects zooming, even with LeftCtrl;
        /// anything else gives the arrow.
        /// </summary>
        private void SetCursor()
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && Keyboard.IsKeyUp(Key.LeftShift))
            {
                Cursor = magicWandCur;
            }
            else if (Keyboard.IsKeyDown(Key.LeftShift))
            {
                Cursor = zoomInOutCur;
            }
            else
            {
                Cursor = Cursors.Arrow;
            }
        }

        private void Window_KeyUp(object sender, KeyEventArgs e)
        {
            if (!Animated)
            {
                if (startLoc != null)
                    return;

                // Releasing Tab hides the magnifier; other key releases refresh the cursor.
                if (!Keyboard.IsKeyDown(Key.Tab) && _magnifierCanvas.Visibility == Visibility.Visible)
                {
                    _magnifierCanvas.Visibility = Visibility.Hidden;
                }
                else
                {
                    SetCursor();
                }
            }
        }

        public int GetCurrentTotalCpuUsage()
        {
            return (int)Math.Round(cpuCounterTotal.NextValue());
        }

        /// <summary>
        /// The process counter adds up all cores, so dividing by the core count gives a share of
        /// the whole machine. 150 on 4 cores is 37.5, which Math.Round's to-even rule makes 38.
        /// </summary>
        public int GetCurrentAppCpuUsage()
        {
            return (int)Math.Round(cpuCounterApp.NextValue() / Environment.ProcessorCount);
        }

        /// <summary>
        /// Every 2 s, starting one interval after it is started, rebuilds both texts and hands them
        /// uppercased to the clock.
        /// </summary>
        private void StartTextService()
        {
            DispatcherTimer timer = new DispatcherTimer(TimeSpan.FromMilliseconds(2000),
                DispatcherPriority.Render,
                delegate(object s, EventArgs e)
                {
                    if (loaded)
                    {
                        string top = TopText;
                        top = top == null ? string.Empty : top;
                        string bottom = BottomText;
                        bottom = bottom == null ? string.Empty : bottom;

                        // A counter is sampled only if its placeholder appears in either text;
                        // otherwise the cached string from an earlier tick is used.
                        if (cpuSrcRegex.IsMatch(top) || cpuSrcRegex.IsMatch(bottom))
                        {
                            // Right-aligned to width 3, so 7 becomes "  7%" and the text width
                            // does not change.
                            cpuSrc = string.Format("{0,3}%", GetCurrentAppCpuUsage());
                        }

                        if (cpuTotalRegex.IsMatch(top) || cpuTotalRegex.IsMatch(bottom))
                        {
                            cpuTotal = string.Format("{0,3}%", GetCurrentTotalCpuUsage());
                        }

                        // Dates follow the current culture and are read at each tick.
                        if (!string.IsNullOrEmpty(top) && !string.IsNullOrEmpty(top.Trim()))
                        {
                            top = cpuSrcRegex.Replace(top, cpuSrc);
                            top = cpuTotalRegex.Replace(top, cpuTotal);
                            top = dateShortRegex.Replace(top, DateTime.Now.ToShortDateString());
                            top = dateLongRegex.Replace(top, DateTime.Now.ToLongDateString());
                        }

                        if (!string.IsNullOrEmpty(bottom) && !string.IsNullOrEmpty(bottom.Trim()))
                        {
                            bottom = cpuSrcRegex.Replace(bottom, cpuSrc);
                            bottom = cpuTotalRegex.Replace(bottom, cpuTotal);
                            bottom = dateShortRegex.Replace(bottom, DateTime.Now.ToShortDateString());
                            bottom = dateLongRegex.Replace(bottom, DateTime.Now.ToLongDateString());
                        }

                        // Both texts are centred in the width of the longer one, at least 16. "CPU
                        // 7%" (8 characters) next to an empty bottom gets 4 spaces each side to
                        // reach 16. An odd difference loses one character: 9 characters give 15.
                        int max = Math.Max(top.Trim().Length, bottom.Trim().Length);
                        if (!string.IsNullOrEmpty(top) && !string.IsNullOrEmpty(top.Trim()))
                        {
                            int middle = (Math.Max(16, max) - top.Trim().Length) / 2;
                            if (middle > 0)
                            {
                                // The padded lengths are taken from the trimmed length, so
                                // surrounding whitespace in the setting adds no padding.
                                top = top.Trim().PadLeft(top.Trim().Length + middle).PadRight(top.Trim().Length + 2 * middle);
                            }
                        }

                        if (!string.IsNullOrEmpty(bottom) && !string.IsNullOrEmpty(bottom.Trim()))
                        {
                            int middle = (Math.Max(16, max) - bottom.Trim().Length) / 2;
                            if (middle > 0)
                            {
                                bottom = bottom.Trim().PadLeft(bottom.Trim().Length + middle).PadRight(bottom.Trim().Length + 2 * middle);
                            }
                        }
                        _clock.ClockViewModel.TopText = top.ToUpper();
                        _clock.ClockViewModel.BottomText = bottom.ToUpper();
                    }
                },
                this.Dispatcher);
            timer.Start();
        }

        /// <summary>
        /// Sets up once the page is loaded: fixes bounds, places the clock, primes the counters,
        /// applies the settings, then starts the timers.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Without bounds from the constructor, the parent window's size is used, or the page's
            // host window size if the parent is not a Window.
            if (bounds.IsEmpty)
            {
                Window w = Parent as Window;
                if (w != null)
                {
                    bounds = new System.Drawing.RectangleF(0, 0, (float)w.Width, (float)w.Height);
                }
                else
                {
                    bounds = new System.Drawing.RectangleF(0, 0, (float)WindowWidth, (float)WindowHeight);
                }
            }

            if (Animated)
            {
                // For 1920x1080 this is atan(1080/1920) ≈ 0.51 rad.
                maxAlpha = Math.Atan(Math.Min((double)bounds.Height, (double)bounds.Width) / Math.Max((double)bounds.Height, (double)bounds.Width));

                _clockMove.X = bounds.Width / 2.0 - 35;
                _clockMove.Y = bounds.Height / 2.0 - 35;

                // Scale zero hides the clock until StartAnimation grows it.
                _clockScale.ScaleX = 0;
                _clockScale.ScaleY = 0;
            }
            else
            {
                clockRect = SwissRailwayClock.Properties.Settings.Default.ClockRect;
                // Deflating by 49% on each side leaves the middle 2% of the saved square; 114
                // units wide gives about 2.3.
                System.Drawing.RectangleF centre = System.Drawing.RectangleF.Inflate(clockRect, -clockRect.Width * 0.49f, -clockRect.Height * 0.49f);
                // An empty saved square, or one whose middle lies outside the bounds, puts the
                // clock back in the centre and saves that offset; the saved scale is still used.
                if (centre.IsEmpty || !bounds.IntersectsWith(centre))
                {
                    SwissRailwayClock.Properties.Settings.Default.Left = bounds.Width / 2 - 35;
                    SwissRailwayClock.Properties.Settings.Default.Top = bounds.Height / 2 - 35;
                    SwissRailwayClock.Properties.Settings.Default.Save();
                }

                _clockMove.X = SwissRailwayClock.Properties.Settings.Default.Left;
                _clockMove.Y = SwissRailwayClock.Properties.Settings.Default.Top;
                _clockScale.ScaleX = SwissRailwayClock.Properties.Settings.Default.Scale;
                _clockScale.ScaleY = SwissRailwayClock.Properties.Settings.Default.Scale;
            }

            // The first NextValue of a performance counter returns 0, so these calls make the
            // first tick report a real reading.
            GetCurrentAppCpuUsage();
            GetCurrentTotalCpuUsage();

            _clock.ClockViewModel.Clock3D = false;
            _clock.ClockViewModel.Sound = false;
            if (SwissRailwayClock.Properties.Settings.Default.Clock3D)
            {
                _clock.ClockViewModel.Clock3D = true;
            }
            if (SwissRailwayClock.Properties.Settings.Default.Sound)
            {
                _clock.ClockViewModel.Sound = true;
            }

            // Set only after placement, so timers and animations that check it never run on an
            // unplaced clock.
            loaded = true;
            if (Animated)
            {
                StartAnimation();
            }
            StartTextService();
        }

        /// <summary>
        /// Saves only in interactive mode; ScaleX stands for both axes, and the square is rounded
        /// to whole units for the setting.
        /// </summary>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            if (!Animated)
            {
                SwissRailwayClock.Properties.Settings.Default.Scale = _clockScale.ScaleX;
                SwissRailwayClock.Properties.Settings.Default.Left = _clockMove.X;
                SwissRailwayClock.Properties.Settings.Default.Top = _clockMove.Y;
                SwissRailwayClock.Properties.Settings.Default.ClockRect = System.Drawing.Rectangle.Round(clockRect);
                SwissRailwayClock.Properties.Settings.Default.Save();
            }
        }
    }
}
