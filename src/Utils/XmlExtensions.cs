/*
 * Helpers for building and reading the exchange XML: child nodes and attributes are added by
 * name, numbers are written with the invariant culture, and attributes are read back as text,
 * int, double or bool. A Try method returns false, leaving the default value, when the attribute
 * is missing or its text does not parse.
 */
using System;
using System.Globalization;
using System.Xml;

namespace Valbevel.RalraVia.Utils
{
    public static class XmlExtensions
    {
        public static XmlNode AddNode(this XmlNode parent, string name)
        {
            XmlDocument doc = parent as XmlDocument ?? parent.OwnerDocument;
            return parent.AppendChild(doc.CreateElement(name));
        }

        public static void AddAttribute(this XmlNode node, string name, object value)
        {
            XmlAttribute attribute = node.OwnerDocument.CreateAttribute(name);
            attribute.Value = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            node.Attributes.Append(attribute);
        }

        public static XmlNode FindChildNodeByName(this XmlNode parent, string name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                if (child.Name == name)
                    return child;
            }
            return null;
        }

        /// <summary>
        /// Returns null when the node has no attribute of that name.
        /// </summary>
        public static string GetAttributeValue(this XmlNode node, string name)
        {
            return node.Attributes?[name]?.Value;
        }

        /// <summary>
        /// Reads the attribute as text, bool, double (either decimal separator), an enum member
        /// or any other type that Convert turns the invariant text into.
        /// </summary>
        public static bool TryGetAttributeValue<T>(this XmlNode node, string name, out T value)
        {
            value = default(T);
            string text = node.GetAttributeValue(name);
            if (text == null)
                return false;
            try
            {
                object result;
                if (typeof(T) == typeof(string))
                    result = text;
                else if (typeof(T) == typeof(double))
                {
                    if (!text.ToDouble(out double number))
                        return false;
                    result = number;
                }
                else if (typeof(T).IsEnum)
                    result = Enum.Parse(typeof(T), text, true);
                else
                    result = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)result;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
