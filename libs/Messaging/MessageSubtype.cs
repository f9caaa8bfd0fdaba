namespace Messaging
{
    /// <summary>
    /// What a system message reports.
    /// </summary>
    public enum MessageSubtype
    {
        /// <summary>A variable of the project changed, so the project needs saving.</summary>
        VariableChanged,
        /// <summary>A layer's graphics (its geometry) changed.</summary>
        GraphicsChanged,
        /// <summary>A layer's data changed.</summary>
        DataCollectorChanged
    }
}
