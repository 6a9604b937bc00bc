// Stand-in for the survey program that the web service serves. It reads the survey file it is
// given, answers each question with TORRITIX_SURVEY_ANSWER, writes OTBSResults.XML into the
// unlocked data folder, and exits with TORRITIX_SURVEY_EXIT (0 completed, 1 or 2 later,
// 3 opted out, 4 don't run now, 5 closed; 0 when unset). Only a completed survey writes results.
using System;
using System.IO;
using System.Xml;

public static class Program
{
    public static int Main(string[] args)
    {
        string start = DateTime.UtcNow.ToString("s") + "Z";
        int exitCode = int.Parse(Environment.GetEnvironmentVariable("TORRITIX_SURVEY_EXIT") ?? "0");
        var survey = new XmlDocument();
        survey.Load(args[0]);
        if (exitCode != 0)
            return exitCode;

        string results = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Torritix", "Torritix Customer Connect", "Unlocked", "OTBSResults.XML");
        using (var writer = XmlWriter.Create(results))
        {
            writer.WriteStartElement("SurveyResult");
            writer.WriteElementString("SurveyId", survey.DocumentElement.GetAttribute("Id"));
            writer.WriteElementString("SurveyUserStart", start);
            writer.WriteElementString("SurveyUserEnd", DateTime.UtcNow.ToString("s") + "Z");
            writer.WriteElementString("SurveyReceivedDate", File.GetCreationTimeUtc(args[0]).ToString("s") + "Z");
            writer.WriteStartElement("Answers");
            foreach (XmlElement question in survey.SelectNodes("Survey/Questions/Question"))
            {
                writer.WriteStartElement("Answer");
                writer.WriteAttributeString("QuestionId", question.GetAttribute("Id"));
                writer.WriteString(Environment.GetEnvironmentVariable("TORRITIX_SURVEY_ANSWER") ?? "Very satisfied");
                writer.WriteEndElement();
            }
        }
        Console.WriteLine("Survey {0} completed: {1}", survey.DocumentElement.GetAttribute("Id"), results);
        return 0;
    }
}
