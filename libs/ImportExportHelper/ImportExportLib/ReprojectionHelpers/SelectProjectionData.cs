namespace ImportExportLib.ReprojectionHelpers
{
    /// <summary>
    /// The projection and units of data being imported, as chosen on the wizard's projection
    /// input; the choices are those of the export's projection picker.
    /// </summary>
    public class SelectProjectionData : SelectProjectionData_WithInbuiltLalLonConversion
    {
    }
}
