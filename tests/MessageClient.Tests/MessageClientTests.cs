/*
 * Drives MessageClient, its configuration and its helper classes against a local StandIn server.
 * The server checks the message service's API key and field-order HMAC, issues event hub tokens
 * that last tokenSeconds and records every request it accepts. Tests count GetEndpointInfo records
 * to see when the client fetches a token. They inspect EventHub records to see where, and under
 * which token, messages arrived. An empty record list shows that a request was refused or never
 * sent.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using StandInServer;
using Torritix.Pla.Azure.MessageClient;
using Torritix.Pla.Common;
using Torritix.Pla.Common.Dto;
using Torritix.Pla.Common.Security;
using Xunit;

public class MessageClientTests : IDisposable
{
    /// <summary>
    /// 3600 seconds keeps an issued token valid through any test that uses this server.
    /// </summary>
    private readonly StandIn _server = new StandIn(new Dictionary<string, string>
    {
        { "port", "0" }, { "platinumApiKey", "KEYCODE" }, { "platinumSecret", "SECRET" }, { "tokenSeconds", "3600" }
    }).Start();

    public void Dispose()
    {
        _server.Dispose();
    }

    private MessageClient NewClient(string secret = "SECRET")
    {
        // The endpoint info path is set; the other calls keep their own.
        return new MessageClient(new MessageClientConfiguration { WebSvcEndPoint = _server.BaseUrl, WebSvcPath = MessageClient.Default_WebSvc_GetEndpointInfo, ApiKey = "KEYCODE", SecretKey = secret, ServiceTag = "TAG1234" });
    }

    private int EndpointFetches
    {
        get { return _server.Records.Count(r => r.Path == "/api/GetEndpointInfo"); }
    }

    private static string Message(Guid id)
    {
        return MessageClient.MinimumMessage(id, "APP", 8);
    }

    [Fact]
    public void SendMessage_ReachesTheEventHubUnderTheIssuedToken_AndKeepsTheTokenUntilCleared()
    {
        var client = NewClient();
        var id = Guid.NewGuid();

        // Two sends with a single GetEndpointInfo record show that the token is fetched once and
        // reused.
        client.SendMessage(id, Message(id));
        client.SendMessage(id, Message(id));

        string token = _server.Records.Single(r => r.Path == "/api/GetEndpointInfo").Fields["Token"];
        var sent = _server.Records.Where(r => r.Kind == "EventHub").ToList();
        Assert.Equal(2, sent.Count);
        // The path joins the server's hub name with the ServiceTag that GetEndpointInfo returned
        // as Publisher.
        Assert.All(sent, r => Assert.Equal("/torritix-events/publishers/TAG1234/messages", r.Path));
        Assert.All(sent, r => Assert.Equal(token, r.Fields["Token"]));
        Assert.Contains(id.ToString(), sent[0].Body);
        Assert.NotNull(client.TokenExpiration);

        // Clearing the token makes the next send fetch a new one, which raises the count from 1 to
        // 2.
        client.ClearTokenInformation();
        client.SendMessage(id, Message(id));
        Assert.Equal(2, EndpointFetches);
    }

    [Fact]
    public void SendMessage_AfterTheTokenExpires_FetchesANewOne()
    {
        // This test needs its own server with a one-second token, so the shared one is stopped
        // first.
        _server.Dispose();
        using (var server = new StandIn(new Dictionary<string, string> { { "port", "0" }, { "platinumApiKey", "KEYCODE" }, { "platinumSecret", "SECRET" }, { "tokenSeconds", "1" } }).Start())
        {
            var client = new MessageClient(new MessageClientConfiguration { WebSvcEndPoint = server.BaseUrl, ApiKey = "KEYCODE", SecretKey = "SECRET" });
            var id = Guid.NewGuid();
            client.SendMessage(id, Message(id));
            // 1500 ms outlasts the one-second token, and the server would refuse the old one with
            // 401, so two hub records mean the client fetched a new token first.
            Thread.Sleep(1500);
            client.SendMessage(id, Message(id));

            Assert.Equal(2, server.Records.Count(r => r.Path == "/api/GetEndpointInfo"));
            Assert.Equal(2, server.Records.Count(r => r.Kind == "EventHub"));
        }
    }

    [Fact]
    public void SendMessage_RejectsBadArgumentsAndAnIncompleteConfiguration()
    {
        var client = NewClient();
        Assert.Throws<ArgumentException>(() => client.SendMessage(Guid.Empty, Message(Guid.NewGuid())));
        // A message of only whitespace counts as missing.
        Assert.Throws<ArgumentNullException>(() => client.SendMessage(Guid.NewGuid(), " "));
        var incomplete = new MessageClient(new MessageClientConfiguration { WebSvcEndPoint = _server.BaseUrl, ApiKey = "KEYCODE" });
        // Without SecretKey the configuration is invalid, and the send is refused before any
        // request, as the empty record list confirms.
        Assert.Throws<ConfigurationErrorsException>(() => incomplete.SendMessage(Guid.NewGuid(), Message(Guid.NewGuid())));
        Assert.Empty(_server.Records);
    }

    [Fact]
    public void SendMessage_WithARefusedSignature_ThrowsTheWebException()
    {
        var client = NewClient("WRONG");
        // The server refuses the wrong HMAC on GetEndpointInfo with 401, which surfaces as
        // WebException, and no token expiration is kept.
        Assert.Throws<WebException>(() => client.SendMessage(Guid.NewGuid(), Message(Guid.NewGuid())));
        Assert.Null(client.TokenExpiration);
        Assert.Empty(_server.Records);
    }

    [Fact]
    public void UploadFile_PostsTheFileWithTheConfiguredServiceTag()
    {
        // The server records the length of the decoded FileContent instead of the content, here 3
        // for three bytes.
        NewClient().UploadFile(new MessageFileAddInfo { FileName = "messages.json", FileContent = Convert.ToBase64String(new byte[] { 1, 2, 3 }) });

        var record = _server.Records.Single(r => r.Path == "/api/AddMessageFile");
        Assert.Equal("TAG1234", record.Fields["ServiceTag"]);
        Assert.Equal("messages.json", record.Fields["FileName"]);
        Assert.Equal("3", record.Fields["FileLength"]);
        // Without FileContent the upload is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => NewClient().UploadFile(new MessageFileAddInfo { FileName = "empty.json" }));
    }

    [Fact]
    public void KnownFieldsAndEventTypes_ComeFromTheService()
    {
        var request = new EndPointInfoRequest { Entropy = HmacHelper.MakeRandomString(), ServiceTag = "TAG1234" };

        Assert.Contains(NewClient().KnownFields(request), field => field.Name == "EventTypeId");
        // Both lists come from the server's data/platinum.json.
        Assert.Contains(NewClient().EventTypes(request), type => type.EventTypeId == 8 && type.Name == "ApplicationStarted");
    }

    [Fact]
    public void Version_ComesFromTheService()
    {
        // The server serializes the version as a JSON string, and the client returns the body as
        // it is, quotes included.
        Assert.Equal("\"1.0.0\"", NewClient().Version());
    }

    [Fact]
    public void Configuration_FallsBackToItsDefaultsAndNeedsKeyEndpointAndSecret()
    {
        var configuration = new MessageClientConfiguration { WebSvcEndPoint = "http://host/base", Timeout = -5, ServiceTag = " " };
        // A trailing slash is added, and a negative Timeout and a blank ServiceTag fall back to
        // their defaults.
        Assert.Equal("http://host/base/", configuration.WebSvcEndPoint);
        Assert.Equal(MessageClientConfiguration.TimeOut_Default, configuration.Timeout);
        Assert.Equal(MessageClientConfiguration.ServiceTag_Default, configuration.ServiceTag);
        Assert.False(configuration.IsValidConfiguration);
        configuration.ApiKey = "KEY";
        configuration.SecretKey = "SECRET";
        Assert.True(configuration.IsValidConfiguration);
    }

    [Fact]
    public void Message_RoundTripKeepsEveryField_AndANameAddedAgainReplacesItsValue()
    {
        var id = Guid.NewGuid();
        var fields = MessageTransformer.MessageToFields(MessageClient.MinimumMessage(id, "APP", 8));
        // Updating an existing name changes its value in place, here 8 to 9, while a new name is
        // appended at the end, as the expected order shows.
        MessageTransformer.FieldsUpdate(fields, "EventTypeId", "9");
        MessageTransformer.FieldsUpdate(fields, "Custom", "value");

        var result = MessageTransformer.MessageToFields(MessageTransformer.FieldsToMessage(fields));
        Assert.Equal(new[] { "MessageId=" + id, "ApiKey=APP", "EventTypeId=9", "Custom=value" }, result.Select(f => f.Name + "=" + f.Value));
        Assert.Equal("{\"a\":\"2\"}", JsonHelper.JsonFragmentAddUpdateNoDupes("{\"a\":\"1\"}", "a", "2"));
    }

    [Fact]
    public void Hmac_DependsOnTheFieldsOrder_AndEntropyIsFresh()
    {
        var request = new EndPointInfoRequest { Entropy = "E", ServiceTag = "T" };
        var reversed = new System.Collections.Specialized.NameValueCollection { { "ServiceTag", "T" }, { "Entropy", "E" } };

        Assert.Equal(HmacHelper.GenerateHmac("S", request.ToNameValueCollection()), HmacHelper.GenerateHmac("S", request.ToNameValueCollection()));
        // The server signs the fields in their own order, so the same pairs reversed give a
        // different HMAC.
        Assert.NotEqual(HmacHelper.GenerateHmac("S", request.ToNameValueCollection()), HmacHelper.GenerateHmac("S", reversed));
        Assert.NotEqual(HmacHelper.MakeRandomString(), HmacHelper.MakeRandomString());
    }
}
