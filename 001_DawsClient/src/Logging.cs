using log4net;

namespace DawsClient
{
  /// <summary>
  /// Gives the logger that the hosting program's log4net configuration sets up.
  /// </summary>
  public static class Logging
  {
    public const string WinServiceLoggerName = "WinServiceLogger";

    public static ILog GetWinServiceLogger()
    {
      return LogManager.GetLogger(WinServiceLoggerName);
    }
  }
}
