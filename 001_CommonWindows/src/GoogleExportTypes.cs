namespace CommonWindows
{
    /// <summary>
    /// What WindowGoogleExportDialog was asked for: save the view as a KMZ file, or open it in Google Earth.
    /// </summary>
    public enum GoogleExportTypes
    {
        Kmz,
        GoogleEarth,
        SaveAsKmz = Kmz,
        OpenInGoogleEarth = GoogleEarth
    }
}
