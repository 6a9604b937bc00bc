/*
 * Exercises DawsLogger.LogEvent and DeviceInfo against a local StandIn server, which checks the
 * DAWS signature and records each event it accepts. Each test gets a fresh server on a free port.
 * The constructor points the machine registry's DAWS URL at that server and turns the test-server
 * switch off, and Dispose turns the switch off again. The tests then read the server's records to
 * see which fields, headers and path arrived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DawsClient;
using Microsoft.Win32;
using StandInServer;
using Xunit;

public class DawsLoggerTests : IDisposable
{
    private const string SettingsKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Torritix\Torritix Customer Connect";
    private readonly StandIn _server;

    public DawsLoggerTests()
    {
        // Set before any device info header is made: the header is cached for the process.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\TORRITIX\SupportSoftware", "Updates", "true");
        // Port 0 makes the server pick a free port, and its dawsSecret must match the secret the
        // event is signed with, or nothing is recorded.
        _server = new StandIn(new Dictionary<string, string> { { "port", "0" }, { "dawsSecret", "DAWS-PLACEHOLDER-SECRET" } }).Start();
        Registry.SetValue(SettingsKey, "Debug_UseTestServerDaws", 0);
        Registry.SetValue(SettingsKey, "DawsServerUrl", _server.BaseUrl + "Action/LogEvent");
    }

    public void Dispose()
    {
        // Written to the machine's registry now: Mono saves it later, if the test host lives on.
        using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Torritix\Torritix Customer Connect"))
        {
            key.SetValue("Debug_UseTestServerDaws", 0);
            key.Flush();
        }
        _server.Dispose();
    }

    private static Event NewEvent(string secret)
    {
        return new Event { ApiKey = "DAWS-PLACEHOLDER-KEY", SecretKey = secret, EventType = EventType.Interaction_Success, EventDateTime = new DateTime(2026, 3, 5, 14, 7, 9, 25), ItemName = "Item", ExitCode = 0 };
    }

    [Fact]
    public void LogEvent_SendsASignedEventThatTheServerRecords()
    {
        Assert.True(DawsLogger.LogEvent(NewEvent("DAWS-PLACEHOLDER-SECRET")));

        var fields = _server.Records.Single(r => r.Kind == "DAWS").Fields;
        Assert.Equal("Interaction_Success", fields["eventTypeName"]);
        // The event's 25 milliseconds come out as .025, three digits, in the eventDateTime field.
        Assert.Equal("2026-03-05 14:07:09.025", fields["eventDateTime"]);
        Assert.Equal("Item", fields["itemName"]);
        Assert.Equal("0", fields["exitCode"]);
        Assert.NotNull(fields["ts"]);
        Assert.Equal("DAWS-PLACEHOLDER-KEY", fields["X-Torritix-DawsApiKey"]);
        // The header the server received must be the same string that DeviceInfo builds in this
        // process.
        Assert.Equal(DeviceInfo.GetDeviceInfoHeader(true), fields["X-Torritix-DeviceInfo"]);
        // Fields without a value are left out of the query and so of the signature.
        Assert.Null(fields["url"]);
        Assert.Null(fields["fileSize"]);
        Assert.Null(fields["appVersion"]);
    }

    [Fact]
    public void LogEvent_SignedWithAnotherSecret_IsRefusedAndReturnsFalse()
    {
        Assert.False(DawsLogger.LogEvent(NewEvent("ANOTHER-SECRET")));
        // The server answers 401 without recording anything, and LogEvent reports that as false.
        Assert.Empty(_server.Records);
    }

    [Fact]
    public void LogEvent_TestServerSwitch_SelectsTheTestServer()
    {
        // The test path still ends in /Action/LogEvent, so the server routes it as DAWS, and the
        // recorded Path shows which URL was used.
        Registry.SetValue(SettingsKey, "DawsTestServerUrl", _server.BaseUrl + "test/Action/LogEvent");
        Registry.SetValue(SettingsKey, "Debug_UseTestServerDaws", 1);

        Assert.True(DawsLogger.LogEvent(NewEvent("DAWS-PLACEHOLDER-SECRET")));
        Assert.Equal("/test/Action/LogEvent", _server.Records.Single().Path);
    }

    [Fact]
    public void GetDeviceInfoHeader_RunsWithoutWmiAndReadsTheEula()
    {
        string header = DeviceInfo.GetDeviceInfoHeader(true);

        Assert.StartsWith("st=", header);
        Assert.Contains(";eula=1;", header);
        Assert.Contains(";pn=;", header);
        Assert.EndsWith(";td=0", header);
    }
}
