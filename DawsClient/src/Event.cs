/*
 * Holds one event's data, which DawsLogger.LogEvent sends as a query string; ApiKey goes in a
 * header and SecretKey only keys the HMAC signature.
 */
using System;

namespace DawsClient
{
  public class Event
  {
    public string ApiKey { get; set; }
    public string SecretKey { get; set; }
    public EventType EventType { get; set; }
    public DateTime EventDateTime { get; set; }
    public string AppVersion { get; set; }
    public string Url { get; set; }
    public string Filename { get; set; }
    public string FileVersion { get; set; }
    /// <summary>
    /// Null formats as empty text, so LogEvent omits fileSize; ExitCode likewise.
    /// </summary>
    public long? FileSize { get; set; }
    public int? ExitCode { get; set; }
    public string ItemName { get; set; }
    public byte[] UploadedFile { get; set; }
    public string UploadedFilename { get; set; }
    public string AdditionalData1 { get; set; }
    public string AdditionalData2 { get; set; }
    public string EventTrackingCode { get; set; }
  }
}
