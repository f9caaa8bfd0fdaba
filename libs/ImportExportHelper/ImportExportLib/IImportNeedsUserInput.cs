namespace ImportExportLib
{
    /// <summary>
    /// An importer with options the user sets after the file is scanned, so the wizard doesn't
    /// import it at once.
    /// </summary>
    public interface IImportNeedsUserInput
    {
    }
}
