/*
 * Holds a 3D point path tied through IDs to a ditch track and its track data set.
 */
using CommonLib.HelperCode;
using System;
using System.Collections.Generic;
using System.Windows;

namespace JdEicHelpers
{
    public class DrainHeights
    {
        public Guid ID { get; set; }
        public Guid DitchTrackDataSetID { get; set; }
        public Guid DitchTrackID { get; set; }
        public List<XYZPoint> Path { get; set; }
    }
}
