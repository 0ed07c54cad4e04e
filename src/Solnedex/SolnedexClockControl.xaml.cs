/*
 * Hosts a clock control whose view model becomes the data context, and on every WPF render frame
 * while loaded passes that view model to its own renderer so the hands are redrawn each frame.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Media.Effects;
using SwissRailwayClock.Contracts;
using SwissRailwayClock.Common;

namespace SwissRailwayClock.Solnedex
{
  /// <summary>
  /// Interaction logic for SolnedexClockControl.xaml
  /// </summary>
  public partial class SolnedexClockControl : UserControl, IClock
  {
    private IClockViewModel _ClockViewModel;
    public IClockViewModel ClockViewModel
    { get { return _ClockViewModel; } set { _ClockViewModel = value; } }
  
    public SolnedexClockControl()
    {
      InitializeComponent();
      ClockViewModel = new SolnedexClockViewModel();
      DataContext = ClockViewModel;
      // The static Rendering event holds this handler only while the control is loaded, so a
      // removed control stops redrawing and can be freed.
      Loaded += delegate { CompositionTarget.Rendering += BeforeRender; };
      Unloaded += delegate { CompositionTarget.Rendering -= BeforeRender; };
    }
    
    void BeforeRender(object sender, EventArgs e)
    {
      ClockViewModel.Renderer.OnRendering(ClockViewModel); 
    }
  }
}
