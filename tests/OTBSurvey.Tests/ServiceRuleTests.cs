/*
 * Checks the rules beneath the service's jobs by calling the helper classes and Controller methods
 * directly, using the same recording server and the shared State.Default. Each test sets the
 * state, environment variables or registry values that a rule reads, then calls the rule. It then
 * checks the return values, the recorded requests, the files in the app data folder or the saved
 * fields. Several tests change a setting partway through, so the order of their steps matters.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using DawsClient;
using Microsoft.Win32;
using OTBSurvey;
using OTBSurveyWebClient;
using Xunit;
using ApplicationConstants = OTBSurveyWebClient.Constants;

/// <summary>
/// The rules that the service's jobs rest on.
/// </summary>
public class ServiceRuleTests : ServiceTestBase
{
    [Fact]
    public void AppConfig_ReadsTheAnswer_RetriesOnNone_AndUpgradesOnlyToANewerVersion()
    {
        var config = AppConfigUtil.ReadAppConfig("<AppConfig><AppSurveyCheckInterval>90</AppSurveyCheckInterval><ClientVersion>1.0.0.1</ClientVersion><InstallerUrl>http://host/i.exe</InstallerUrl></AppConfig>");
        Assert.Equal(90, config.AppSurveyCheckInterval);
        Assert.Equal("http://host/i.exe", config.InstallerUrl);
        Assert.True(AppConfigUtil.UpgradeIsRequired(config));

        // An empty answer gives null. A "No Content" answer instead gives a configuration that
        // keeps the current check interval and asks for no upgrade, so a poll with no new
        // configuration carries on unchanged.
        Assert.Null(AppConfigUtil.ReadAppConfig(""));
        var noContent = AppConfigUtil.ReadAppConfig("No Content");
        Assert.Equal(State.Default.SurveyCheckInterval, noContent.AppSurveyCheckInterval);
        Assert.False(AppConfigUtil.UpgradeIsRequired(noContent));

        // Neither the same version nor an older one leads to an upgrade, and "0.9" shows that a
        // version with only two parts still compares as older.
        Assert.False(AppConfigUtil.UpgradeIsRequired(new AppConfig { ClientVersion = "1.0.0.0" }));
        Assert.False(AppConfigUtil.UpgradeIsRequired(new AppConfig { ClientVersion = "0.9" }));
    }

    [Fact]
    public void FileUtils_DownloadsToANewTempFile_CleansOldCopies_AndGivesEmptyOnFailure()
    {
        string url = Server.BaseUrl + "files/en_ReviewGuidelines.rtf";
        // Two downloads without cleaning leave two separate temp files, and the first must lie
        // under the app data folder.
        string first = FileUtils.DownloadToTempFile(url, "_rule.rtf", false);
        string second = FileUtils.DownloadToTempFile(url, "_rule.rtf", false);
        Assert.StartsWith(ApplicationConstants.File.AppDataPath, first);
        Assert.StartsWith("{\\rtf1", File.ReadAllText(second));

        // Passing true removes both earlier copies before the new one is saved.
        string third = FileUtils.DownloadToTempFile(url, "_rule.rtf", true);
        Assert.False(File.Exists(first) || File.Exists(second));
        Assert.True(File.Exists(third));

        // A failed download returns an empty string rather than throwing.
        Assert.Equal("", FileUtils.DownloadToTempFile(Server.BaseUrl + "files/missing.rtf", "_rule.rtf", false));
        FileUtils.CleanOldTempFiles("_rule.rtf");
        // CleanOldTempFiles removes every file ending in the suffix, which is what the *_rule.rtf
        // pattern checks.
        Assert.Empty(Directory.GetFiles(ApplicationConstants.File.AppDataPath, "*_rule.rtf"));
    }

    [Fact]
    public void PromptAnswers_DontRunPostsAnOptOut_AndLaterPastItsCountPostsTheResults()
    {
        // This offer posts an opt-out at once and clears SurveyXmlFile, so no survey is left
        // waiting.
        OfferSurvey("4");
        var optOut = Records("/api/SurveyResults").Single().Fields;
        Assert.Equal("1", optOut["OptOut"]);
        Assert.Equal("1001", optOut["SurveyId"]);
        Assert.Equal("", State.Default.SurveyXmlFile);

        // A count of 2 with the answer "1" is past the allowed later answers. The prompt therefore
        // posts results with OptOut 0 and resets both the count and the prompt timer instead of
        // arming the timer again.
        State.Default.SubmitLaterCount = 2;
        Environment.SetEnvironmentVariable("TORRITIX_TRAY_ANSWER", "1");
        Controller.Instance.PromptUserForSurvey(Path.Combine(ApplicationConstants.File.AppDataPath, "none" + ApplicationConstants.File.SurveyXMLFileName));
        Assert.Equal("0", Records("/api/SurveyResults").Last().Fields["OptOut"]);
        Assert.Equal(0, State.Default.SubmitLaterCount);
        Assert.Equal(DateTime.MinValue, State.Default.PromptUserLaterTimerStartTime);
    }

    [Fact]
    public void SurveyExitCodes_LaterArmsTheSubmitLaterTimer_UntilItsCountIsSpent()
    {
        OfferSurvey("0");
        // The survey's exit code is set through this variable; with "1" the survey is kept for
        // later and no results are posted yet.
        Environment.SetEnvironmentVariable("TORRITIX_SURVEY_EXIT", "1");

        Controller.Instance.RunSurvey(State.Default.SurveyXmlFile);
        Assert.True(State.Default.SurveyStarted);
        Assert.Equal(1, State.Default.SubmitLaterCount);
        Assert.InRange(State.Default.SubmitLaterTimerStartTime, DateTime.Now.AddMinutes(-1), DateTime.Now);
        Assert.Empty(Records("/api/SurveyResults"));

        // The survey's file went while the survey was started: the timer's run ends it, so polls check again.
        string survey = State.Default.SurveyXmlFile;
        // Moving the survey away makes the timer's run find no file; it is moved back afterwards
        // so the next RunSurvey can read it.
        File.Move(survey, survey + ".away");
        Call("SubmitLaterTimerExpired", "timer");
        Assert.False(State.Default.SurveyStarted);
        File.Move(survey + ".away", survey);

        // A count of 5 is past its limit, so the same exit code now posts the results and clears
        // the started flag.
        State.Default.SubmitLaterCount = 5;
        Controller.Instance.RunSurvey(State.Default.SurveyXmlFile);
        Assert.Equal("1001", Records("/api/SurveyResults").Single().Fields["SurveyId"]);
        Assert.False(State.Default.SurveyStarted);
    }

    [Fact]
    public void Timers_ResumeWithTheTimeThatWasLeft()
    {
        // Starts of three and five hours back have not expired. Both start times must stay as they
        // were within a minute, so a resumed timer counts from its original start rather than from
        // now.
        var promptStart = DateTime.Now.AddHours(-3);
        var submitStart = DateTime.Now.AddHours(-5);
        State.Default.PromptUserLaterTimerStartTime = promptStart;
        State.Default.SubmitLaterTimerStartTime = submitStart;

        Assert.False(Controller.Instance.PromptUserLaterTimerExpired());
        Assert.False(Controller.Instance.SubmitLaterTimerExpired());
        Assert.InRange(State.Default.PromptUserLaterTimerStartTime, promptStart.AddMinutes(-1), promptStart.AddMinutes(1));
        Assert.InRange(State.Default.SubmitLaterTimerStartTime, submitStart.AddMinutes(-1), submitStart.AddMinutes(1));

        // Twenty-five hours back has expired, and the start time is reset to MinValue to disarm
        // the timer.
        State.Default.SubmitLaterTimerStartTime = DateTime.Now.AddHours(-25);
        Assert.True(Controller.Instance.SubmitLaterTimerExpired());
        Assert.Equal(DateTime.MinValue, State.Default.SubmitLaterTimerStartTime);
    }

    [Fact]
    public void DefaultResponse_TakesItsSurveyIdFromTheResults_ElseTheSurvey_ElseZero()
    {
        string surveyFile = Path.Combine(ApplicationConstants.File.AppDataPath, "rule" + ApplicationConstants.File.SurveyXMLFileName);
        // The survey holds Id 55 as an attribute while the results hold SurveyId 77, so each test
        // case shows which source was used.
        File.WriteAllText(surveyFile, "<Survey Id=\"55\"><Assets /></Survey>");
        File.WriteAllText(ResultsFile, "<SurveyResult><SurveyId>77</SurveyId><SurveyUserStart>S</SurveyUserStart><SurveyUserEnd>E</SurveyUserEnd></SurveyResult>");
        State.Default.ResponseXmlfile = ResultsFile;
        State.Default.SurveyXmlFile = surveyFile;
        // Loads the response file whose path CreateSurveyResponseXmlFile returns for the given
        // OptOut value.
        Func<string, XmlDocument> respond = optOut =>
        {
            var document = new XmlDocument();
            document.Load((string)Call("CreateSurveyResponseXmlFile", optOut));
            return document;
        };

        // With a results file, its id and user start time are copied over and the OptOut value is
        // added.
        var fromResults = respond("1");
        Assert.Equal("77", fromResults.SelectSingleNode("SurveyResult/SurveyId").InnerText);
        Assert.Equal("S", fromResults.SelectSingleNode("SurveyResult/SurveyUserStart").InnerText);
        Assert.Equal("1", fromResults.SelectSingleNode("SurveyResult/OptOut").InnerText);

        // Without results, the id comes from the survey's Id attribute, and without either it
        // becomes 0.
        File.Delete(ResultsFile);
        Assert.Equal("55", respond("0").SelectSingleNode("SurveyResult/SurveyId").InnerText);

        File.Delete(surveyFile);
        Assert.Equal("0", respond("0").SelectSingleNode("SurveyResult/SurveyId").InnerText);
    }

    [Fact]
    public void ResultsRequest_IsUtf16WhenTheSurveyWas_ElseItsDeclarationBecomesUtf8()
    {
        // The results declare utf-16 and contain non-ASCII text, so the test shows the text
        // survives both encodings.
        string results = "<?xml version=\"1.0\" encoding=\"utf-16\"?><SurveyResult><ServiceTag>" + ServiceTag + "</ServiceTag><Answer>Ünïcode</Answer></SurveyResult>";

        State.Default.UTFSetting = "utf-16";
        WebUtils.sendWebRequest(OTBSurveyWebClient.EventType.SurveyResults, "POST", "XML", results).Close();
        State.Default.UTFSetting = "utf-8";
        WebUtils.sendWebRequest(OTBSurveyWebClient.EventType.SurveyResults, "POST", "XML", results).Close();

        var sent = Records("/api/SurveyResults");
        // Under utf-16 the body is sent exactly as given.
        Assert.Equal(results, sent[0].Body);
        Assert.Equal("Ünïcode", sent[0].Fields["Answer"]);
        // Under utf-8 only the declaration is rewritten, and the non-ASCII answer still reads back
        // intact.
        Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", sent[1].Body);
        Assert.Equal("Ünïcode", sent[1].Fields["Answer"]);
    }

    [Fact]
    public void RegisterRequest_KeepsQuotesAndBackslashesInItsValues()
    {
        // The value contains a quote and a backslash. Parsing the request with Newtonsoft shows
        // the JSON is valid and gives back the same string.
        string request = HttpHelper.buildJSonRequest(new System.Collections.Generic.List<string> { HttpHelper.buildJSonString("Model", "15\" \\ Pro") });
        Assert.Equal("15\" \\ Pro", (string)Newtonsoft.Json.Linq.JObject.Parse(request)["Model"]);
    }

    [Fact]
    public void WebRequests_AreSignedWithTheUpperCasedSecret()
    {
        // GetResponse throws on a 401, so the catch reads the status code from the exception's
        // response.
        Func<string, HttpStatusCode> get = secret =>
        {
            var request = WebUtils.CreateRequest(Server.BaseUrl + "api/AppConfig", "GET", "XML", "?serviceTag=" + ServiceTag, ApplicationConstants.OTBSApiKey, secret);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse()) return response.StatusCode;
            }
            catch (WebException ex)
            {
                return ((HttpWebResponse)ex.Response).StatusCode;
            }
        };

        // A lower-cased secret is still accepted because the signer upper-cases it, while a
        // different secret is refused.
        Assert.Equal(HttpStatusCode.OK, get(ApplicationConstants.OTBSSecretKey.ToLowerInvariant()));
        Assert.Equal(HttpStatusCode.Unauthorized, get("ANOTHER-SECRET"));
    }

    [Fact]
    public void ServiceTag_IsValidWhenOneToSevenLettersOrDigits()
    {
        // Seven letters or digits pass, while a blank, eight characters or a hyphen fail.
        Assert.True(OTBSurveyWebClient.DeviceInfo.ValidateServiceTag("ABC1234"));
        Assert.False(OTBSurveyWebClient.DeviceInfo.ValidateServiceTag(" "));
        Assert.False(OTBSurveyWebClient.DeviceInfo.ValidateServiceTag("ABC12345"));
        Assert.False(OTBSurveyWebClient.DeviceInfo.ValidateServiceTag("AB-12"));
    }

    [Fact]
    public void DawsEvents_AreSentOnlyWhenEnabledAndWithAServiceTag()
    {
        // log reports whether the event was sent and waits for that to finish.
        Func<bool> log = () => MiscUtils.LogEventToDawsAndWait(new Event { EventType = DawsClient.EventType.OtherInformational, ItemName = "Rule" });
        Assert.True(log());
        Assert.Equal(ServiceTag, OTBSurveyWebClient.DeviceInfo.GetServiceTag());

        // A registry flag of 0 stops sending. Once the flag is back at 1, clearing the service tag
        // variable also stops it.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect", ApplicationConstants.ConfigKey.LogEventsToDaws, 0);
        Assert.False(log());
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect", ApplicationConstants.ConfigKey.LogEventsToDaws, 1);
        Environment.SetEnvironmentVariable("TORRITIX_SERVICE_TAG", null);
        Assert.False(log());

        // Only the first attempt reached the server, so the refused attempts sent nothing.
        Assert.Single(Records("/Action/LogEvent"));
    }
}
