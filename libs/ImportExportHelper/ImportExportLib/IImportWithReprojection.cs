using ImportExportLib.ReprojectionHelpers;

namespace ImportExportLib
{
    /// <summary>
    /// An importer whose coordinates the user says the projection and units of; they are moved
    /// into the UTM zone of the import.
    /// </summary>
    public interface IImportWithReprojection
    {
        SelectProjectionData Projection { get; }
    }
}
