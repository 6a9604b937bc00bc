using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using OTBSurvey;
using StandInServer;
using ApplicationConstants = OTBSurveyWebClient.Constants;

/// <summary>
/// Points the service at one stand-in server for the test process (Application Insights reads
/// its address once a process), and starts each test as a new device, with no poll due.
/// </summary>
public abstract class ServiceTestBase
{
    private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect";
    protected static readonly StandIn Server;
    private static int _devices;
    private readonly int _firstRecord;
    protected readonly string ServiceTag;

    static ServiceTestBase()
    {
        // The test host runs from its package's folder; the service's own folder (AppPath), beside
        // which its tray program lies, is this test's output folder.
        var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(AppDomain.CurrentDomain);
        setup.ApplicationBase = Path.GetDirectoryName(typeof(ServiceTestBase).Assembly.Location);

        Server = new StandIn(new Dictionary<string, string>
        {
            { "port", "0" }, { "dawsSecret", ApplicationConstants.DawsSecretKey }, { "otbsApiKey", ApplicationConstants.OTBSApiKey }, { "otbsSecret", ApplicationConstants.OTBSSecretKey },
            { "platinumApiKey", ApplicationConstants.PlatinumApiKeyCode }, { "platinumSecret", ApplicationConstants.PlatinumSecretKey }, { "tokenSeconds", "3600" },
            { "checkInterval", "720" }, { "files", "data;." }
        }).Start();
        Environment.SetEnvironmentVariable("APPLICATIONINSIGHTS_CONNECTION_STRING", "InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint=" + Server.BaseUrl);
    }

    protected ServiceTestBase()
    {
        ServiceTag = "TEST" + Interlocked.Increment(ref _devices);
        _firstRecord = Server.Records.Count;
        Server.Settings["clientVersion"] = "1.0.0.0";
        Server.Settings["surveyEncoding"] = "utf-16";
        // The DAWS client's tests may leave its test server switch on in the machine's registry.
        Registry.SetValue(SettingsKey, "Debug_UseTestServerDaws", 0);
        Registry.SetValue(SettingsKey, "DawsServerUrl", Server.BaseUrl + "Action/LogEvent");
        Registry.SetValue(SettingsKey, ApplicationConstants.ConfigKey.WebApiUrl, Server.BaseUrl + "api/");
        Registry.SetValue(SettingsKey, ApplicationConstants.ConfigKey.PlatinumWebSvcEndPoint, Server.BaseUrl);
        Registry.SetValue(SettingsKey, ApplicationConstants.ConfigKey.LogEventsToDaws, 1);
        Environment.SetEnvironmentVariable("TORRITIX_SERVICE_TAG", ServiceTag);
        Environment.SetEnvironmentVariable("TORRITIX_TRAY_ANSWER", "2");
        Environment.SetEnvironmentVariable("TORRITIX_SURVEY_EXIT", "0");
        Directory.CreateDirectory(ApplicationConstants.File.AppDataUnlockedPath);
        File.Delete(ResultsFile);

        foreach (SettingsProperty property in State.Default.Properties)
            State.Default[property.Name] = TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString((string)property.DefaultValue);
        State.Default.LastSurveyCheckDate = DateTime.Now;
        State.Default.Save();
        UiOTBSWcfSession.OnNotificationClicked = null;
    }

    protected static string ResultsFile
    {
        get { return Path.Combine(ApplicationConstants.File.AppDataUnlockedPath, "OTBSResults.XML"); }
    }

    /// <summary>
    /// What the server recorded during this test, at the path given.
    /// </summary>
    protected List<Record> Records(string path)
    {
        return Server.Records.Skip(_firstRecord).Where(r => r.Path == path).ToList();
    }

    /// <summary>
    /// Waits up to ten seconds for the count'th record of this test that the service sends in the background.
    /// </summary>
    protected Record WaitFor(Func<Record, bool> match, int count = 1)
    {
        for (int i = 0; i < 100; i++)
        {
            var record = Server.Records.Skip(_firstRecord).Where(match).Skip(count - 1).FirstOrDefault();
            if (record != null) return record;
            Thread.Sleep(100);
        }
        throw new TimeoutException("No such record.");
    }

    protected int Count(Func<Record, bool> match)
    {
        return Server.Records.Skip(_firstRecord).Count(match);
    }

    /// <summary>
    /// Calls one of Controller's own methods, as its timers and its start call it.
    /// </summary>
    protected static object Call(string method, params object[] args)
    {
        try
        {
            return typeof(Controller).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, args.Select(a => a.GetType()).ToArray(), null)
                .Invoke(Controller.Instance, args);
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// A poll that finds the stand-in's survey and asks the tray, which gives trayAnswer.
    /// </summary>
    protected void OfferSurvey(string trayAnswer)
    {
        Environment.SetEnvironmentVariable("TORRITIX_TRAY_ANSWER", trayAnswer);
        Call("CheckForUpgradeAndSurveyReady");
    }
}
