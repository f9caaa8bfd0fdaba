namespace MapLib
{
    /// <summary>
    /// How a statistics table is written: English and HumanReadable as aligned columns (English
    /// always with English number formats), Csv comma separated, Tab tab separated.
    /// </summary>
    public enum StatsFormat
    {
        English,
        HumanReadable,
        Csv,
        Tab,
    }
}
