namespace ControlGradeDesign.HelperCode
{
  /// <summary>
  /// This enumeration indicates the Cursor type to be displayed while a resource is in use.
  /// </summary>
  public enum MappingCursorType
  {
    /// <summary>
    /// Show the Standard Windows Cursor.
    /// </summary>
    Default = 0,

    /// <summary>
    /// Show the Magnifer cursor.
    /// </summary>
    Magnifier = 1,

    /// <summary>
    /// Show the MagnifierMinus cursor.
    /// </summary>
    MagnifierMinus = 2,

    /// <summary>
    /// Show the Pan cursor.
    /// </summary>
    Pan = 3,

    /// <summary>
    /// Show the DragObject cursor.
    /// </summary>
    DragObject = 4,

    /// <summary>
    /// Show the InspectPoint cursor.
    /// </summary>
    InspectPoint = 5,

    /// <summary>
    /// Show the InspectPass cursor.
    /// </summary>
    InspectPass = 6,

    /// <summary>
    /// Show the InspectHeading cursor.
    /// </summary>
    InspectHeading = 7,

    /// <summary>
    /// Show the InspectBox cursor.
    /// </summary>
    InspectBox = 8,

    /// <summary>
    /// Show the InspectBoxPlus cursor.
    /// </summary>
    InspectBoxPlus = 9,

    /// <summary>
    /// Show the InspectBoxMinux cursor.
    /// </summary>
    InspectBoxMinus = 10,

    /// <summary>
    /// Show the InspectCircle cursor.
    /// </summary>
    InspectCircle = 11,

    /// <summary>
    /// Show the InspectCirclePlus cursor.
    /// </summary>
    InspectCirclePlus = 12,

    /// <summary>
    /// Show the InspectCircleMinus cursor.
    /// </summary>
    InspectCircleMinus = 13,

    /// <summary>
    /// Show the InspectArea cursor.
    /// </summary>
    InspectArea = 14,

    /// <summary>
    /// Show the InspectAreaPlus cursor.
    /// </summary>
    InspectAreaPlus = 15,

    /// <summary>
    /// Show the InspectAreaMinus cursor.
    /// </summary>
    InspectAreaMinus = 16,

    /// <summary>
    /// Show the InspectAreaFreehand cursor.
    /// </summary>
    InspectAreaFreehand = 17,

    /// <summary>
    /// Show the InspectAreaFreehandPlus cursor.
    /// </summary>
    InspectAreaFreehandPlus = 18,

    /// <summary>
    /// Show the InspectAreaFreehandMinus cursor.
    /// </summary>
    InspectAreaFreehandMinus = 19,

    /// <summary>
    /// Show the InspectAreaMagicWand cursor.
    /// </summary>
    InspectAreaMagicWand = 20,

    /// <summary>
    /// Show the InspectAreaMagicWandPlus cursor.
    /// </summary>
    InspectAreaMagicWandPlus = 21,

    /// <summary>
    /// Show the InspectAreaMagicWandMinus cursor.
    /// </summary>
    InspectAreaMagicWandMinus = 22,

    /// <summary>
    /// Show the InspectAreaOutside cursor.
    /// </summary>
    InspectAreaOutside = 23,

    /// <summary>
    /// Show the DrawBoundary cursor.
    /// </summary>
    DrawBoundary = 24,

    /// <summary>
    /// Show the PickPoint cursor.
    /// </summary>
    PickPoint = 25,

    /// <summary>
    /// Show the Pencil cursor.
    /// </summary>
    Pencil = 26,

    /// <summary>
    /// Show the ScrollAll cursor.
    /// </summary>
    ScrollAll = 27,

    /// <summary>
    /// Show the SizeAll cursor.
    /// </summary>
    SizeAll = 28,

    /// <summary>
    /// Show the EyeDropper cursor.
    /// </summary>
    EyeDropper = 29,

    /// <summary>
    /// Show the PaintBrush cursor.
    /// </summary>
    PaintBrush = 30,

    /// <summary>
    /// Show the PaintBucket cursor.
    /// </summary>
    PaintBucket = 31,

    /// <summary>
    /// Show the Ruler cursor.
    /// </summary>
    Ruler = 32,

    /// <summary>
    /// Show the SlopeCross cursor.
    /// </summary>
    SlopeCross = 33,

    /// <summary>
    /// Show the SlopeCrossPlus cursor.
    /// </summary>
    SlopeCrossPlus = 34,

    /// <summary>
    /// Show the SlopeCrossMinus cursor.
    /// </summary>
    SlopeCrossMinus = 35,

    /// <summary>
    /// Show the NoCross cursor.
    /// </summary>
    NoCross = 36,

    /// <summary>
    /// Show the DrainCross cursor.
    /// </summary>
    DrainCross = 37,

    /// <summary>
    /// Show the Cross cursor.
    /// </summary>
    Cross = 38,

    /// <summary>
    /// Show the CrossA cursor.
    /// </summary>
    CrossA = 39,

    /// <summary>
    /// Show the CrossR cursor.
    /// </summary>
    CrossR = 40,

    /// <summary>
    /// Show the Bucket cursor (adding to the start of a sweep line).
    /// </summary>
    Bucket = 41,

    /// <summary>
    /// Show the LeftArrow cursor (adding to the end of a sweep line).
    /// </summary>
    LeftArrow = 42,

    /// <summary>
    /// Show the EditAutodrains cursor.
    /// </summary>
    EditAutodrains = 43,

    /// <summary>
    /// Show the EditAutodrainsAdd cursor.
    /// </summary>
    EditAutodrainsAdd = 44,

    /// <summary>
    /// Show the HandCross cursor (a fit may be placed here).
    /// </summary>
    HandCross = 45,

    /// <summary>
    /// Show the HandPlusCross cursor (a fit may be merged here).
    /// </summary>
    HandPlusCross = 46,

    /// <summary>
    /// Show the HandMinusCross cursor (a fit may be cleared here).
    /// </summary>
    HandMinusCross = 47,
  }
}
