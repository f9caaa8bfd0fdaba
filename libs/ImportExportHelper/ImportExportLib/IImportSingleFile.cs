namespace ImportExportLib
{
    /// <summary>
    /// An importer that reads one file, chosen in a file dialog.
    /// </summary>
    public interface IImportSingleFile : IImport
    {
        /// <summary>
        /// E.g. ".las".
        /// </summary>
        string Extension { get; }

        /// <summary>
        /// E.g. "LAS files (*.las)|*.las".
        /// </summary>
        string FileDialogFilter { get; }
    }
}
