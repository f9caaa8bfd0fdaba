namespace ControlLayerManagement
{
    /// <summary>
    /// Handles the layer panel's routed events (LayerRemove, LayerVisibilityIn3dChanged).
    /// </summary>
    public delegate void LayerEventHandler(object sender, LayerEventArgs e);
}
