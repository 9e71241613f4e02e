// Stand-in for the server's XML message codec. One small reflection codec over the message
// classes: scalars and enums as attributes, objects as child elements, lists as repeated child
// elements named after the field. The root element names the message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace XmlManagedMsg
{
    public static class XMLEncoder
    {
        public static string encode(object message)
        {
            if (message is XNode node) return node.ToString(SaveOptions.DisableFormatting);
            return ToElement(message.GetType().Name, message).ToString(SaveOptions.DisableFormatting);
        }

        public static string encode(object message, bool skipDefaults)
        {
            return encode(message);
        }

        public static string encode(object message, bool skipDefaults, bool indent)
        {
            return encode(message);
        }

        /// <summary>The XML with every password attribute's value masked.</summary>
        public static string encodeForLogging(string xml)
        {
            return Regex.Replace(xml ?? "", "(password\\w*\\s*=\\s*)(\"[^\"]*\"|'[^']*')", "$1\"****\"", RegexOptions.IgnoreCase);
        }

        internal static XElement ToElement(string name, object value)
        {
            var element = new XElement(name);
            foreach (FieldInfo field in Codec.Fields(value.GetType()))
            {
                object fieldValue = field.GetValue(value);
                if (fieldValue == null || Codec.IsSetFlag(value.GetType(), field)) continue;
                if (!Codec.IsSet(value, field)) continue;
                if (Codec.IsScalar(field.FieldType))
                    element.SetAttributeValue(field.Name, Codec.Format(fieldValue));
                else if (fieldValue is IList list)
                {
                    foreach (object item in list)
                    {
                        if (item == null) continue;
                        element.Add(Codec.IsScalar(item.GetType()) ? new XElement(field.Name, Codec.Format(item)) : ToElement(field.Name, item));
                    }
                }
                else
                    element.Add(ToElement(field.Name, fieldValue));
            }
            return element;
        }
    }

    public static class XMLDecoder
    {
        /// <summary>Root element names of the messages, with the tag each one carries.</summary>
        private static readonly Dictionary<string, Enum> tags = new Dictionary<string, Enum>
        {
            { "CreateTaskReq", TMMsgMsg.TagType.TAG_TMMSG_CREATETASKREQ },
            { "ModifyTaskReq", TMMsgMsg.TagType.TAG_TMMSG_MODIFYTASKREQ },
            { "TaskOperationReq", TMMsgMsg.TagType.TAG_TMMSG_TASKOPERATIONREQ },
            { "GetTasksForCalendarReq", TMMsgMsg.TagType.TAG_TMMSG_VIEWCALENDARREQ },
            { "GetTaskDetailByJobReq", TMMsgMsg.TagType.TAG_TMMSG_GETTASKDETAILBYJOBREQ },
            { "GetBackupEntityInfoReq", TMMsgMsg.TagType.TAG_TMMSG_GETNEXTRUNTIMEFORSCSREQ },
            { "GetTaskDetailResp", TMMsgMsg.TagType.TAG_TMMSG_GETTASKDETAILRESP },
            { "GenericEntityResponse", AppMsg.enOPERATION.genericEntityResponsetag },
            { "GenericResp", MessageTag.GENERIC_RESP },
            { "StartWorkflowResponse", MessageTag.START_WORKFLOW_RESP },
        };

        /// <summary>Tags of the replies that callers compare by their numbers.</summary>
        private enum MessageTag
        {
            START_WORKFLOW_RESP = WorkflowMsg.WORKFLOW_MSG.START_WORKFLOW_RESP,
            GENERIC_RESP = AppMsg.APP_MSG.GENERIC_RESP
        }

        /// <summary>The tag of the message the XML holds, or null when its root is not a known message.</summary>
        public static Enum getTagType(string xml)
        {
            try
            {
                return tags.TryGetValue(XElement.Parse(xml).Name.LocalName, out Enum tag) ? tag : null;
            }
            catch (System.Xml.XmlException)
            {
                return null;
            }
        }

        /// <summary>Fills the message from the XML and hands it back.</summary>
        public static object ReadXml(string xml, object message)
        {
            Fill(XElement.Parse(xml), message);
            return message;
        }

        internal static void Fill(XElement element, object target)
        {
            Type type = target.GetType();
            foreach (FieldInfo field in Codec.Fields(type))
            {
                if (Codec.IsScalar(field.FieldType))
                {
                    XAttribute attribute = element.Attribute(field.Name);
                    if (attribute == null) continue;
                    field.SetValue(target, Codec.Parse(field.FieldType, attribute.Value));
                    Codec.MarkSet(target, field);
                }
                else if (typeof(IList).IsAssignableFrom(field.FieldType))
                {
                    var children = element.Elements(field.Name).ToList();
                    if (children.Count == 0) continue;
                    var list = (IList)Activator.CreateInstance(field.FieldType);
                    Type itemType = field.FieldType.IsArray ? field.FieldType.GetElementType() : field.FieldType.GetGenericArguments()[0];
                    foreach (XElement child in children)
                        list.Add(Codec.IsScalar(itemType) ? Codec.Parse(itemType, child.Value) : Read(child, itemType));
                    field.SetValue(target, list);
                    Codec.MarkSet(target, field);
                }
                else
                {
                    XElement child = element.Element(field.Name);
                    if (child == null) continue;
                    field.SetValue(target, Read(child, field.FieldType));
                    Codec.MarkSet(target, field);
                }
            }
        }

        private static object Read(XElement element, Type type)
        {
            object value = Activator.CreateInstance(type);
            Fill(element, value);
            return value;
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

    internal static class Codec
    {
        internal static IEnumerable<FieldInfo> Fields(Type type)
        {
            return type.GetFields(BindingFlags.Public | BindingFlags.Instance);
        }

        internal static bool IsScalar(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(byte[]);
        }

        private static FieldInfo SetFlag(Type type, FieldInfo field)
        {
            return type.GetField("is" + field.Name + "Set", BindingFlags.Public | BindingFlags.Instance);
        }

        /// <summary>True for an is&lt;Name&gt;Set flag, which the codec derives and never writes.</summary>
        internal static bool IsSetFlag(Type type, FieldInfo field)
        {
            Match m = Regex.Match(field.Name, "^is(.+)Set$");
            return field.FieldType == typeof(bool) && m.Success && type.GetField(m.Groups[1].Value) != null;
        }

        /// <summary>A field with an is&lt;Name&gt;Set flag counts only when the flag is up or the value isn't the default.</summary>
        internal static bool IsSet(object target, FieldInfo field)
        {
            FieldInfo flag = SetFlag(target.GetType(), field);
            if (flag == null || (bool)flag.GetValue(target)) return true;
            object value = field.GetValue(target);
            return !(field.FieldType.IsValueType && value.Equals(Activator.CreateInstance(field.FieldType)));
        }

        internal static void MarkSet(object target, FieldInfo field)
        {
            SetFlag(target.GetType(), field)?.SetValue(target, true);
        }

        internal static string Format(object value)
        {
            if (value is bool b) return b ? "true" : "false";
            if (value is byte[] bytes) return Convert.ToBase64String(bytes);
            if (value is DateTime d) return d.ToString("o", CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        internal static object Parse(Type type, string text)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string)) return text;
            if (type == typeof(byte[])) return Convert.FromBase64String(text);
            if (type == typeof(bool)) return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(DateTime)) return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
