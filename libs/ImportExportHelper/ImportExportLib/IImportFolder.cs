namespace ImportExportLib
{
    /// <summary>
    /// An importer that reads a folder, chosen in a folder dialog.
    /// </summary>
    public interface IImportFolder : IImport
    {
        string FolderDialogDescription { get; }
    }
}
