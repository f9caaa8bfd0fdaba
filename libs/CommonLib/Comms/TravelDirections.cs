namespace CommonLib.Comms
{
    /// <summary>
    /// Which way a machine moves relative to where it faces.
    /// </summary>
    public enum TravelDirections
    {
        Forwards,
        Backwards
    }
}
