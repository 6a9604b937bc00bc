/*
 * Keeps the survey service's flags, counters, file paths, poll interval and timer start times in
 * .NET's settings system, reached through the single Default instance. Each property reads and
 * writes the value stored under its own name.
 */
using System;
using System.Configuration;

namespace OTBSurvey
{
    /// <summary>
    /// The service's state, kept across restarts as user-scoped settings. A DateTime of MinValue
    /// means "not set".
    /// </summary>
    internal sealed class State : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the instance so that reads and writes from several threads are
        /// serialized; values persist only when Save is called on it.
        /// </summary>
        public static State Default { get; } = (State)Synchronized(new State());

        /// <summary>
        /// DefaultSettingValue is text that the settings system converts to the property's type
        /// when no value is stored.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SurveyComplete { get { return (bool)this["SurveyComplete"]; } set { this["SurveyComplete"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SurveyStarted { get { return (bool)this["SurveyStarted"]; } set { this["SurveyStarted"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool WebServiceCheckIn { get { return (bool)this["WebServiceCheckIn"]; } set { this["WebServiceCheckIn"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool PromptUserLaterSet { get { return (bool)this["PromptUserLaterSet"]; } set { this["PromptUserLaterSet"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SurveyXmlFile { get { return (string)this["SurveyXmlFile"]; } set { this["SurveyXmlFile"] = value; } }

        /// <summary>
        /// The indexer key must match the property name exactly, lower-case f included; a key with
        /// no matching setting throws SettingsPropertyNotFoundException.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string ResponseXmlfile { get { return (string)this["ResponseXmlfile"]; } set { this["ResponseXmlfile"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SurveyExeFile { get { return (string)this["SurveyExeFile"]; } set { this["SurveyExeFile"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string UTFSetting { get { return (string)this["UTFSetting"]; } set { this["UTFSetting"] = value; } }

        /// <summary>
        /// Held as a string, unlike the int counts below, so an unset value is the empty string
        /// rather than zero.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("")]
        public string PromptUserLaterCount { get { return (string)this["PromptUserLaterCount"]; } set { this["PromptUserLaterCount"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int UserClickedXCount { get { return (int)this["UserClickedXCount"]; } set { this["UserClickedXCount"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int SubmitLaterCount { get { return (int)this["SubmitLaterCount"]; } set { this["SubmitLaterCount"] = value; } }

        /// <summary>
        /// Minutes between two polls of the web service.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1440")]
        public double SurveyCheckInterval { get { return (double)this["SurveyCheckInterval"]; } set { this["SurveyCheckInterval"] = value; } }

        /// <summary>
        /// This default equals DateTime.MinValue. Adding 1440 minutes to it gives one day after
        /// MinValue, so an unset check date lies far in the past. Subtracting any time from it
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime LastSurveyCheckDate { get { return (DateTime)this["LastSurveyCheckDate"]; } set { this["LastSurveyCheckDate"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime SubmitLaterTimerStartTime { get { return (DateTime)this["SubmitLaterTimerStartTime"]; } set { this["SubmitLaterTimerStartTime"] = value; } }

        [UserScopedSetting, DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime PromptUserLaterTimerStartTime { get { return (DateTime)this["PromptUserLaterTimerStartTime"]; } set { this["PromptUserLaterTimerStartTime"] = value; } }
    }
}
