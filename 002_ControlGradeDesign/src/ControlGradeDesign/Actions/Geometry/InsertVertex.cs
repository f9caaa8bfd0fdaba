using ControlLayerManagement;
using ControlLayerManagement.Models;
using CommonLib;
using ScriptableActions;
using System;
using System.Windows;

namespace ControlGradeDesign.Actions.Geometry
{
  /// <summary>
  /// An Action record for inserting a vertex into a geometry layer between two given vertices.
  /// </summary>
  public class InsertVertex : UndoableAction
  {
    /// <summary>
    /// These names line up with the layer, the two vertex indices, x and y passed to FormatScript.
    /// </summary>
    private static readonly string[] ARGUMENT_NAMES = new string[] { "layer", "vertex1", "vertex2", "x", "y" };

    protected IGeometryLayer _layer;
    protected int _vertexIndex1;
    protected int _vertexIndex2;
    private Point _newCoordinates;
    private GeometryState _geometryState;

    /// <summary>
    /// Initializes a new instance of the InsertVertex class.
    /// </summary>
    /// <param name="layer">The layer to insert the new vertex into</param>
    /// <param name="vertexIndex1">The index of one of the vertices to insert between</param>
    /// <param name="vertexIndex2">The index of the other vertex to insert between</param>
    /// <param name="x">The x-coordinate of the new vertex</param>
    /// <param name="y">The y-coordinate of the new vertex</param>
    /// <exception cref="ArgumentNullException">If the layer is null</exception>
    public InsertVertex(LayerVariables layer, int vertexIndex1, int vertexIndex2, double x, double y)
    {
      if (layer == null)
        throw new ArgumentNullException("layer");
      // This cast gives null for a layer that is not an IGeometryLayer, and then Execute throws.
      _layer = layer as IGeometryLayer;
      _vertexIndex1 = vertexIndex1;
      _vertexIndex2 = vertexIndex2;
      // save the Point for ease of use
      _newCoordinates = new Point(x, y);
      // The script keeps x and y as separate values, while the action itself stores them as one
      // Point.
      _Script = this.FormatScript(ARGUMENT_NAMES, new object[] { layer, vertexIndex1, vertexIndex2, x, y });
      TargetCollection = null;
      TargetItem = _layer;
    }

    /// <summary>
    /// Save the state of the layer then insert the vertex.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Execute()
    {
      // The snapshot has to come before the insert, because the insert changes the vertex indices.
      _geometryState = _layer.GetGeometryState();
      // Unlike the delete actions, this does not check validity, so an insert that breaks the
      // shape is kept.
      _layer.InsertVertex(_vertexIndex1, _vertexIndex2, _newCoordinates);
      return true;
    }

    /// <summary>
    /// Reset the layer's geometry.
    /// </summary>
    /// <returns>True if the action executed work, False if it performed no work</returns>
    public override bool Undo()
    {
      _layer.ApplyGeometryState(_geometryState);
      return true;
    }
  }
}
