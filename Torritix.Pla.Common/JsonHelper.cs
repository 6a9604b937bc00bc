using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torritix.Pla.Common
{
    /// <summary>
    /// Builds messages from JSON fragments of name/value pairs.
    /// </summary>
    public static class JsonHelper
    {
        /// <summary>
        /// Adds a name/value pair to a JSON fragment; a name that is there already gets the new value.
        /// </summary>
        public static string JsonFragmentAddUpdateNoDupes(string json, string name, string value)
        {
            var fragment = JObject.Parse(json);
            fragment[name] = value;
            return fragment.ToString(Formatting.None);
        }

        /// <summary>
        /// Wraps the fragment's pairs as the field list of a message.
        /// </summary>
        public static string JsonWrapFieldList(string json)
        {
            var fields = new System.Collections.Generic.List<Dto.Field>();
            foreach (var property in JObject.Parse(json).Properties())
                fields.Add(new Dto.Field { Name = property.Name, Value = (string)property.Value });
            return MessageTransformer.FieldsToMessage(fields);
        }
    }
}
