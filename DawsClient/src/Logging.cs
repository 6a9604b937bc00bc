using log4net;

namespace DawsClient
{
  /// <summary>
  /// Gives the logger that the hosting program's log4net configuration sets up.
  /// </summary>
  public static class Logging
  {
    public static ILog GetWinServiceLogger()
    {
      return LogManager.GetLogger("WinServiceLogger");
    }
  }
}
