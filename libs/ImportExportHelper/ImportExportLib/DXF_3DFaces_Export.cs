namespace ImportExportLib
{
    /// <summary>
    /// The DXF 3-D faces control file. The export window (WindowExportDxf) writes it itself through
    /// netDxf, with the markers and lines from DotSpatialHelpers.ToDXFMarkers and ToDXFLines.
    /// </summary>
    public class DXF_3DFaces_Export
    {
        public static string DefaultFileDialogFilter => "DXF 3D faces (*.dxf)|*.dxf";
    }
}
