namespace CommonLib.HelperCode
{
    public static class PermissionExtensions
    {
        /// <summary>
        /// Whether the feature may be used in full: only Granted counts, not a demonstration.
        /// </summary>
        public static bool Has(this Permission permission)
        {
            return permission == Permission.Granted;
        }
    }
}
