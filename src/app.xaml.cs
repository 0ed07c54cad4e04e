using System;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using SwissRailwayClock.Common;
using SwissRailwayClock.Solnedex;
using SwissRailwayClock.Setting;

namespace SwissRailwayClock
{
  /// <summary>
  /// Interaction logic for App.xaml
  /// </summary>
  public partial class App : Application
  {
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
      public int Left, Top, Right, Bottom;
      public int Width() { return Right - Left; }
      public int Height() { return Bottom - Top; }
    }

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

    const int WS_CHILD = 0x40000000, WS_VISIBLE = 0x10000000;

    /// <summary>
    /// The first argument picks the mode, in the forms Windows uses for screensavers: /s, /p 1234,
    /// /c and /c:1234; /tray is the tray clock, and none the desktop clock.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);
      // Every clock control's view model takes its renderer from this container.
      CompositionHost.Initialize(new AssemblyCatalog(typeof(App).Assembly));

      string mode = e.Args.Length > 0 ? e.Args[0].ToLowerInvariant() : string.Empty;
      if (mode == "/tray") StartTray();
      else if (mode.StartsWith("/s")) StartScreenSaver();
      else if (mode.StartsWith("/p")) StartPreview(new IntPtr(long.Parse(e.Args[1])));
      else if (mode.StartsWith("/c")) ShowConfig(true);
      else StartDesktop();
    }

    private void StartDesktop()
    {
      System.Drawing.Rectangle r = SwissRailwayClock.Properties.Settings.Default.MultipleScreensAsOne
        ? System.Windows.Forms.SystemInformation.VirtualScreen : System.Windows.Forms.Screen.PrimaryScreen.Bounds;
      Window w = NewWindow(r);
      w.AllowsTransparency = true;
      w.Background = Brushes.Transparent;
      SolnedexClockPage page = new SolnedexClockPage(new System.Drawing.RectangleF(0, 0, r.Width, r.Height));
      w.Content = page;
      page.Animated = false;
      w.MouseDoubleClick += delegate { ShowConfig(false); };
      w.Show();
    }

    private void StartScreenSaver()
    {
      System.Drawing.Rectangle[] screens = SwissRailwayClock.Properties.Settings.Default.MultipleScreensAsOne
        ? new[] { System.Windows.Forms.SystemInformation.VirtualScreen }
        : System.Windows.Forms.Screen.AllScreens.Select(s => s.Bounds).ToArray();
      foreach (System.Drawing.Rectangle r in screens)
      {
        Window w = NewWindow(r);
        w.Background = Brushes.Black;
        w.Topmost = true;
        SolnedexClockPage page = new SolnedexClockPage(new System.Drawing.RectangleF(0, 0, r.Width, r.Height));
        w.Content = page;
        page.Animated = true;
        // The first move comes right after the window shows; only a move beyond a few pixels
        // from there ends the screensaver.
        Point? start = null;
        w.MouseMove += delegate(object s, System.Windows.Input.MouseEventArgs e)
        {
          Point p = e.GetPosition(w);
          if (start == null) start = p;
          else if ((p - start.Value).Length > 4) Shutdown();
        };
        w.MouseDown += delegate { Shutdown(); };
        w.KeyDown += delegate { Shutdown(); };
        w.Show();
      }
    }

    private void StartPreview(IntPtr parent)
    {
      RECT rect;
      GetWindowRect(parent, out rect);
      HwndSource source = NewChildSource(parent, rect);
      SolnedexClockPage page = new SolnedexClockPage(new System.Drawing.RectangleF(0, 0, rect.Width(), rect.Height()));
      page.Animated = true;
      source.RootVisual = page;
      // The child window goes when the preview window does.
      source.Disposed += delegate { Shutdown(); };
    }

    private void StartTray()
    {
      IntPtr taskBar = FindWindow("Shell_TrayWnd", null);
      IntPtr tray = FindWindowEx(taskBar, IntPtr.Zero, "TrayNotifyWnd", null);
      IntPtr clock = FindWindowEx(tray, IntPtr.Zero, "TrayClockWClass", null);
      RECT rect;
      GetWindowRect(clock, out rect);
      HwndSource source = NewChildSource(clock, rect);
      source.RootVisual = new SolnedexClockPageTray(source, taskBar, tray, clock);
    }

    private void ShowConfig(bool okCancel)
    {
      Config config = new Config();
      config.OKCancel.Visibility = okCancel ? Visibility.Visible : Visibility.Collapsed;
      config.SaveQuitCancel.Visibility = okCancel ? Visibility.Collapsed : Visibility.Visible;
      // Closing the last window, as with /c, ends the program.
      config.Show();
    }

    private static Window NewWindow(System.Drawing.Rectangle r)
    {
      return new Window
      {
        WindowStyle = WindowStyle.None,
        ResizeMode = ResizeMode.NoResize,
        ShowInTaskbar = false,
        Left = r.Left,
        Top = r.Top,
        Width = r.Width,
        Height = r.Height
      };
    }

    private static HwndSource NewChildSource(IntPtr parent, RECT rect)
    {
      HwndSourceParameters p = new HwndSourceParameters("SwissRailwayClock", rect.Width(), rect.Height());
      p.ParentWindow = parent;
      p.WindowStyle = WS_CHILD | WS_VISIBLE;
      return new HwndSource(p);
    }
  }
}
