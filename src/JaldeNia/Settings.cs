/*
 * Stores each launcher setting as a string value under one key in HKEY_CURRENT_USER, with no copy
 * in memory: every property get reads the registry and every set writes it at once. Values are
 * written with ToString and parsed back by Read<T>. Read<T> returns the property's default when a
 * value is missing or cannot be parsed. ReadValue and WriteValue are also used by the account and
 * history classes to keep their JSON in the same key.
 */
using System;
using Microsoft.Win32;

namespace JaldeNia
{
    /// <summary>
    /// The launcher's own settings. Each property is a value of the registry key that
    /// Games.SaveToRegistry writes, so a value set survives a restart.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Stored by member name, e.g. "en". Renaming a member makes values already stored fail to
        /// parse, and they then read as ru.
        /// </summary>
        public enum Language : byte { ru, en, cn, ko }

        /// <summary>What the launcher window does when a game starts.</summary>
        public enum AppState : byte { Nothing, Minimize, Close }

        public static readonly string ApiLauncherKey = launcher.Properties.Settings.Default.ApiLauncherKey;
        public static readonly string ApiSecretKey = launcher.Properties.Settings.Default.ApiSecretKey;

        /// <summary>
        /// The one key under which all settings and the stored lists live.
        /// </summary>
        private const string RegistryPath = @"SOFTWARE\ValhallaLauncher";
        private static readonly Settings instance = new Settings();

        public static Settings Instance()
        {
            return instance;
        }

        /// <summary>Reads a value of the launcher's registry key, or def when it is absent.</summary>
        internal static string ReadValue(string name, string def)
        {
            // CreateSubKey opens the key and creates it if it is absent, so even a read can create
            // it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                // A value stored with another registry type comes back as its ToString text.
                return key.GetValue(name, def).ToString();
            }
        }

        internal static void WriteValue(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistryPath))
            {
                // Because the value is a string, it is stored as REG_SZ.
                key.SetValue(name, value);
            }
        }

        private static T Read<T>(string name, T def)
        {
            try
            {
                // The default's own text doubles as the fallback. For bool that text is "False",
                // which ChangeType parses back.
                string value = ReadValue(name, def.ToString());
                // Enums parse by name, case-sensitively; other types go through ChangeType. For
                // example, "60" becomes short 60, while "70000" overflows a short and throws.
                return (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), value) : Convert.ChangeType(value, typeof(T)));
            }
            catch (Exception ex)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex, name);
                // Any failure in the read or the parse is logged and yields the default, so a bad
                // stored value does not stop the property read.
                return def;
            }
        }

        public bool AutoLogin { get => Read(nameof(AutoLogin), false); set => WriteValue(nameof(AutoLogin), value.ToString()); }
        public Language Lang { get => Read(nameof(Lang), Language.ru); set => WriteValue(nameof(Lang), value.ToString()); }
        public bool StartWithWindows { get => Read(nameof(StartWithWindows), false); set => WriteValue(nameof(StartWithWindows), value.ToString()); }
        public bool StartWithWindowsTray { get => Read(nameof(StartWithWindowsTray), false); set => WriteValue(nameof(StartWithWindowsTray), value.ToString()); }
        public bool MinimizeAtClose { get => Read(nameof(MinimizeAtClose), false); set => WriteValue(nameof(MinimizeAtClose), value.ToString()); }
        public AppState GameStartAction { get => Read(nameof(GameStartAction), AppState.Nothing); set => WriteValue(nameof(GameStartAction), value.ToString()); }
        /// <summary>
        /// The default is computed on each read from the running program's folder. A null set is
        /// stored as "".
        /// </summary>
        public string DefaultInstallPath { get => Read(nameof(DefaultInstallPath), AppDomain.CurrentDomain.BaseDirectory + "games"); set => WriteValue(nameof(DefaultInstallPath), value ?? ""); }
        /// <summary>
        /// Stored as text. A value outside short's range, or one that is not a number, reads back
        /// as 4.
        /// </summary>
        public short MaxDownloadThreads { get => Read(nameof(MaxDownloadThreads), (short)4); set => WriteValue(nameof(MaxDownloadThreads), value.ToString()); }
        public bool AutoUpdate { get => Read(nameof(AutoUpdate), true); set => WriteValue(nameof(AutoUpdate), value.ToString()); }
        public short ClientAutoUpdaterInterval { get => Read(nameof(ClientAutoUpdaterInterval), (short)60); set => WriteValue(nameof(ClientAutoUpdaterInterval), value.ToString()); }
        public bool IsEnabledLogs { get => Read(nameof(IsEnabledLogs), false); set => WriteValue(nameof(IsEnabledLogs), value.ToString()); }
        public bool IsGameAutoLogin { get => Read(nameof(IsGameAutoLogin), false); set => WriteValue(nameof(IsGameAutoLogin), value.ToString()); }
        public bool IsShowLocalGameAccountsScreen { get => Read(nameof(IsShowLocalGameAccountsScreen), false); set => WriteValue(nameof(IsShowLocalGameAccountsScreen), value.ToString()); }
        public Games.GameType SelectedGame { get => Read(nameof(SelectedGame), Games.GameType.l2rOld); set => WriteValue(nameof(SelectedGame), value.ToString()); }
        /// <summary>
        /// The string setters store null as "", so these properties read back "" and not null.
        /// </summary>
        public string UserAccountActivation { get => Read(nameof(UserAccountActivation), ""); set => WriteValue(nameof(UserAccountActivation), value ?? ""); }
        public string SelectedProxy { get => Read(nameof(SelectedProxy), ""); set => WriteValue(nameof(SelectedProxy), value ?? ""); }
        public string NotificationUniqueIds { get => Read(nameof(NotificationUniqueIds), ""); set => WriteValue(nameof(NotificationUniqueIds), value ?? ""); }
    }
}
