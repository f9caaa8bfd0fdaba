using System;
using System.Windows;
using CommonLib.HelperCode;

namespace MapLib.Design_Tools
{
    /// <summary>
    /// The numbers a dam cross-section was made from, kept with its profile: a wall of the crest
    /// width at the wall height on the outline (offset 0), the inside batter down to the floor's
    /// default height (0), and the batters as horizontal run per unit of rise.
    /// ManuallyUpdatedProfile is set while the profile's nodes are edited by hand instead.
    /// </summary>
    public class DamCrossSectionByNumbers : NotifyPropertyChanged
    {
        private double _crestWidth = 4;
        private double _wallHeight = 1;
        private double _insideBatter = 3;
        private double _outsideBatter = 3;
        private bool _manuallyUpdatedProfile;
        private bool _editSweepProfileNodesDirectly;

        public double CrestWidth
        {
            get { return _crestWidth; }
            set { setValue(ref _crestWidth, value); }
        }

        public double WallHeight
        {
            get { return _wallHeight; }
            set { setValue(ref _wallHeight, value); }
        }

        public double InsideBatter
        {
            get { return _insideBatter; }
            set { setValue(ref _insideBatter, value); }
        }

        public double OutsideBatter
        {
            get { return _outsideBatter; }
            set { setValue(ref _outsideBatter, value); }
        }

        public bool ManuallyUpdatedProfile
        {
            get { return _manuallyUpdatedProfile; }
            set { setValue(ref _manuallyUpdatedProfile, value); }
        }

        public bool EditSweepProfileNodesDirectly
        {
            get { return _editSweepProfileNodesDirectly; }
            set { setValue(ref _editSweepProfileNodesDirectly, value); }
        }

        /// <summary>
        /// Gives the profile the nodes and batters of these numbers (the inside to the right).
        /// </summary>
        public void ApplyTo(SweepProfile profile)
        {
            double half = Math.Max(0, CrestWidth) / 2;
            double inside = half + Math.Max(0, InsideBatter) * WallHeight;
            profile.Nodes.Clear();
            profile.Nodes.Add(new SweepNode(-half, WallHeight));
            profile.Nodes.Add(new SweepNode(half, WallHeight));
            profile.Nodes.Add(new SweepNode(inside, 0));
            double outsideAngle = batterAngle(OutsideBatter);
            double insideAngle = batterAngle(InsideBatter);
            profile.BatterLeft = new SweepBatter { Cut = outsideAngle, Fill = outsideAngle, MinLength = profile.BatterLeft.MinLength };
            profile.BatterRight = new SweepBatter { Cut = insideAngle, Fill = insideAngle, MinLength = profile.BatterRight.MinLength };
        }

        private static double batterAngle(double run)
        {
            return run > 0 ? Math.Atan(1 / run) * 180 / Math.PI : 90;
        }

        public DamCrossSectionByNumbers Clone()
        {
            return new DamCrossSectionByNumbers
            {
                _crestWidth = _crestWidth,
                _wallHeight = _wallHeight,
                _insideBatter = _insideBatter,
                _outsideBatter = _outsideBatter,
                _manuallyUpdatedProfile = _manuallyUpdatedProfile,
                _editSweepProfileNodesDirectly = _editSweepProfileNodesDirectly,
            };
        }
    }
}
