using System.Collections.Generic;
using Newtonsoft.Json;
using Torritix.Pla.Common.Dto;

namespace Torritix.Pla.Common
{
    /// <summary>
    /// Turns a message into its fields and back: a message is {"Fields":[{"Name":..,"Value":..},..]}.
    /// </summary>
    public static class MessageTransformer
    {
        private class Message
        {
            public List<Field> Fields { get; set; } = new List<Field>();
        }

        public static List<Field> MessageToFields(string message)
        {
            return JsonConvert.DeserializeObject<Message>(message).Fields;
        }

        /// <summary>
        /// Sets the field's value, adding the field when the message has none of that name.
        /// </summary>
        public static void FieldsUpdate(List<Field> fields, string name, string value)
        {
            var field = fields.Find(f => f.Name == name);
            if (field == null)
                fields.Add(new Field { Name = name, Value = value });
            else
                field.Value = value;
        }

        public static string FieldsToMessage(List<Field> fields)
        {
            return JsonConvert.SerializeObject(new Message { Fields = fields });
        }
    }
}
