namespace ControlProfile
{
    /// <summary>
    /// Snapshot of a profile line for undo: its vertices (in Vertices) and which of them is the
    /// centre point D.
    /// </summary>
    public class ProfileState : ControlLayerManagement.Models.GeometryState
    {
        public int PointDIndex { get; set; }
    }
}
