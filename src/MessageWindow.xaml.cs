/*
 * One shared popup, built and shown by the static constructor, fades messages in and out beside
 * the taskbar. Show stores the text and an opacity step in _dOpacity, and the per-frame handler
 * runs a small state machine on that step. A positive step fades in, then holds one second at full
 * opacity before turning negative. A negative step fades out to zero, and zero with a pending
 * change loads the new text and fades in. Mouse handlers freeze the hold or restart it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Diagnostics;

namespace SwissRailwayClock
{
  /// <summary>
  /// Interaction logic for MessageWindow.xaml
  /// </summary>
  public partial class MessageWindow : Window
  {
    private IntPtr TaskBarWin = IntPtr.Zero;
    private double elapsed = 0;
    private long _frameCounter = 0;
    private long _animCounter = 0;
    private string message = "something very very inexpectable!";
    /// <summary>
    /// Set when a new message waits to be shown, and cleared once its fade-in starts.
    /// </summary>
    private bool change = false;
    /// <summary>
    /// Opacity added per animation step: positive fades in, negative fades out, zero is idle.
    /// </summary>
    private double _dOpacity = 0;
    private Stopwatch _stopwatch = new Stopwatch();
    private Stopwatch _frameStopwatch = new Stopwatch();
    private static MessageWindow _w;
    private bool loaded = false;
    public MessageWindow()
    {
      InitializeComponent();
      CompositionTarget.Rendering += BeforeRender;
    }

    void BeforeRender(object sender, EventArgs e)
    {
      _frameCounter++;
      if (_frameCounter == 1)
      { _frameStopwatch.Start(); }
      elapsed = _frameStopwatch.Elapsed.TotalSeconds;
      long fpsAnim = (long)(_animCounter / (elapsed < 1 ? 1 : elapsed));
      // Skipping frames while the average since the first frame exceeds 30 steps per second keeps
      // a 0.05 fade at about 20 steps, roughly two-thirds of a second.
      if (fpsAnim > 30)
      { 
          return; 
      }
      _animCounter++;
      if (!loaded)
      {
          return;
      }
      lock (this)
      {
        if (_dOpacity > 0)
        {
          if (window.Opacity >= 1.0)
          {
            if (!_stopwatch.IsRunning)
            {
              _stopwatch.Start();
            }
            if (_stopwatch.Elapsed.TotalMilliseconds > 1000)
            {
              _dOpacity = -0.05f;
            }
          }
          else
          {

            App.RECT appBarPosition;
            App.GetWindowRect(TaskBarWin, out appBarPosition);
            System.Drawing.RectangleF screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            // A taskbar wider than 80% of the screen counts as horizontal; on a 1920x1080 screen
            // with the taskbar at top 1040, the window sits 4 units from the right edge and 4
            // above the taskbar.
            if (appBarPosition.Width() > screen.Width * 0.8f)
            {
              if (appBarPosition.Top < (screen.Top + screen.Height * 0.5f))
              {
                Left = screen.Right - ActualWidth - 4;
                Top = appBarPosition.Bottom + 4;
              }
              else
              {
                Left = screen.Right - ActualWidth - 4;
                Top = appBarPosition.Top - ActualHeight - 4;
              }
            }
            else
            {
              // For a vertical taskbar, sit at the bottom of the screen on the side of it facing
              // the centre.
              if (appBarPosition.Left < (screen.Left + screen.Width * 0.5f))
              {
                Left = appBarPosition.Right + 4;
                Top = screen.Bottom - ActualHeight - 4;
              }
              else
              {
                Left = appBarPosition.Left - ActualWidth - 4;
                Top = screen.Bottom - ActualHeight - 4;
              }
            }
            if (change)
            {
              change = false;
            }
          }
        }
        else if (_dOpacity < 0 && window.Opacity > 0)
        {
          if (_stopwatch.IsRunning)
          {
            _stopwatch.Stop();
            _stopwatch.Reset();
          }
        }
        else if (_dOpacity < 0 && window.Opacity <= 0)
        {
          if (_stopwatch.IsRunning)
          {
            _stopwatch.Stop();
            _stopwatch.Reset();
          }
          // The fade-out is done; going idle lets the next frame load a pending message.
          _dOpacity = 0.0;
        }
        else
        {
          if (_stopwatch.IsRunning)
          {
            _stopwatch.Stop();
            _stopwatch.Reset();
          }
          if (change)
          {
            this.Message.Text = message;
            _dOpacity = 0.05f;
          }
        }
        if (((_dOpacity > 0 && window.Opacity < 1)) ||
            ((_dOpacity < 0 && window.Opacity > 0)))
        {
          window.Opacity += _dOpacity;
        }
      }
    }

    private void ShowMessage(string message)
    {
      lock (this)
      {
        // A different message fades the current one out fast, in five steps of 0.2, before the
        // idle branch swaps the text in.
        if (!String.Equals(this.message, message))
        {
          change = true;
          _dOpacity = -0.2f;
        }
        else
        {
          // The same message again re-shows the window, unless a swap is still pending.
          if (!change)
          {
            _dOpacity = 0.05f;
          }
        }
        this.message = message;
      }
    }

    public static void Show(string message)
    {
      _w.ShowMessage(message);
    }
    /// <summary>
    /// Runs once, before the first Show, so _w exists whenever Show uses it.
    /// </summary>
    static MessageWindow()
    {
      _w = new MessageWindow();
      _w.Show();
    }
    private void window_Loaded(object sender, RoutedEventArgs e)
    {
      loaded = true;
      // Finds the taskbar by its Shell_TrayWnd class name; its rectangle is read on each fade-in
      // step.
      TaskBarWin = App.FindWindow("Shell_TrayWnd", string.Empty);
    }

    private void window_MouseEnter(object sender, MouseEventArgs e)
    {
      lock (this)
      {
        if (_stopwatch.IsRunning)
        {
          // Reset stops and zeroes the hold timer, so while hovered the window stays fully opaque
          // without fading.
          _stopwatch.Reset();
        }
        window.Opacity = 1.0;
        _dOpacity = 0f;
      }
    }

    private void window_MouseLeave(object sender, MouseEventArgs e)
    {

      lock (this)
      {
        if (!_stopwatch.IsRunning)
        {
          // A running hold with a positive step makes the frame handler fade out one second after
          // the pointer leaves.
          _stopwatch.Start();
        }
        _dOpacity = 0.05f;
      }
    }

    private void window_MouseMove(object sender, MouseEventArgs e)
    {
      lock (this)
      {
        if (_stopwatch.IsRunning)
        {
          _stopwatch.Reset();
        }
        window.Opacity = 1.0;
        _dOpacity = 0f;
      }
    }
  }
}
