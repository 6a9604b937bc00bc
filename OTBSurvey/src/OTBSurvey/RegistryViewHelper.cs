using System;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Globalization;
using System.Runtime.InteropServices;

namespace OTBSurvey
{
    /// <summary>
    /// Opens a registry key in an explicit 32- or 64-bit view through RegOpenKeyEx.
    /// </summary>
    public class RegistryViewHelper
    {
        /// <summary>
        /// Enables a 32-bit application to select either 32-bit or 64-bit view from the registry
        /// </summary>
        public enum RegistryView
        {
            Registry64 = 0,
            Registry32 = 0x01,
        }

        [System.Flags]
        private enum KeyAccess : uint
        {
            /// <summary>
            /// KeyRead and KeyWrite are the standard KEY_READ and KEY_WRITE access masks.
            /// </summary>
            KeyRead = 131097,
            KeyWrite = 131078,
            KeyWow6464Key = 0x0100,
            KeyWow6432Key = 0x0200
        }

        [DllImport("Advapi32.dll", SetLastError = true)]
        static extern int RegOpenKeyEx(UIntPtr hkey, string lpSubKey, uint ulOptions, KeyAccess samDesired, ref System.IntPtr phkResult);

        /// <summary>
        /// Retrieves the desired RegistryKey
        /// </summary>
        /// <param name="keyName">registry key name with path</param>
        /// <param name="view">which view of the registry</param>
        /// <param name="isWritable">open as writable key</param>
        /// <returns>requested RegistryKey object</returns>
        public static RegistryKey GetKeyFromKeyName(string keyName, RegistryView view, bool isWritable)
        {
            if (keyName == null)
            {
                return null;
            }

            // The text before the first backslash is the hive name, matched without regard to
            // case.
            int separatorIndex = keyName.IndexOf('\\');
            string hiveName = ((separatorIndex != -1) ? keyName.Substring(0, separatorIndex).ToUpper(CultureInfo.InvariantCulture) : keyName.ToUpper(CultureInfo.InvariantCulture));

            UIntPtr hkey = UIntPtr.Zero;

            switch (hiveName)
            {
                case "HKEY_CURRENT_USER":
                    hkey = (UIntPtr)0x80000001;
                    break;
                case "HKEY_LOCAL_MACHINE":
                    hkey = (UIntPtr)0x80000002;
                    break;
                case "HKEY_CLASSES_ROOT":
                    hkey = (UIntPtr)0x80000000;
                    break;
                case "HKEY_USERS":
                    hkey = (UIntPtr)0x80000003;
                    break;
                case "HKEY_PERFORMANCE_DATA":
                    hkey = (UIntPtr)0x80000004;
                    break;
                case "HKEY_CURRENT_CONFIG":
                    hkey = (UIntPtr)0x80000005;
                    break;
                case "HKEY_DYN_DATA":
                    hkey = (UIntPtr)0x80000006;
                    break;
            }

            // Unknown hive names give null.
            if (hkey == UIntPtr.Zero) return null;

            // A bare hive name with no subkey path gives null, and so does a path ending right
            // after the backslash, which would reach RegOpenKeyEx as an empty path.
            if (separatorIndex == -1 || separatorIndex == keyName.Length - 1)
            {
                return null;
            }

            string path = keyName.Substring(separatorIndex + 1, keyName.Length - separatorIndex - 1);

            // The view flag is combined with the access mask; for example KeyRead with Registry32
            // gives 131097 | 0x200.
            KeyAccess access = (KeyAccess)((uint)(isWritable ? KeyAccess.KeyWrite : KeyAccess.KeyRead)
                | ((view == RegistryView.Registry32) ? (uint)KeyAccess.KeyWow6432Key : (uint)KeyAccess.KeyWow6464Key));

            System.IntPtr subKey = System.IntPtr.Zero;

            int status = RegOpenKeyEx(hkey, path, 0, access, ref subKey);

            if (status == 0)
            {
                // Actual open key with our own handle
                return RegistryKey.FromHandle(new SafeRegistryHandle(subKey, true));
            }

            return null;
        }
    }
}
