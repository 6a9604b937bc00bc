// Sends the smallest message through the message service and prints the service's version.
// Usage: MessageExample.exe SERVICE_URL
using System;
using Torritix.Pla.Azure.MessageClient;

public static class Program
{
    public static void Main(string[] args)
    {
        var client = new MessageClient(new MessageClientConfiguration
        {
            WebSvcEndPoint = args[0],
            ApiKey = "PLATINUM-PLACEHOLDER-KEYCODE",
            SecretKey = "PLATINUM-PLACEHOLDER-SECRET",
            ServiceTag = "EXAMPLE"
        });

        var messageId = Guid.NewGuid();
        client.SendMessage(messageId, MessageClient.MinimumMessage(messageId, "PLATINUM-PLACEHOLDER-KEY", 8));
        Console.WriteLine("Sent message {0}; token expires {1:o}", messageId, client.TokenExpiration);
        Console.WriteLine("Service version: {0}", client.Version());
    }
}
