using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record that adds new vertex to a geometry layer
  /// </summary>
  public class AddVertex : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer, x, y and segment passed to FormatScript.
    /// </summary>
    private static string[] ARGUMENT_NAMES = new string[] { "layer", "x", "y", "segment" };

    protected IGeometryLayer _layer;
    protected int _segmentIndex;
    private Point _newCoordinates;
    private GeometryState _geometryState;

    /// <summary>
    /// Initializes a new instance of the AddVertex class.
    /// </summary>
    /// <param name="layer">The layer to add the new vertex to</param>
    /// <param name="x">The x-coordinate of the new vertex</param>
    /// <param name="y">The y-coordinate of the new vertex</param>
    /// <param name="segment">The index of the segment to add the vertex to</param>
    /// <exception cref="ArgumentNullException">If the layer is null</exception>
    public AddVertex(LayerVariables layer, double x, double y, int segment)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      // This cast gives null for a layer that is not an IGeometryLayer, and then Execute throws.
      _layer = layer as IGeometryLayer;
      _newCoordinates = new Point(x, y);
      _segmentIndex = segment;
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, x, y, segment });
      TargetCollection = null;
      TargetItem = _layer;
    }

    /// <summary>
    /// Saves the state of hte layer then add the new vertex at the segment index
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The whole geometry is captured before the change, so Undo restores it rather than removing
      // a single vertex.
      _geometryState = _layer.GetGeometryState();
      // Execute reports work even if the segment index does not name an existing segment.
      _layer.AddVertex(_newCoordinates, _segmentIndex);
      return true;
    }

    /// <summary>
    /// Apply original lauyer geometry state.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      // This depends on Execute having run first, since _geometryState is only set there.
      _layer.ApplyGeometryState(_geometryState);
      return true;
    }
  }
}
