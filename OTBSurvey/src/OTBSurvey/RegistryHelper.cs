/*
 * Stores application settings as named values under one fixed subkey of HKEY_LOCAL_MACHINE, and
 * also offers general registry lookups and two checks of Windows setup state. The setting readers
 * and writers each call EnsureDefaultSubKeyExists first, so the subkey is created on demand.
 * Errors are logged and swallowed, so callers get a default or null instead of an exception.
 * Integer settings are stored as DWORD values and dates as yyyyMMdd strings. GetValue(string,
 * string) resolves a full key path through RegistryViewHelper, trying the 64-bit view before the
 * 32-bit view.
 */
using System;
using log4net;
using Microsoft.Win32;

namespace OTBSurvey
{
    public class RegistryHelper
    {
        // required values below are used by the wrapper functions in this class and should not be removed.
        private static readonly RegistryKey DefaultBaseKey = Microsoft.Win32.Registry.LocalMachine;
        /// <summary>
        /// The subkey path is built from two fixed name parts under SOFTWARE, and every setting
        /// method reads and writes this one location.
        /// </summary>
        private static readonly string DefaultSubKey = string.Format("SOFTWARE\\{0}\\{1}", "Torritix", "Torritix Customer Connect");

        private static readonly ILog Log = DawsClient.Logging.GetWinServiceLogger();

        /// <summary>
        /// Tries a read-only open first, so an account without write access succeeds when the key
        /// already exists. The key is opened writable and created only when it is missing. A
        /// failure is logged with the current user name, because write access under HKLM depends on
        /// the account.
        /// </summary>
        private static void EnsureDefaultSubKeyExists()
        {
            try
            {
                using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey))
                {
                    if (key != null)
                        return;
                }

                using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
                {
                    if (key == null)
                        DefaultBaseKey.CreateSubKey(DefaultSubKey)?.Dispose();
                }
            }
            catch (Exception ex)
            {
                string msg = string.Format("Error ensuring that default registry settings key exists: {0} (user: {1})", ex.Message, Environment.UserName);
                Log.Error(msg, ex);
            }
        }

        /// <summary>
        /// Returns true only when the value is present. Unlike the getters, this does not create
        /// the subkey.
        /// </summary>
        public static bool SettingExists(string settingName)
        {
            return ValueExists(DefaultBaseKey, DefaultSubKey, settingName);
        }

        /// <summary>
        /// If the subkey could not be created, key is null and SetValue throws
        /// NullReferenceException inside the try, where it is logged and the value is not saved.
        /// </summary>
        public static void SaveSetting(string settingName, int settingValue)
        {
            EnsureDefaultSubKeyExists();

            using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
            {
                try
                {
                    key.SetValue(settingName, settingValue, RegistryValueKind.DWord);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error saving setting: {0} {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        public static void SaveSetting(string settingName, DateTime settingValue)
        {
            EnsureDefaultSubKeyExists();

            using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey, true))
            {
                try
                {
                    // Only the date part is kept, as eight digits, so the time of day is lost.
                    key.SetValue(settingName, settingValue.ToString("yyyyMMdd"), RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error saving setting: {0} {1}", ex.Message, ex.StackTrace);
                }
            }
        }

        /// <summary>
        /// Returns the default when the key or the value is missing, and a null default becomes "".
        /// A value stored as a DWORD makes the string cast throw; that is logged and the default is
        /// returned.
        /// </summary>
        public static string GetSetting(string settingName, string defaultValue)
        {
            EnsureDefaultSubKeyExists();
            if (defaultValue == null) defaultValue = "";

            using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    if (key != null)
                    {
                        string value = (string)key.GetValue(settingName);
                        if (value != null)
                            return value;
                    }
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error retrieving setting '{0}': {1}", settingName, ex);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// GetValue substitutes the default for a missing value. A value stored as a string makes
        /// the int cast throw; that is logged and the default is returned.
        /// </summary>
        public static int GetSetting(string settingName, int defaultValue)
        {
            EnsureDefaultSubKeyExists();

            using (var key = DefaultBaseKey.OpenSubKey(DefaultSubKey))
            {
                try
                {
                    if (key != null)
                        return (int)key.GetValue(settingName, defaultValue);
                }
                catch (Exception ex)
                {
                    Log.ErrorFormat("Error retrieving setting '{0}': {1}", settingName, ex);
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// A general lookup that creates nothing. It returns null when the key or the value is
        /// missing, or when reading fails.
        /// </summary>
        public static object GetValue(RegistryKey baseKey, string subKey, string valueName)
        {
            using (var key = baseKey.OpenSubKey(subKey))
            {
                try
                {
                    if (key != null)
                        return key.GetValue(valueName);
                }
                catch (Exception ex)
                {
                    Log.Error("Error retrieving registry value.", ex);
                }
            }

            return null;
        }

        public static object GetValue(string key, string valueName)
        {
            try
            {
                // The key name is a full path that includes the hive. The 64-bit view is tried
                // first, so a value present in both views comes from the 64-bit one.
                RegistryKey subKey = RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry64, false);
                if (subKey == null)
                    subKey = RegistryViewHelper.GetKeyFromKeyName(key, RegistryViewHelper.RegistryView.Registry32, false);

                if (subKey != null)
                {
                    using (subKey)
                    {
                        return subKey.GetValue(valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error retrieving registry value.", ex);
            }

            return null;
        }

        /// <summary>
        /// Unlike GetValue, this has no try block, so registry errors reach the caller.
        /// </summary>
        public static bool ValueExists(RegistryKey baseKey, string subKey, string valueName)
        {
            using (var key = baseKey.OpenSubKey(subKey))
            {
                if (key != null)
                {
                    if (key.GetValue(valueName) != null)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns false only when ImageState is exactly IMAGE_STATE_COMPLETE. A missing value, or
        /// any other state string, counts as audit mode.
        /// </summary>
        public static bool SystemIsInAuditMode()
        {
            object ret = GetValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Setup\State", "ImageState");
            if (ret == null)
            {
                return true;
            }
            else
            {
                string stateStr = (string)ret;
                if (stateStr != "IMAGE_STATE_COMPLETE")
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when OOBEInProgress holds the integer 1. A missing value or 0 gives
        /// false.
        /// </summary>
        public static bool SystemOobeIsInProgress()
        {
            object ret = GetValue(Registry.LocalMachine, @"SYSTEM\Setup", "OOBEInProgress");
            if (ret != null)
            {
                int stateInt = (int)ret;
                if (stateInt == 0x1)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
