namespace CommonLib.HelperCode
{
    /// <summary>
    /// Whether an end of a fitted design is held at the height of the ground fit there.
    /// </summary>
    public enum LockableEnum
    {
        Unlocked,
        Locked,
    }
}
