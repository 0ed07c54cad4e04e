/*
 * The program's user-scoped settings, kept per user by the .NET settings provider.
 */
namespace SwissRailwayClock.Properties
{
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        /// <summary>
        /// One wrapped instance is created when the type is first used. Synchronized makes its
        /// members lock, so threads can share Default.
        /// </summary>
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// Every instance, Default included, hooks its own save handler. Changing a value alone
        /// leaves the registry untouched; only Save rewrites the Run values.
        /// </summary>
        public Settings()
        {
            // The load-at-startup registration follows the settings as they are saved.
            this.SettingsSaving += delegate
            {
                // Both flags are read at save time and always applied together, so a flag turned
                // off deletes its Run value rather than leaving a stale one.
                global::SwissRailwayClock.Setting.LoadAtStartup.Apply(this.LoadAtStartupDesktop, this.LoadAtStartupTray);
            };
        }

        /// <summary>
        /// A missing setting defaults to an empty string, not null, so the texts can be bound
        /// without a null check.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TopText
        {
            get { return ((string)(this["TopText"])); }
            set { this["TopText"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string BottomText
        {
            get { return ((string)(this["BottomText"])); }
            set { this["BottomText"] = value; }
        }

        /// <summary>
        /// The string "False" is converted to a bool when the setting is first read.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Clock3D
        {
            get { return ((bool)(this["Clock3D"])); }
            set { this["Clock3D"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool Sound
        {
            get { return ((bool)(this["Sound"])); }
            set { this["Sound"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MultipleScreensAsOne
        {
            get { return ((bool)(this["MultipleScreensAsOne"])); }
            set { this["MultipleScreensAsOne"] = value; }
        }

        /// <summary>
        /// This flag and LoadAtStartupTray are the two values that saving passes to
        /// LoadAtStartup.Apply.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LoadAtStartupDesktop
        {
            get { return ((bool)(this["LoadAtStartupDesktop"])); }
            set { this["LoadAtStartupDesktop"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool LoadAtStartupTray
        {
            get { return ((bool)(this["LoadAtStartupTray"])); }
            set { this["LoadAtStartupTray"] = value; }
        }

        /// <summary>
        /// Left and Top both start at 0 until a position is saved.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Left
        {
            get { return ((double)(this["Left"])); }
            set { this["Left"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0")]
        public double Top
        {
            get { return ((double)(this["Top"])); }
            set { this["Top"] = value; }
        }

        /// <summary>
        /// Scale defaults to 1.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1")]
        public double Scale
        {
            get { return ((double)(this["Scale"])); }
            set { this["Scale"] = value; }
        }

        /// <summary>
        /// The Rectangle type converter reads the default "0, 0, 0, 0" as X, Y, width and height,
        /// giving an empty rectangle at the origin.
        /// </summary>
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("0, 0, 0, 0")]
        public global::System.Drawing.Rectangle ClockRect
        {
            get { return ((global::System.Drawing.Rectangle)(this["ClockRect"])); }
            set { this["ClockRect"] = value; }
        }
    }
}
