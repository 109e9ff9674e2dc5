using System;

namespace RenviNix.Utils
{
    static class XMLParser
    {
        public static string fixHTMLEntitiesInXML(string inputString)
        {
            int position = -1;

            position = inputString.IndexOf('<');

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

            if (endOfNode == -1)
            {
                // Without a closing '>' or a matching end tag, the whole input is escaped as plain
                // text.
                return encodeHTMLEntities(inputString);
            }

            int start = 1;

            int length = endOfNode - 1;

            // Everything between the first '<' and '>' is taken as the name, so "<a>" gives "a".
            string nodeName = currentProcessingString.Substring(start, length);

            int endOfCurrentNode = -1;

            endOfCurrentNode = currentProcessingString.IndexOf(string.Format("</{0}>", nodeName));

            if (endOfCurrentNode == -1)
            {
                return encodeHTMLEntities(inputString);
            }

            // The closing tag "</name>" is the name plus 3 characters, so for "vol" found at index
            // 10 the element ends at 16.
            int endOfCurrentProcessingString = endOfCurrentNode + nodeName.Length + 3;

            if (endOfCurrentProcessingString >= currentProcessingString.Length)
            {
                postfixString = "";
            }
            else
            {
                // Text after the element is handled as further siblings.
                postfixString = fixHTMLEntitiesInXML(currentProcessingString.Substring(endOfCurrentProcessingString));
            }

            int startOfCurrentProcessingString = 0;
            int currentProcessingStringLength = 0;
            // The opening tag "<name>" is the name plus 2 characters; position is 0 because the
            // working string starts at '<'.
            startOfCurrentProcessingString = position + nodeName.Length + 2;
            currentProcessingStringLength = endOfCurrentNode - startOfCurrentProcessingString;

            // Element content is processed recursively, keeping nested tags.
            currentProcessingString = string.Format("<{0}>{1}</{0}>", nodeName, fixHTMLEntitiesInXML(currentProcessingString.Substring(startOfCurrentProcessingString, currentProcessingStringLength)));

            return string.Format("{0}{1}{2}", prefixString, currentProcessingString, postfixString);
        }

        private static string encodeHTMLEntities(string inputString)
        {
            if (inputString != "")
            {
                // & must be replaced first, or the & in the entities added afterwards would be
                // escaped again.
                inputString = inputString.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
            }
            return inputString;
        }
    }
}
