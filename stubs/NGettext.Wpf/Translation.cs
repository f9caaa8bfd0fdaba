// Stand-in for NGettext.Wpf's Translation (the package is not served): looks a text up in the
// served NGettext catalogue and formats the arguments into it.
using System.Globalization;
using NGettext;

namespace NGettext.Wpf
{
    public static class Translation
    {
        /// <summary>The catalogue texts are looked up in; with no translations loaded it gives the text back.</summary>
        public static ICatalog Localizer { get; } = new Catalog(CultureInfo.CurrentUICulture);

        public static string _(string msgId, params object[] args)
        {
            return args == null || args.Length == 0 ? Localizer.GetString(msgId) : Localizer.GetString(msgId, args);
        }

        /// <summary>The extension form, <c>"text".@_()</c>.</summary>
        public static string @_(this string msgId)
        {
            return Localizer.GetString(msgId);
        }
    }
}
