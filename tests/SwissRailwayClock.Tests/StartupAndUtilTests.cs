/*
 * These tests write real values under the current user's Run key, reading each back with Run, and
 * each test leaves both values removed when it finishes. The last test checks Util.ImpulseResponse
 * against worked values.
 */
using System.Configuration;
using Microsoft.Win32;
using SwissRailwayClock.Setting;
using Xunit;

namespace SwissRailwayClock.Tests
{
    public class StartupAndUtilTests
    {
        [Fact]
        public void LoadAtStartupAddsAndRemovesTheRunValues()
        {
            string program = "\"" + typeof(LoadAtStartup).Assembly.Location + "\"";
            LoadAtStartup.Apply(true, false);
            // Apply always rewrites both values, so switching on one choice removes the other.
            Assert.Equal(program, Run(LoadAtStartup.DesktopValue));
            Assert.Null(Run(LoadAtStartup.TrayValue));

            LoadAtStartup.Apply(false, true);
            Assert.Null(Run(LoadAtStartup.DesktopValue));
            Assert.Equal(program + " /tray", Run(LoadAtStartup.TrayValue));

            LoadAtStartup.Apply(false, false);
            Assert.Null(Run(LoadAtStartup.TrayValue));
        }

        [Fact]
        public void OnlySavingTheSettingsChangesTheRunValues()
        {
            // Settings is internal, so the test reaches Default through reflection.
            ApplicationSettingsBase settings = (ApplicationSettingsBase)typeof(LoadAtStartup).Assembly
                .GetType("SwissRailwayClock.Properties.Settings").GetProperty("Default").GetValue(null);
            LoadAtStartup.Apply(false, false);
            settings["LoadAtStartupTray"] = true;
            Assert.Null(Run(LoadAtStartup.TrayValue));

            // Save raises SettingsSaving, and that handler writes the Run value.
            settings.Save();
            Assert.Equal("\"" + typeof(LoadAtStartup).Assembly.Location + "\" /tray", Run(LoadAtStartup.TrayValue));
            // Saving false again removes the tray value, which leaves the registry as it was.
            settings["LoadAtStartupTray"] = false;
            settings.Save();
        }

        static object Run(string name)
        {
            // Run reads the values without writing them. GetValue returns null for a name that is
            // absent.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(LoadAtStartup.RunKey))
            {
                return run.GetValue(name);
            }
        }

        [Fact]
        public void ImpulseResponseAtHalfThePeriodAndAtItsLimits()
        {
            // With beta 0, the expected value is sin(pi/2)/(pi/2) = 2/pi, checked to six decimal
            // places.
            Assert.Equal(2 / System.Math.PI, Util.ImpulseResponse(0.5, 1, 0), 6);
            // The centre tap, and the point t = T / (2 beta) where the taper is pi/4.
            Assert.Equal(1, Util.ImpulseResponse(0, 1, 0.5), 6);
            Assert.Equal(0.5, Util.ImpulseResponse(0.5, 1, 1), 6);
        }
    }
}
