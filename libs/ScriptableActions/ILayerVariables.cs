namespace ScriptableActions
{
    /// <summary>
    /// Marks the layers that actions and scripts work on.
    /// </summary>
    public interface ILayerVariables
    {
    }
}
