/*
 * Holds a cascading coordinate-system choice for WPF binding: choosing a type ("Geographic" or
 * "Projected") fills the category list from DotSpatial's KnownCoordinateSystems and selects the
 * first category. Choosing a category builds the projection list and selects its first entry.
 * Property-changed callbacks run synchronously inside the setters, so one assignment to
 * SelectedCoordinateSystemType cascades through categories down to SelectedProjection. The two
 * Util methods drive this chain for UTM on WGS 1984 and for geographic WGS 1984, and they also set
 * the CoordinateSystemType enum, which the chain itself never changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using CommonLib.HelperCode;
using DotSpatial.Projections;
using ImportExportLib;
using CommonLib;
using ImportExportLib.ReprojectionHelpers;

namespace ControlGradeDesign.Windows
{
    public class CoordinateParams : DependencyObject
    {
        /// <summary>
        /// Registered under the name "CoordinateSystemType", which matches the CLR wrapper below
        /// rather than the field name; the default is LatLon.
        /// </summary>
        public static readonly DependencyProperty GenericCoordinateSystemTypesProperty = DependencyProperty.Register(
                    "CoordinateSystemType", typeof(ScopedCoordinateSystemTypes), typeof(CoordinateParams), new PropertyMetadata(ScopedCoordinateSystemTypes.LatLon));
        public ScopedCoordinateSystemTypes CoordinateSystemType
        {
            get => (ScopedCoordinateSystemTypes)GetValue(GenericCoordinateSystemTypesProperty);
            set => SetValue(GenericCoordinateSystemTypesProperty, value);
        }

        /// <summary>
        /// The default list in the metadata is a single instance shared by every CoordinateParams
        /// that never assigns its own; its two entries are the only values the type switches below
        /// accept.
        /// </summary>
        public static readonly DependencyProperty CoordinateSystemTypeProperty = DependencyProperty.Register(
                    "CoordinateSystemTypes", typeof(List<string>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<string>
                    {
                        "Geographic",
                        "Projected"
                    }, new PropertyChangedCallback(OnCoordinateSystemTypePropertyChanged)));
        public List<string> CoordinateSystemTypes
        {
            get => (List<string>)GetValue(CoordinateSystemTypeProperty);
            set => SetValue(CoordinateSystemTypeProperty, value);
        }
        public static void OnCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

        public static readonly DependencyProperty CoordinateSystemCategoriesProperty = DependencyProperty.Register(
                    "CoordinateSystemCategories", typeof(List<string>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<string>())
                );
        public List<string> CoordinateSystemCategories
        {
            get => (List<string>)GetValue(CoordinateSystemCategoriesProperty);
            set => SetValue(CoordinateSystemCategoriesProperty, value);
        }

        /// <summary>
        /// The default is an empty string, so the callback fires on the first real assignment; any
        /// value other than "Geographic" or "Projected" makes onSelectedCoordinateSystemTypeChanged
        /// throw.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemTypeProperty = DependencyProperty.Register(
                    "SelectedCoordinateSystemType", typeof(string), typeof(CoordinateParams), new FrameworkPropertyMetadata(string.Empty, new PropertyChangedCallback(OnSelectedCoordinateSystemTypePropertyChanged))
            );
        public string SelectedCoordinateSystemType
        {
            get => (string)GetValue(SelectedCoordinateSystemTypeProperty);
            set => SetValue(SelectedCoordinateSystemTypeProperty, value);
        }
        public static void OnSelectedCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoordinateParams)d).onSelectedCoordinateSystemTypeChanged();
        }

        /// <summary>
        /// The default is null, and onSelectedCoordinateSystemCategoryChanged ignores null, which
        /// lets the type handler clear the category without rebuilding projections.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemCategoryProperty = DependencyProperty.Register(
                    "SelectedCoordinateSystemCategory", typeof(string), typeof(CoordinateParams), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedCoordinateSystemCategoryPropertyChanged))
            );
        public string SelectedCoordinateSystemCategory
        {
            get => (string)GetValue(SelectedCoordinateSystemCategoryProperty);
            set => SetValue(SelectedCoordinateSystemCategoryProperty, value);
        }
        public static void OnSelectedCoordinateSystemCategoryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoordinateParams)d).onSelectedCoordinateSystemCategoryChanged();
        }

        /// <summary>
        /// Replaced as a whole new list on each category change rather than edited in place, so the
        /// setter always sees a different reference and raises a change.
        /// </summary>
        public static readonly DependencyProperty ProjectionsProperty = DependencyProperty.Register(
                    "Projections", typeof(List<ProjectionInfoHolder>), typeof(CoordinateParams), new FrameworkPropertyMetadata(new List<ProjectionInfoHolder>(), new PropertyChangedCallback(OnProjectionsPropertyChanged))
            );
        public List<ProjectionInfoHolder> Projections
        {
            get => (List<ProjectionInfoHolder>)GetValue(ProjectionsProperty);
            set => SetValue(ProjectionsProperty, value);
        }
        public static void OnProjectionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) { }

        public static readonly DependencyProperty SelectedProjectionProperty = DependencyProperty.Register(
                    "SelectedProjection", typeof(ProjectionInfoHolder), typeof(CoordinateParams), new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnSelectedProjectionPropertyChanged))
            );
        public ProjectionInfoHolder SelectedProjection
        {
            get => (ProjectionInfoHolder)GetValue(SelectedProjectionProperty);
            set => SetValue(SelectedProjectionProperty, value);
        }
        public static void OnSelectedProjectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CoordinateParams)d).updateSelection();
        }


        /// <summary>
        /// Rebuilds the category names for the chosen type and then forces a category selection,
        /// which in turn rebuilds Projections and SelectedProjection before this method returns.
        /// </summary>
        private void onSelectedCoordinateSystemTypeChanged()
        {
            var coordinateSystemCategories = new List<string>();

            switch (SelectedCoordinateSystemType)
            {
                case "Geographic":
                    coordinateSystemCategories.AddAll(KnownCoordinateSystems.Geographic.Names);
                    break;
                case "Projected":
                    coordinateSystemCategories.AddAll(KnownCoordinateSystems.Projected.Names);
                    break;
                default:
                    throw new Exception("The coordinate system '" + SelectedCoordinateSystemType + "' could not be grokked?");
            }

            // A fresh list is assigned so the dependency property sees a new reference and bound
            // lists refresh.
            CoordinateSystemCategories = coordinateSystemCategories;
            // Throws if the chosen type has no categories. The category is cleared first, so
            // setting it fires onSelectedCoordinateSystemCategoryChanged synchronously even when
            // the new type's first category has the same name as the old one.
            SelectedCoordinateSystemCategory = null;
            SelectedCoordinateSystemCategory = CoordinateSystemCategories[0];
        }
        /// <summary>
        /// Resolves the selected category name inside the currently selected type, wraps every
        /// projection in that category with a display name, and selects the first one after
        /// sorting.
        /// </summary>
        private void onSelectedCoordinateSystemCategoryChanged()
        {
            if (SelectedCoordinateSystemCategory != null)
            {
                // Update the list of available Coordinate System names
                var projections = new List<ProjectionInfoHolder>();
                CoordinateSystemCategory category = null;

                switch (SelectedCoordinateSystemType)
                {
                    case "Geographic":
                        category = KnownCoordinateSystems.Geographic.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    case "Projected":
                        category = KnownCoordinateSystems.Projected.GetCategory(SelectedCoordinateSystemCategory);
                        break;
                    default:
                        throw new Exception("The coordinate system '" + SelectedCoordinateSystemType + "' could not be grokked?");
                }

                foreach (var name in category.Names)
                {
                    // getProjectionInfoHolder supplies the display name, falling back through
                    // several names when the projection's own name is blank.
                    projections.Add(getProjectionInfoHolder(category.GetProjection(name)));
                }
                // Sorted by display name with NaturalSortComparer; Projections is replaced as a
                // new list.
                Projections = projections.OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();
                // Throws if the category yields no projections; otherwise this assignment fires
                // the SelectedProjection callback.
                SelectedProjection = Projections[0];
            }
        }


        private void updateSelection()
        {
        }

        #region Util

        /// <summary>
        /// If SelectedCoordinateSystemType is already "Projected", assigning it again raises no
        /// change, so the categories stay as they are; the same applies to the category if it is
        /// already "UtmWgs1984". If "UtmWgs1984" is not in the list, FirstOrDefault gives null,
        /// which the category handler ignores, leaving whatever projections were already loaded.
        /// </summary>
        public void SetProjectionToUtm(int utmZone, string utmNs)
        {
            CoordinateSystemType = ScopedCoordinateSystemTypes.Utm;
            SelectedCoordinateSystemType = "Projected";
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.Where(c => c == "UtmWgs1984").FirstOrDefault();
            // A zone above zero is matched on zone number, WGS 1984 ellipsoid, a
            // Transverse_Mercator transform and hemisphere; for example (33, "S") looks for zone
            // 33 south.
            if (utmZone > 0) {
                var match = Projections.Where(p => p.Projection.Zone == utmZone && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                                        && p.Projection.Transform.Name == "Transverse_Mercator" 
                                        && p.Projection.IsSouth == (utmNs == "S")).FirstOrDefault();
                // With no match, the projection chosen by the cascade (the first in sorted order)
                // stays selected.
                if (match != null) SelectedProjection = match;
            }
            else
            {
                // A zone of zero or less falls back to zone 15 north on WGS 1984.
                var match = Projections.Where(p => p.Projection.Zone == 15 && p.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984
                                                                       && p.Projection.Transform.Name == "Transverse_Mercator"
                                                                       && !p.Projection.IsSouth).FirstOrDefault();
                if (match != null)
                    SelectedProjection = match;
            }
        }

        /// <summary>
        /// Switches to the "World" geographic category and picks "GCS_WGS_1984"; if that name is
        /// missing, FirstOrDefault sets SelectedProjection to null.
        /// </summary>
        public void SetProjectionToWgs84()
        {
            CoordinateSystemType = ScopedCoordinateSystemTypes.LatLon;
            SelectedCoordinateSystemType = "Geographic";
            SelectedCoordinateSystemCategory = CoordinateSystemCategories.Where(c => c == "World").FirstOrDefault();
            SelectedProjection = Projections.Where(c => c.Name == "GCS_WGS_1984").FirstOrDefault();
        }

        /// <summary>
        /// Picks the first non-blank name from the projection, its geographic info, datum, then
        /// spheroid; for example, a blank projection name with GeographicInfo.Name "GCS_WGS_1984"
        /// yields that name.
        /// </summary>
        private ProjectionInfoHolder getProjectionInfoHolder(ProjectionInfo projection)
        {
            var name = "Unknown";

            if (!string.IsNullOrWhiteSpace(projection.Name))
            {
                name = projection.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
            {
                name = projection.GeographicInfo.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
            {
                name = projection.GeographicInfo.Datum.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
            {
                name = projection.GeographicInfo.Datum.Spheroid.Name;
            }
            else
            {
                // All four names are blank here, so the holder keeps the name "Unknown" and the
                // projection is logged through Telemetry.
                Telemetry.Info("Completely blank projection encountered",
                        ("value", projection));
            }

            return new ProjectionInfoHolder(name, projection);
        }

        #endregion Util

    }
}
