namespace DawsClient
{
  /// <summary>
  /// The kinds of event that DAWS records; DawsLogger sends the member's name as eventTypeName.
  /// </summary>
  public enum EventType
  {
    OtherInformational,
    SystemStatus_ServiceStarted,
    SystemUXEvents_ActivityLaunched,
    Interaction_FileDownload,
    Interaction_Success,
    Interaction_Failure
  }
}
