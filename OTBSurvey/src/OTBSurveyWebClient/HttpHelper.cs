/*
 * Builds query strings and flat JSON objects from string pieces. Query pairs from buildUriString
 * are joined by CreateUrl, and JSON members from buildJSonString are wrapped by buildJSonRequest,
 * which drops the null that marks an empty value.
 */
using System.Collections.Generic;
using System.Linq;

namespace OTBSurveyWebClient
{
    static class HttpHelper
    {
        /// <summary>
        /// Parameters are joined without URL-encoding, for example ["a=1","b=2"] becomes
        /// "?a=1&amp;b=2".
        /// </summary>
        public static string CreateUrl(List<string> httpRequest)
        {
            return "?" + string.Join("&", httpRequest);
        }

        //uriString format: "<Label>=<Value>"
        public static string buildUriString(string tag, string value)
        {
            return tag + "=" + value;
        }

        //jsonString format: "{"<Label1>":"<Value1>","<Label2>":"<Value2>",...}"
        public static string buildJSonString(string tag, string value)
        {
            // An empty value returns null so buildJSonRequest leaves that member out.
            if (value == "")
            {
                return null;
            }
            // JsonConvert.ToString quotes and escapes only the value; the tag is inserted raw.
            return "\"" + tag + "\":" + Newtonsoft.Json.JsonConvert.ToString(value);
        }

        public static string buildJSonRequest(List<string> queryStringParameters)
        {
            List<string> modifiedParameters = new List<string>();
            foreach (string parameter in queryStringParameters)
            {
                // Skipping nulls turns ["\"a\":\"1\"", null] into {"a":"1"}.
                if (parameter != null)
                {
                    modifiedParameters.Add(parameter);
                }
            }

            return "{" + string.Join(",", modifiedParameters) + "}";
        }
    }
}
