namespace Docker.Core
{
    /// <summary>
    /// This extension makes sure the first letter of a NOUN is in lowercase.
    /// Use this when you need to display the name of a model in sentences.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// Throws on an empty or null string, because index 0 is read without a check.
        /// </summary>
        public static string WithFirstLetterInLowercase(this string str) => $"{char.ToLowerInvariant(str[0])}{str.Substring(1)}";
        public static string CapitalizingFirstLetter(this string str) => $"{char.ToUpperInvariant(str[0])}{str.Substring(1)}";
    }
}
