// Stand-in for the server's base XML codec library. It is the same codec as XmlManagedMsg under
// another namespace, so each class hands on to XmlManagedMsg.
using System;

namespace XmlManagedMsgBaseStandard.XmlManagedMsg
{
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            return global::XmlManagedMsg.XMLEncoder.encode(message);
        }
    }

    public static class XMLDecoder
    {
        public static Enum getTagType(string xml)
        {
            return global::XmlManagedMsg.XMLDecoder.getTagType(xml);
        }

        public static object ReadXml(string xml, object message)
        {
            return global::XmlManagedMsg.XMLDecoder.ReadXml(xml, message);
        }
    }

    public static class JsonDecoder
    {
        /// <summary>Fills the message's public fields from the JSON object of the same names.</summary>
        public static object ReadJson(string json, object message)
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                var field = message.GetType().GetField(property.Name);
                if (field != null)
                    field.SetValue(message, System.Text.Json.JsonSerializer.Deserialize(property.Value.GetRawText(), field.FieldType));
            }
            return message;
        }
    }
}
