namespace CommonLib.HelperCode
{
    /// <summary>
    /// How far the licence lets a feature be used. Granted is 0xff, the value callers test for
    /// full use; the zero default is the closed state.
    /// </summary>
    public enum Permission
    {
        ClosedForServiceOrMaintenance = 0,
        Demonstration = 1,
        Granted = 0xff
    }
}
