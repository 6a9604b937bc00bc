// Stand-in for the service's tray program. "DPI" writes DPI.txt (display size, DPI, language
// culture, one to a line) into the unlocked data folder; a survey file plays the user's answer to
// the prompt as the exit code: TORRITIX_TRAY_ANSWER (0 start, 1 later, 2 or 3 dismissed, 4 don't
// run; 0 when unset). TORRITIX_DISPLAY and TORRITIX_DPI stand for the display.
using System;
using System.Globalization;
using System.IO;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args[0] == "DPI")
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "Torritix Customer Connect", "Unlocked");
            string culture = CultureInfo.CurrentUICulture.Name;
            File.WriteAllLines(Path.Combine(folder, "DPI.txt"), new[]
            {
                Environment.GetEnvironmentVariable("TORRITIX_DISPLAY") ?? "1920x1080",
                Environment.GetEnvironmentVariable("TORRITIX_DPI") ?? "96",
                culture == "" ? "en-US" : culture
            });
            return 0;
        }
        int answer = int.Parse(Environment.GetEnvironmentVariable("TORRITIX_TRAY_ANSWER") ?? "0");
        Console.WriteLine("Survey {0} offered; the user answers {1}", args[0], answer);
        return answer;
    }
}
