using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace MapLib
{
    public static class StatsFormatExtensions
    {
        /// <summary>
        /// Number formats that suit the table format: English ones for English, ones without
        /// group separators and with a point for Csv, the user's own otherwise.
        /// </summary>
        public static NumberFormatInfo GetCompatibleNumberFormat(this StatsFormat statsFormat)
        {
            switch (statsFormat)
            {
                case StatsFormat.English:
                    return CultureInfo.GetCultureInfo("en-US").NumberFormat;
                case StatsFormat.Csv:
                    var csv = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                    csv.NumberGroupSeparator = "";
                    return csv;
                default:
                    return CultureInfo.CurrentCulture.NumberFormat;
            }
        }

        /// <summary>
        /// Appends the rows, one line each: separated by commas (cells quoted where needed) for
        /// Csv, by tabs for Tab, otherwise in columns padded to their widest cell.
        /// </summary>
        public static StringBuilder AppendTable(this StringBuilder builder, IEnumerable<string[]> rows, StatsFormat statsFormat)
        {
            var table = rows.ToList();
            switch (statsFormat)
            {
                case StatsFormat.Csv:
                    foreach (var row in table)
                        builder.AppendLine(string.Join(",", row.Select(csvCell)));
                    break;
                case StatsFormat.Tab:
                    foreach (var row in table)
                        builder.AppendLine(string.Join("\t", row));
                    break;
                default:
                    int columns = table.Count == 0 ? 0 : table.Max(r => r.Length);
                    var widths = new int[columns];
                    foreach (var row in table)
                        for (int c = 0; c < row.Length; c++)
                            widths[c] = Math.Max(widths[c], row[c]?.Length ?? 0);
                    foreach (var row in table)
                        builder.AppendLine(string.Join("  ", row.Select((cell, c) => (cell ?? "").PadRight(widths[c]))).TrimEnd());
                    break;
            }
            return builder;
        }

        private static string csvCell(string cell)
        {
            cell = cell ?? "";
            return cell.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0 ? "\"" + cell.Replace("\"", "\"\"") + "\"" : cell;
        }
    }
}
