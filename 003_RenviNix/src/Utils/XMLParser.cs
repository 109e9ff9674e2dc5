/*
 * Escapes &, <, > and " in text while keeping tags that have a matching closing tag.
 * fixHTMLEntitiesInXML splits the input at the first '<' into three parts: escaped text before it,
 * one element, and the rest. It recurses into the element's content and into the rest.
 * encodeHTMLEntities does the character replacement.
 */
using System;

namespace RenviNix.Utils
{
    static class XMLParser
    {
        public static string fixHTMLEntitiesInXML(string inputString)
        {
            int position = -1;

            position = inputString.IndexOf('<');

            // With no '<' the whole string is plain text, so "a & b" becomes "a &amp; b".
            if (position == -1)
            {
                return encodeHTMLEntities(inputString);
            }

            string prefixString = "";
            string currentProcessingString = "";
            string postfixString = "";

            if (position == 0)
            {
                prefixString = "";
            }
            else
            {
                prefixString = encodeHTMLEntities(inputString.Substring(0, position));
            }

            currentProcessingString = inputString.Substring(position);

            position = 0;

            int endOfNode = -1;

            endOfNode = currentProcessingString.IndexOf('>');

            // A '<' without a later '>' has no readable tag, so the entire input, including the
            // prefix, is escaped.
            if (endOfNode == -1)
            {
                return encodeHTMLEntities(inputString);
            }

            int start = 1;

            int length = endOfNode - 1;

            // The name is the text after '<' up to the first whitespace or '/', so "<a x='1'>" gives "a".
            string tagText = currentProcessingString.Substring(start, length);
            string nodeName = tagText.TrimEnd('/').Split(new char[] { ' ', '\t', '\r', '\n' }, 2)[0];

            // A self-closing tag such as "<br/>" is kept as written, and only the text after it is
            // processed.
            if (tagText.EndsWith("/"))
            {
                return string.Format("{0}{1}{2}", prefixString, currentProcessingString.Substring(0, endOfNode + 1), fixHTMLEntitiesInXML(currentProcessingString.Substring(endOfNode + 1)));
            }

            int endOfCurrentNode = -1;

            // This finds the first closing tag with that name, so with nested same-named elements
            // the outer opening tag pairs with the inner closing tag.
            endOfCurrentNode = currentProcessingString.IndexOf(string.Format("</{0}>", nodeName));

            if (endOfCurrentNode == -1)
            {
                return encodeHTMLEntities(inputString);
            }

            // The 3 counts '<', '/' and '>' around the name. For "<a>x</a>" the closing tag is at
            // 4, giving 8, the string's length, so the postfix is empty.
            int endOfCurrentProcessingString = endOfCurrentNode + nodeName.Length + 3;

            if (endOfCurrentProcessingString >= currentProcessingString.Length)
            {
                postfixString = "";
            }
            else
            {
                postfixString = fixHTMLEntitiesInXML(currentProcessingString.Substring(endOfCurrentProcessingString));
            }

            int startOfCurrentProcessingString = 0;
            int currentProcessingStringLength = 0;
            // The content starts right after the '>' of the opening tag; position is 0 because the
            // working string starts at '<'.
            startOfCurrentProcessingString = position + endOfNode + 1;
            currentProcessingStringLength = endOfCurrentNode - startOfCurrentProcessingString;

            currentProcessingString = string.Format("<{0}>{1}</{2}>", tagText, fixHTMLEntitiesInXML(currentProcessingString.Substring(startOfCurrentProcessingString, currentProcessingStringLength)), nodeName);

            return string.Format("{0}{1}{2}", prefixString, currentProcessingString, postfixString);
        }

        private static string encodeHTMLEntities(string inputString)
        {
            if (inputString != "")
            {
                // "&" is replaced first so that ampersands added by the later replacements are not
                // escaped again.
                inputString = inputString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            }
            return inputString;
        }
    }
}
