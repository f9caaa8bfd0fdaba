namespace CommonLib.Comms
{
    /// <summary>
    /// How the implements are set up, from one to three machines. The order matters: every
    /// value from TwoFixed on has a second machine, and only ThreeFloat a third. With TwoFloat
    /// the two implements work as one.
    /// </summary>
    public enum ImplementConfiguration
    {
        Floating,
        TwoFixed,
        TwoFloat,
        ThreeFloat
    }
}
