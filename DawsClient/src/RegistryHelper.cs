using Microsoft.Win32;

namespace DawsClient
{
  /// <summary>
  /// Reads the product's settings key and other registry values.
  /// </summary>
  internal static class RegistryHelper
  {
    private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect";

    /// <summary>
    /// A missing key or value, or one of another kind, gives the default.
    /// </summary>
    public static T GetSetting<T>(string settingName, T defaultValue)
    {
      return GetValue(SettingsKey, settingName) is T value ? value : defaultValue;
    }

    /// <summary>
    /// Takes a full key name including the hive; a missing key or value, or any failure, gives null.
    /// </summary>
    public static object GetValue(string fullKeyName, string valueName)
    {
      try
      {
        return Registry.GetValue(fullKeyName, valueName, null);
      }
      catch
      {
        return null;
      }
    }
  }
}
