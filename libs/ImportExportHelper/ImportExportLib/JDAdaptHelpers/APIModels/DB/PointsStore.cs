using System.Collections.Generic;
using CommonLib.HelperCode;

namespace ImportExportLib.JDAdaptHelpers.APIModels.DB
{
    /// <summary>
    /// Points fetched from the operations center, held until they are imported.
    /// </summary>
    public class PointsStore
    {
        public List<XYZPoint> Points { get; set; } = new List<XYZPoint>();
    }
}
