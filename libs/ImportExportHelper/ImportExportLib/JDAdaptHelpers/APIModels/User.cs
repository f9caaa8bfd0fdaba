namespace ImportExportLib.JDAdaptHelpers.APIModels
{
    /// <summary>
    /// The signed-in user of the operations-center window; set once the sign-in has succeeded.
    /// </summary>
    public class User
    {
    }
}
