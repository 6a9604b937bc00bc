using System.ServiceModel;

namespace OTBSurvey
{
    /// <summary>
    /// The contract that the tray program calls over the service's named pipe.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Required)]
    public interface IOTBSWcfSession
    {
        [OperationContract]
        bool Initialize(int uiProcessId, string key);

        [OperationContract(IsOneWay = true)]
        void NotificationClicked(int exitCode);
    }
}
