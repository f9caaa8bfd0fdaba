namespace ImportExportLib
{
    /// <summary>
    /// An importer whose data comes from the RallaRia operations center rather than a file.
    /// </summary>
    public interface IImportRallaRiaOperationsCenter : IImport
    {
    }
}
