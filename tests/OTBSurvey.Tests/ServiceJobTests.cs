/*
 * Drives the service's jobs end to end against a local server that records every request, then
 * checks those records and the saved State.Default fields. Each test starts a job the way the
 * service would: through Program.Start, a timer handler named to Call, a Controller method or a
 * tray session. It then waits for the requests that job should cause. Counts such as Single assume
 * that each test starts with no recorded requests.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using OTBSurvey;
using Xunit;
using Record = StandInServer.Record;
using ApplicationConstants = OTBSurveyWebClient.Constants;

/// <summary>
/// The service's jobs, each from where its start, its timers or its UI channel call the Controller.
/// </summary>
public class ServiceJobTests : ServiceTestBase
{
    [Fact]
    public void Start_InitializesAndReportsToDawsAppInsightsAndTheMessageService()
    {
        Assert.True(Program.Start());

        // WaitFor is used for every report, so each one may arrive after Start has returned.
        var started = WaitFor(r => r.Kind == "DAWS" && r.Fields["eventTypeName"] == "SystemStatus_ServiceStarted");
        // The DAWS event must carry the client's own API key as a field, not just any key.
        Assert.Equal(ApplicationConstants.DawsApiKey, started.Fields["X-Torritix-DawsApiKey"]);
        WaitFor(r => r.Kind == "AppInsights" && r.Fields["name"] == "ServiceStarted");
        Assert.Equal(ServiceTag, WaitFor(r => r.Path == "/api/GetEndpointInfo").Fields["ServiceTag"]);
        var message = WaitFor(r => r.Kind == "EventHub");
        // The event hub message is matched as raw JSON text, so the property order and quoting
        // must match exactly.
        Assert.Contains("{\"Name\":\"EventTypeId\",\"Value\":\"8\"}", message.Body);
        Assert.True(File.Exists(Path.Combine(ApplicationConstants.File.AppDataUnlockedPath, "DPI.txt")));
    }

    [Fact]
    public void Poll_SavesTheIntervalWritesDpiRegistersOnceAndRequestsASurvey()
    {
        // Two polls in a row separate the work done once from the work done on every poll. That is
        // why RegisterSystem is expected once while AppConfig and SurveyRequest are each expected
        // twice.
        Call("SurveyRequestTimerExpired", "poll");
        Call("SurveyRequestTimerExpired", "poll");

        Assert.Equal(720, State.Default.SurveyCheckInterval);
        // DPI.txt still holds three lines after two polls, so the second poll does not write it
        // again.
        Assert.Equal(3, File.ReadAllLines(Path.Combine(ApplicationConstants.File.AppDataUnlockedPath, "DPI.txt")).Length);
        // The saved WebServiceCheckIn flag goes with the single RegisterSystem request, so
        // registration is remembered between polls.
        Assert.True(State.Default.WebServiceCheckIn);
        var registered = Records("/api/RegisterSystem").Single();
        Assert.Equal(ServiceTag, registered.Fields["ServiceTag"]);
        Assert.Equal("1920x1080", registered.Fields["DisplaySize"]);
        Assert.Equal(2, Records("/api/AppConfig").Count);
        Assert.Equal(2, Records("/api/SurveyRequest").Count);
    }

    [Fact]
    public void Upgrade_DownloadsAndStartsTheInstallerAndGoesNoFurther()
    {
        Server.Settings["clientVersion"] = "9.0.0.0";
        string log = Path.Combine(ApplicationConstants.File.AppDataPath, "installer.log");
        // The old log is deleted so that the wait loop below only finds a log written by this run.
        File.Delete(log);

        // Stopping the service through ServiceController is not implemented under Mono.
        Xunit.Record.Exception(() => Call("CheckForUpgradeAndSurveyReady"));

        Assert.Single(Records("/files/Installer.exe"));
        // Checks up to 100 times at 100 ms, about ten seconds, because the installer writes its
        // log after the call has returned.
        for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
        Assert.Contains("Installer started", File.ReadAllText(log));
        // The untouched LastSurveyCheckDate and the missing SurveyRequest show that the survey
        // check never runs once an upgrade has started.
        Assert.Equal(DateTime.MinValue, State.Default.LastSurveyCheckDate);
        Assert.Empty(Records("/api/SurveyRequest"));
    }

    [Theory]
    [InlineData("utf-16")]
    [InlineData("utf-8")]
    public void SurveyOffered_DownloadsItsFilesRewritesTheSurveyAndArmsThePromptLaterTimer(string declared)
    {
        // The declared encoding must be saved as UTFSetting, which decides how the results are
        // sent later.
        Server.Settings["surveyEncoding"] = declared;
        OfferSurvey("1");

        Assert.Single(Records("/files/OTBSurveyFrame.exe"));
        Assert.Single(Records("/files/en_ReviewGuidelines.rtf"));
        WaitFor(r => r.Kind == "DAWS" && r.Fields["eventTypeName"] == "Interaction_FileDownload");
        // Two successes, matching the two files downloaded above.
        Assert.Equal(2, Count(r => r.Kind == "DAWS" && r.Fields["eventTypeName"] == "Interaction_Success"));

        var survey = new XmlDocument();
        survey.Load(State.Default.SurveyXmlFile);
        // The rewritten survey's WpfFile asset must point at the local copy saved in
        // SurveyExeFile, not at the server.
        string program = survey.SelectSingleNode("Survey/Assets/Asset[@Type='WpfFile']/@Url").Value;
        Assert.Equal(State.Default.SurveyExeFile, program);
        Assert.True(File.Exists(program));
        Assert.True(File.Exists(survey.SelectSingleNode("Survey/Assets/Asset[@Type='RtfFile']/@Url").Value));
        // The prompt-later timer's start must be within the last minute, meaning it was armed by
        // this offer.
        Assert.InRange(State.Default.PromptUserLaterTimerStartTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Equal(1, State.Default.SubmitLaterCount);
        Assert.Equal(declared, State.Default.UTFSetting);
    }

    [Fact]
    public void SurveyRun_TheTrayClickRunsTheSurveyAndPostsItsResults()
    {
        Controller.Instance.Initialize();
        OfferSurvey("0");
        string program = State.Default.SurveyExeFile;

        // The tray's sessions over the channel, which Mono cannot open: one without the key is not heard.
        Func<string, UiOTBSWcfSession> session = key =>
        {
            // GetUninitializedObject builds the session without running any constructor, and
            // Initialize then gives it an id and a key.
            var ui = (UiOTBSWcfSession)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(UiOTBSWcfSession));
            ui.Initialize(1, key);
            return ui;
        };
        // A click from a session with the wrong key must not post any results.
        session("WRONG-KEY").NotificationClicked(0);
        Assert.Empty(Records("/api/SurveyResults"));
        session(ApplicationConstants.WcfAuthKey).NotificationClicked(0);

        var results = Records("/api/SurveyResults").Single().Fields;
        Assert.Equal("1001", results["SurveyId"]);
        Assert.Equal(ServiceTag, results["ServiceTag"]);
        Assert.Equal("1.0.0.0", results["AppVersion"]);
        Assert.NotNull(results["SurveyUserEnd"]);
        // After the run, the started flag is cleared and the downloaded program and the results
        // file are deleted.
        Assert.False(State.Default.SurveyStarted);
        Assert.False(File.Exists(program));
        Assert.False(File.Exists(ResultsFile));
        // The device has answered: the next poll finds no survey.
        OfferSurvey("0");
        // Two survey requests but only one program download, because the second offer does not
        // fetch the program again.
        Assert.Equal(2, Records("/api/SurveyRequest").Count);
        Assert.Single(Records("/files/OTBSurveyFrame.exe"));
    }

    [Fact]
    public void Restart_PromptsAgain_RerunsTheSurvey_AndResendsCompletedResults()
    {
        // Each prompt is reported to AppInsights, and WaitFor(prompted, 2) below waits for the
        // second such report.
        Func<Record, bool> prompted = r => r.Kind == "AppInsights" && r.Fields["name"] == "SurveyPromptResponse";
        OfferSurvey("2");
        WaitFor(prompted);

        // The prompt-later timer ran out while the service was stopped.
        State.Default.PromptUserLaterTimerStartTime = DateTime.Now.AddHours(-25);
        State.Default.Save();
        // Initialize reads the saved state again, as at service start, so the expired timer
        // prompts again and restarts at now.
        Controller.Instance.Initialize();
        WaitFor(prompted, 2);
        Assert.InRange(State.Default.PromptUserLaterTimerStartTime, DateTime.Now.AddMinutes(-1), DateTime.Now);

        // The submit-later timer ran out while the survey was started.
        State.Default.PromptUserLaterTimerStartTime = DateTime.MinValue;
        State.Default.SubmitLaterTimerStartTime = DateTime.Now.AddHours(-25);
        State.Default.SurveyStarted = true;
        State.Default.Save();
        Controller.Instance.Initialize();
        Assert.Equal("1001", Records("/api/SurveyResults").Single().Fields["SurveyId"]);
        Assert.False(State.Default.SurveyStarted);

        // The results were complete but not yet sent.
        File.WriteAllText(ResultsFile, "<SurveyResult><SurveyId>1002</SurveyId></SurveyResult>");
        State.Default.SurveyComplete = true;
        State.Default.ResponseXmlfile = ResultsFile;
        State.Default.Save();
        Controller.Instance.Initialize();
        Assert.Equal("1002", Records("/api/SurveyResults").Last().Fields["SurveyId"]);
        Assert.False(State.Default.SurveyComplete);
    }
}
