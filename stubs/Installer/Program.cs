// Stand-in for the client's upgrade installer: it only shows that it was started, on its output
// and in installer.log in its working folder.
using System;
using System.IO;

public static class Program
{
    public static void Main(string[] args)
    {
        string line = string.Format("{0:o} Installer started: {1}", DateTime.UtcNow, string.Join(" ", args));
        Console.WriteLine(line);
        File.AppendAllText("installer.log", line + Environment.NewLine);
    }
}
