using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// The extension form of the text lookup, <c>"text".Translate()</c>.
    /// </summary>
    public static class TranslationExtensions
    {
        public static string Translate(this string text)
        {
            return Translation._(text);
        }
    }
}
