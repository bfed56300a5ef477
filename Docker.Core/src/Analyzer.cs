/*
 * Splits a string into alternating plain-text and hyperlink pieces and hands each piece, in input
 * order, to an IProcessor.
 */
using System;
using System.Text.RegularExpressions;

namespace Docker.Core
{
    public class Analyzer
    {
        public static void Split(string value, IProcessor processor)
        {
            Regex link = new Regex(@"(http|https):\/\/([\w_-]+(?:(?:\.[\w_-]+)+))([\w.,@?^=%&:\/~+#-]*[\w@?^=%&\/~+#-])", RegexOptions.IgnoreCase);

            var last = 0;
            var matches = link.Matches(value);
            foreach (Match match in matches)
            {
                if (match.Index != last)
                {
                    processor.AddText(value.Substring(last, match.Index - last));
                }
                processor.AddHyperlink(match.Value);
                last = match.Index + match.Length;
            }
            // Empty input, or input ending in a link, adds no trailing text.
            if (value.Length != last)
            {
                processor.AddText(value.Substring(last, value.Length - last));
            }
        }
    }
}
