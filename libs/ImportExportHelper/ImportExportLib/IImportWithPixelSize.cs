namespace ImportExportLib
{
    /// <summary>
    /// An importer whose points are gridded into a surface of the chosen cell size, in metres.
    /// </summary>
    public interface IImportWithPixelSize
    {
        double PixelSize { get; set; }
    }
}
