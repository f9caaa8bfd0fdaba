namespace ControlOverlays
{
    /// <summary>
    /// Letter names for the points of a line, as spreadsheet columns: 0 is "A", 25 is "Z", 26 is
    /// "AA", 27 is "AB" and so on.
    /// </summary>
    public static class ABCPointNames
    {
        public static string IndexToName(int index)
        {
            if (index < 0)
            {
                return string.Empty;
            }
            var name = string.Empty;
            var n = index + 1;
            while (n > 0)
            {
                var remainder = (n - 1) % 26;
                name = (char)('A' + remainder) + name;
                n = (n - 1) / 26;
            }
            return name;
        }

        /// <summary>
        /// The index a name stands for, or -1 when the name is not made of capital letters only.
        /// </summary>
        public static int NameToIndex(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            long n = 0;
            foreach (var c in name)
            {
                if (c < 'A' || c > 'Z')
                {
                    return -1;
                }
                n = n * 26 + (c - 'A' + 1);
                if (n > int.MaxValue)
                {
                    return -1;
                }
            }
            return (int)(n - 1);
        }
    }
}
