namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// The character between the columns of a delimited text file.
    /// </summary>
    public enum ImportFileDelimiters
    {
        Comma,
        Tab,
        Semicolon,
        Space,
    }
}
