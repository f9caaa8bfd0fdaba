namespace CommonLib.HelperCode
{
    public static class GeometryValidityErrorsExtensions
    {
        /// <summary>
        /// A sentence for the user telling what is wrong with the geometry.
        /// </summary>
        public static string getValidationErrorMessage(this GeometryValidityErrors error)
        {
            if (error == GeometryValidityErrors.None)
                return "The geometry is valid.";
            return "The geometry is not valid: " + error.Description() + ".";
        }
    }
}
