/*
 * Registers the program to start at logon, under HKCU\Software\Microsoft\Windows\CurrentVersion\Run:
 * as the desktop clock (the quoted path of the program) and as the tray clock (the same with the
 * /tray switch). A choice that is off removes its value.
 */
using System.Reflection;
using Microsoft.Win32;

namespace SwissRailwayClock.Setting
{
    public static class LoadAtStartup
    {
        public const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        public const string DesktopValue = "SwissRailwayClock";
        public const string TrayValue = "SwissRailwayClockTray";

        public static void Apply(bool desktop, bool tray)
        {
            string command = "\"" + Assembly.GetExecutingAssembly().Location + "\"";
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                Set(run, DesktopValue, desktop, command);
                Set(run, TrayValue, tray, command + " /tray");
            }
        }

        private static void Set(RegistryKey run, string name, bool on, string command)
        {
            if (on)
            {
                run.SetValue(name, command);
            }
            else
            {
                run.DeleteValue(name, false);
            }
        }
    }
}
