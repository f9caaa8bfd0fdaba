namespace Mapper.HelperCode
{
  /// <summary>
  /// A enumeration to aid the DraggablePoint class in choosing its appearance
  /// through general labels.
  /// </summary>
  public enum DraggablePointTypes
  {
    /// <summary>
    /// Create a Draggable Point that is a circle.
    /// </summary>
    Circle = 0,

    /// <summary>
    /// Create a Draggable Point that is a square.
    /// </summary>
    Square = 1,

    /// <summary>
    /// Create a Draggable Point that is a triangle.
    /// </summary>
    Triangle = 2,

    /// <summary>
    /// Create a Draggable Point that is a cross.
    /// </summary>
    Cross = 3,

    /// <summary>
    /// Create a Draggable Point that has a custom appearance.
    /// </summary>
    Custom = 4,
  }
}
