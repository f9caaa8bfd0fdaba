using Ionic.Zip;
using CommonLib;
using System;
using System.ComponentModel;
using System.Windows;

#region ExportFileType

namespace ControlGradeDesign.HelperCode
{
  /// <summary>
  /// Lists the export file types
  /// </summary>
  public enum ExportFileType
  {
    /// <summary>
    /// Export Type is T3RRA Cutta Xml
    /// </summary>
    [Description("T3RRA Cutta (*.tci)")]
    TCI = 0,

    /// <summary>
    /// Export Type is Field Level II XML
    /// </summary>
    [Description("Field Level II for FMX/TMX (*.gps)")]
    DotGPS = 1,

    /// <summary>
    /// Export Type is Shape (*.shp)
    /// </summary>
    [Description("SBG SmartProfiler Shapes (*.shp)")]
    SHP = 2,

    /// <summary>
    /// Export Type is comma separated value table (*.csv)
    /// </summary>
    [Description("Comma separated values (*.csv)")]
    CSV = 3,

    /// <summary>
    /// Export Type is Ezigrade file (*.ezigrade)
    /// </summary>
    [Description("Ezigrade (*.ezigrade)")]
    Ezigrade = 4,

    /// <summary>
    /// Export Type is DXF 3dFaces (*.dxf)
    /// </summary>
    [Description("DXF 3D faces (*.dxf)")]
    Dxf3dFaces = 5,

    /// <summary>
    /// Export Type is field level XML (*.xml)
    /// </summary>
    [Description("Field level XML (*.xml)")]
    FieldLevelXML = 6,
  }
}

#endregion ExportFileType
