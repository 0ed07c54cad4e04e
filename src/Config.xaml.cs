/*
 * Code behind the settings window. Its buttons save Properties.Settings.Default and close, close
 * without saving, reload the saved values and close, or shut down the application. Both button
 * rows are public so that the code opening the window can choose which row to show. On load the
 * window shows the multi-screen option only when there is more than one screen, and it fills in
 * the assembly version.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Windows.Resources;
using SwissRailwayClock;

namespace SwissRailwayClock
{
    /// <summary>
    /// Interaction logic for Config.xaml
    /// </summary>
    public partial class Config : Window
    {
        public Config()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {            
            Properties.Settings.Default.Save();
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Unlike btnCancel2_Click, this does not reload, so it leaves Settings.Default as it
            // is in memory.
            this.Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            Properties.Settings.Default.Save();
            this.Close();
        }

        private void btnQuit_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Application.Current.Shutdown();
        }

        private void btnCancel2_Click(object sender, RoutedEventArgs e)
        {
            // Reload discards unsaved in-memory values and restores the last saved ones before
            // closing.
            Properties.Settings.Default.Reload();
            this.Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Screen.AllScreens from Windows Forms gives one entry per display.
            MultipleScreensAsOne.Visibility = System.Windows.Forms.Screen.AllScreens.Length > 1 ? Visibility.Visible : Visibility.Collapsed;

            _version.Text = string.Format("Version {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }
    }
}
