/*
 * Extension methods that read attribute values and element text from configuration XML and
 * substitute variables into them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace BtMinersInTray
{
    public static class XmlElementExtensions
    {
        public static string GetAttributeWithVars(this XmlElement node, string attr, IDictionary<string, string> vars, bool toLower = false)
        {
            var result = ParseVariables(vars, node.GetAttribute(attr));

            if (toLower)
            {
                return result.ToLowerInvariant();
            }

            return result;
        }

        private static string ParseVariables(IDictionary<string, string> vars, string value)
        {
            // Each dictionary key is replaced literally by its value, in dictionary order, so text
            // inserted by one replacement can be changed by a later one. Nothing is replaced
            // unless the value contains '${'.
            if (value.Contains("${") && vars.Count > 0)
            {
                value = vars.Aggregate(value, (current, variable) => current.Replace(variable.Key, variable.Value));
            }

            return value;
        }

        public static bool TryGetInnerTextWithVars(this XmlElement element, IWriter asyncWriter, string name, IDictionary<string, string> vars, out string result)
        {
            var node = element.SelectSingleNode(name) as XmlElement;
            if (node == null)
            {
                // A missing element is reported to the writer and yields an empty result with
                // false.
                asyncWriter.WriteTextAsync("Config error in element " + name);
                result = "";
                return false;
            }

            result = node.InnerTextWithVars(vars);
            return true;
        }

        public static string InnerTextWithVars(this XmlElement element, IDictionary<string, string> vars)
        {
            // Text is trimmed before substitution, so whitespace coming from variable values is
            // kept.
            return ParseVariables(vars, element.InnerText.Trim());
        }
    }
}
