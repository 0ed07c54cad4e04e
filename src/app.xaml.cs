using System.Windows;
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
  }
}
