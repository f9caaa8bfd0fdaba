/*
 * Collects the CSV export settings and an output coordinate system, then gives back a DotSpatial
 * ProjectionInfo. Picking a coordinate system type refills the category list and selects its first
 * entry, and picking a category refills the projection list, sorts it and selects its first entry,
 * so each choice cascades down through dependency property callbacks. Callers can preset that
 * cascade with SetProjectionToUtm or SetProjectionToWgs84, show the window, read IsCancelled and
 * then call GetSelectedProjectionInfo. That call returns either the chosen named projection or a
 * local projection around a benchmark, built from a PROJ.4 string.
 */
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using DotSpatial.Projections;
using DotSpatial.Projections.ProjectedCategories;
using ImportExportLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ImportExportLib.ReprojectionHelpers;

namespace ControlGradeDesign.Windows
{
    public partial class WindowSelectProjectionForCsvOutput : WindowBase
    {
        /// <summary>
        /// These labels are both the entries offered in ElevationUnitsOptions and the exact strings
        /// GetSelectedProjectionInfo compares Units against, so changing one label changes both
        /// sides.
        /// </summary>
        public static string METERS_LABEL = "Meters";
        public static string FEET_LABEL = "Feet";
        public static string US_FEET_LABEL = "US Survey Feet";

        public WindowSelectProjectionForCsvOutput()
        {
            InitializeComponent();
            // Defaults are applied in the Loaded handler rather than here, so they take effect
            // only once the window is shown.
            this.Loaded += windowSelectProjectionForCsvOutput_Loaded;
        }

        /// <summary>
        /// Because this runs at load time, it overwrites IsCancelled with true and DateColumnText
        /// with today's date, even if a caller set them before showing the window. Leaving
        /// IsCancelled true means any way of closing other than OK reads as a cancel.
        /// </summary>
        private void windowSelectProjectionForCsvOutput_Loaded(object sender, RoutedEventArgs e)
        {
            // defaults
            this.IsCancelled = true;
            // The window is its own DataContext, so XAML bindings reach these dependency
            // properties directly.
            this.DataContext = this;

            // In a .NET custom format string, "/" is replaced by the current culture's date
            // separator, so a culture using "." produces dots, not slashes.
            this.DateColumnText = DateTime.Today.ToString("dd/MM/yyyy");
        }

        /// <summary>
        /// Order matters: setting the type first rebuilds the categories, setting the category
        /// rebuilds Projections, and only then can the matching UTM entry be found in that list.
        /// </summary>
        public void SetProjectionToUtm(int utmZone, string utmNs)
        {
            this.SelectedCoordinateSystemType = "Projected";
            // If no category named UtmWgs1984 exists, the category becomes null, the category
            // callback skips its work, and the projection search below runs over whatever list was
            // already loaded.
            this.SelectedCoordinateSystemCategory = this.CoordinateSystemCategories.Where(c => c == "UtmWgs1984").FirstOrDefault();
            // A zone of zero or less means no zone is known, so the else branch picks a default
            // instead.
            if (utmZone > 0)
            {
                // A match needs the same zone number, the WGS 1984 ellipsoid, a
                // Transverse_Mercator transform, and a hemisphere that agrees with utmNs. Only
                // exactly "S" selects the south variant; "N", "s" or any other value selects
                // north.
                var p = this.Projections.Where(pr => pr.Projection.Zone == utmZone &&
                                                     pr.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984 &&
                                                     pr.Projection.Transform.Name == "Transverse_Mercator" && pr.Projection.IsSouth == (utmNs == "S")).FirstOrDefault();
                // When nothing matches, SelectedProjection keeps the first entry chosen by the
                // category cascade.
                if (p != null)
                {
                    this.SelectedProjection = p;
                }
            }
            else
            {
                // The fallback is zone 15 in the northern hemisphere, found with the same WGS 1984
                // and Transverse_Mercator filter.
                var p = this.Projections.Where(pr => pr.Projection.Zone == 15 &&
                                                     pr.Projection.GeographicInfo.Datum.Spheroid.KnownEllipsoid == Proj4Ellipsoid.WGS_1984 &&
                                                     pr.Projection.Transform.Name == "Transverse_Mercator" && pr.Projection.IsSouth == false).FirstOrDefault();
                if (p != null)
                {
                    this.SelectedProjection = p;
                }
            }
        }

        /// <summary>
        /// Uses the same type, then category, then projection order as SetProjectionToUtm, here for
        /// the geographic WGS 1984 system.
        /// </summary>
        public void SetProjectionToWgs84()
        {
            this.SelectedCoordinateSystemType = "Geographic";
            this.SelectedCoordinateSystemCategory = this.CoordinateSystemCategories.Where(c => c == "World").FirstOrDefault();
            // If no projection is named GCS_WGS_1984, SelectedProjection becomes null, which
            // GetSelectedProjectionInfo cannot use in the named-system branch.
            this.SelectedProjection = this.Projections.Where(c => c.Name == "GCS_WGS_1984").FirstOrDefault();
        }

        /// <summary>
        /// Reset to true on load and set to false only by a confirmed OK, so callers read it after
        /// the window closes.
        /// </summary>
        public bool IsCancelled { get; set; }

        #region CSV Options

        public ImportFileDelimiters FileDelimiter
        {
            get
            {
                return (ImportFileDelimiters)GetValue(GenericFileDelimitersProperty);
            }
            set
            {
                SetValue(GenericFileDelimitersProperty, value);
            }
        }
        /// <summary>
        /// The field name differs from the registered name "FileDelimiter", which is the name XAML
        /// bindings must use. The default delimiter is Tab.
        /// </summary>
        public static readonly DependencyProperty GenericFileDelimitersProperty = DependencyProperty.Register("FileDelimiter", typeof(ImportFileDelimiters), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(ImportFileDelimiters.Tab));

        public bool ForceCultureInvariantNumberFormat
        {
            get
            {
                return (bool)GetValue(ForceCultureInvariantNumberFormatProperty);
            }
            set
            {
                SetValue(ForceCultureInvariantNumberFormatProperty, value);
            }
        }
        /// <summary>
        /// Defaults to true, so numbers are written in invariant format unless the user turns it
        /// off.
        /// </summary>
        public static readonly DependencyProperty ForceCultureInvariantNumberFormatProperty = DependencyProperty.Register("ForceCultureInvariantNumberFormat", typeof(bool), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(true));

        public bool IncludeColumnHeaders
        {
            get
            {
                return (bool)GetValue(IncludeColumnHeadersProperty);
            }
            set
            {
                SetValue(IncludeColumnHeadersProperty, value);
            }
        }
        /// <summary>
        /// Defaults to true. Unchecking the headers box also clears UseDateColumn through
        /// checkBoxHeaders_Unchecked.
        /// </summary>
        public static readonly DependencyProperty IncludeColumnHeadersProperty = DependencyProperty.Register("IncludeColumnHeaders", typeof(bool), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(true));

        public bool UseDateColumn
        {
            get
            {
                return (bool)GetValue(UseDateColumnProperty);
            }
            set
            {
                SetValue(UseDateColumnProperty, value);
            }
        }
        /// <summary>
        /// Defaults to false, so no date column is written unless the user enables it.
        /// </summary>
        public static readonly DependencyProperty UseDateColumnProperty = DependencyProperty.Register("UseDateColumn", typeof(bool), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(false));

        public string DateColumnText
        {
            get
            {
                return (string)GetValue(DateColumnTextProperty);
            }
            set
            {
                SetValue(DateColumnTextProperty, value);
            }
        }
        /// <summary>
        /// Starts null and receives today's date when the window loads.
        /// </summary>
        public static readonly DependencyProperty DateColumnTextProperty = DependencyProperty.Register("DateColumnText", typeof(string), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(null));

        public ScopedCoordinateSystemTypes CoordinateSystemType
        {
            get
            {
                return (ScopedCoordinateSystemTypes)GetValue(GenericCoordinateSystemTypesProperty);
            }
            set
            {
                SetValue(GenericCoordinateSystemTypesProperty, value);
            }
        }
        /// <summary>
        /// Defaults to LatLon. GetSelectedProjectionInfo only tests for NamedSystem, so every other
        /// value, this default included, goes to the local projection branch.
        /// </summary>
        public static readonly DependencyProperty GenericCoordinateSystemTypesProperty = DependencyProperty.Register("CoordinateSystemType", typeof(ScopedCoordinateSystemTypes), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(ScopedCoordinateSystemTypes.LatLon));

        public LocalProjectionTypes LocalProjectionType
        {
            get
            {
                return (LocalProjectionTypes)GetValue(LocalProjectionTypeProperty);
            }
            set
            {
                SetValue(LocalProjectionTypeProperty, value);
            }
        }
        /// <summary>
        /// Defaults to TransverseMercator, which is also the branch any unlisted value falls to in
        /// GetSelectedProjectionInfo.
        /// </summary>
        public static readonly DependencyProperty LocalProjectionTypeProperty = DependencyProperty.Register("LocalProjectionType", typeof(LocalProjectionTypes), typeof(WindowSelectProjectionForCsvOutput), new PropertyMetadata(LocalProjectionTypes.TransverseMercator));

        public List<string> CoordinateSystemTypes
        {
            get
            {
                return (List<string>)GetValue(CoordinateSystemTypeProperty);
            }
            set
            {
                SetValue(CoordinateSystemTypeProperty, value);
            }
        }
        /// <summary>
        /// A reference-type default in property metadata is one instance shared by every window of
        /// this type, so it must be replaced rather than mutated. Its two strings are the only
        /// values onSelectedCoordinateSystemTypeChanged accepts.
        /// </summary>
        public static readonly DependencyProperty CoordinateSystemTypeProperty = DependencyProperty.Register(
            "CoordinateSystemTypes",
            typeof(List<string>),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(new List<string>() { "Geographic", "Projected" }, OnCoordinateSystemTypePropertyChanged));

        public static void OnCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }



        public List<string> ElevationUnitsOptions
        {
            get
            {
                return (List<string>)GetValue(ElevationUnitsOptionsProperty);
            }
            set
            {
                SetValue(ElevationUnitsOptionsProperty, value);
            }
        }
        /// <summary>
        /// Like the other list defaults, this list is shared across instances. It holds the three
        /// unit labels that Units is matched against.
        /// </summary>
        public static readonly DependencyProperty ElevationUnitsOptionsProperty = DependencyProperty.Register(
            "ElevationUnitsOptions",
            typeof(List<string>),
            typeof(WindowSelectProjectionForCsvOutput),
            new UIPropertyMetadata(new List<string> { METERS_LABEL, FEET_LABEL, US_FEET_LABEL }));

        public string Units
        {
            get
            {
                return (string)GetValue(UnitsProperty);
            }
            set
            {
                SetValue(UnitsProperty, value);
            }
        }
        /// <summary>
        /// Defaults to meters. GetSelectedProjectionInfo compares it with ordinal, case-sensitive
        /// string equality, so a value outside the three labels makes that method return null.
        /// </summary>
        public static readonly DependencyProperty UnitsProperty = DependencyProperty.Register(
            "Units",
            typeof(string),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(METERS_LABEL, OnElevationUnitsPropertyChanged));

        public static void OnElevationUnitsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        public List<string> CoordinateSystemCategories
        {
            get
            {
                return (List<string>)GetValue(CoordinateSystemCategoriesProperty);
            }
            set
            {
                SetValue(CoordinateSystemCategoriesProperty, value);
            }
        }
        /// <summary>
        /// Starts as an empty shared list. onSelectedCoordinateSystemTypeChanged assigns a new list
        /// whenever the type changes.
        /// </summary>
        public static readonly DependencyProperty CoordinateSystemCategoriesProperty = DependencyProperty.Register(
            "CoordinateSystemCategories",
            typeof(List<string>),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(new List<string>(), OnCoordinateSystemCategoriesPropertyChanged));

        public static void OnCoordinateSystemCategoriesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        public string SelectedCoordinateSystemType
        {
            get
            {
                return (string)GetValue(SelectedCoordinateSystemTypeProperty);
            }
            set
            {
                SetValue(SelectedCoordinateSystemTypeProperty, value);
            }
        }
        /// <summary>
        /// The default is string.Empty, and WPF invokes the callback only when the value actually
        /// changes. Assigning the current type again therefore does not rebuild the categories.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemTypeProperty = DependencyProperty.Register(
            "SelectedCoordinateSystemType",
            typeof(string),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(string.Empty, OnSelectedCoordinateSystemTypePropertyChanged));

        /// <summary>
        /// Static callbacks only receive the DependencyObject, so the cast forwards the change to
        /// the instance that owns it.
        /// </summary>
        public static void OnSelectedCoordinateSystemTypePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).onSelectedCoordinateSystemTypeChanged();
        }

        public string SelectedCoordinateSystemCategory
        {
            get
            {
                return (string)GetValue(SelectedCoordinateSystemCategoryProperty);
            }
            set
            {
                SetValue(SelectedCoordinateSystemCategoryProperty, value);
            }
        }
        /// <summary>
        /// Setting this rebuilds Projections through the callback below. Null is allowed and leaves
        /// the current projection list untouched.
        /// </summary>
        public static readonly DependencyProperty SelectedCoordinateSystemCategoryProperty = DependencyProperty.Register(
            "SelectedCoordinateSystemCategory",
            typeof(string),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(null, OnSelectedCoordinateSystemCategoryPropertyChanged));

        public static void OnSelectedCoordinateSystemCategoryPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).onSelectedCoordinateSystemCategoryChanged();
        }

        public List<ProjectionInfoHolder> Projections
        {
            get
            {
                return (List<ProjectionInfoHolder>)GetValue(ProjectionsProperty);
            }
            set
            {
                SetValue(ProjectionsProperty, value);
            }
        }
        /// <summary>
        /// Replaced as a whole by onSelectedCoordinateSystemCategoryChanged each time the category
        /// changes.
        /// </summary>
        public static readonly DependencyProperty ProjectionsProperty = DependencyProperty.Register(
            "Projections",
            typeof(List<ProjectionInfoHolder>),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(new List<ProjectionInfoHolder>(), OnProjectionsPropertyChanged));

        public static void OnProjectionsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

        }

        public ProjectionInfoHolder SelectedProjection
        {
            get
            {
                return (ProjectionInfoHolder)GetValue(SelectedProjectionProperty);
            }
            set
            {
                SetValue(SelectedProjectionProperty, value);
            }
        }
        /// <summary>
        /// The value the named-system branch of GetSelectedProjectionInfo reads.
        /// </summary>
        public static readonly DependencyProperty SelectedProjectionProperty = DependencyProperty.Register(
            "SelectedProjection",
            typeof(ProjectionInfoHolder),
            typeof(WindowSelectProjectionForCsvOutput),
            new FrameworkPropertyMetadata(null, OnSelectedProjectionPropertyChanged));

        public static void OnSelectedProjectionPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((WindowSelectProjectionForCsvOutput)d).updateSelection();
        }

        /// <summary>
        /// Fills the category list for the chosen type, then selects its first category, which in
        /// turn rebuilds Projections.
        /// </summary>
        private void onSelectedCoordinateSystemTypeChanged()
        {
            var categories = new List<string>();

            switch (this.SelectedCoordinateSystemType)
            {
                case "Geographic":
                    {
                        categories.AddAll(KnownCoordinateSystems.Geographic.Names);
                        break;
                    }
                case "Projected":
                    {
                        categories.AddAll(KnownCoordinateSystems.Projected.Names);
                        break;
                    }
                default:
                    {
                        // Any type other than the two listed throws, including a return to the
                        // empty default.
                        throw new Exception("The coordinate system '" + this.SelectedCoordinateSystemType + "' could not be grokked?");
                    }
            }
            // The list is assigned before a category is selected, so the category callback finds
            // the new list in place. Indexing element zero throws if the list is empty.
            this.CoordinateSystemCategories = categories;
            this.SelectedCoordinateSystemCategory = this.CoordinateSystemCategories[0];
        }

        /// <summary>
        /// Builds a holder for every projection in the selected category, sorts the holders, and
        /// selects the first one.
        /// </summary>
        private void onSelectedCoordinateSystemCategoryChanged()
        {
            // Null arises when a preset lookup with FirstOrDefault finds no category, and in that
            // case the previous projections stay.
            if (this.SelectedCoordinateSystemCategory != null)
            {
                var projections = new List<ProjectionInfoHolder>();

                CoordinateSystemCategory category = null;

                // The category name is resolved against the currently selected type, so the type
                // must already be set, as the setter methods do.
                switch (this.SelectedCoordinateSystemType)
                {
                    case "Geographic":
                        {
                            category = KnownCoordinateSystems.Geographic.GetCategory(this.SelectedCoordinateSystemCategory);
                            break;
                        }
                    case "Projected":
                        {
                            category = KnownCoordinateSystems.Projected.GetCategory(this.SelectedCoordinateSystemCategory);
                            break;
                        }
                    default:
                        {
                            throw new Exception("The coordinate system '" + this.SelectedCoordinateSystemType + "' could not be grokked?");
                        }
                }

                foreach (var cs in category.Names)
                {
                    projections.Add(getProjectionInfoHolder(category.GetProjection(cs)));
                }

                // Holders are ordered by display name with NaturalSortComparer, and the result is
                // assigned as a new list.
                this.Projections = projections.OrderBy(n => n.Name, new NaturalSortComparer<string>(true)).ToList();

                // Selecting the first entry gives the dropdown a valid value after every category
                // change. It throws if the category has no projections.
                SelectedProjection = this.Projections[0];
            }
        }

        /// <summary>
        /// Picks the first non-blank name, going from projection to geographic system to datum to
        /// spheroid. For example, a projection with a blank Name but a geographic name set is shown
        /// under the geographic name.
        /// </summary>
        private ProjectionInfoHolder getProjectionInfoHolder(ProjectionInfo projection)
        {
            string projectionName = "Unknown";

            if (!string.IsNullOrWhiteSpace(projection.Name))
            {
                projectionName = projection.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Name))
            {
                projectionName = projection.GeographicInfo.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Name))
            {
                projectionName = projection.GeographicInfo.Datum.Name;
            }
            else if (!string.IsNullOrWhiteSpace(projection.GeographicInfo.Datum.Spheroid.Name))
            {
                projectionName = projection.GeographicInfo.Datum.Spheroid.Name;
            }
            else
            {
                // If all four names are blank, the label stays "Unknown" and the projection is
                // logged, but it is still added to the list.
                CommonLib.Telemetry.Info("Completely blank projection encountered", ("value", (object)projection));
            }

            return new ProjectionInfoHolder(projectionName, projection);
        }

        #endregion




        private void updateSelection()
        {
        }

        /// <summary>
        /// Plain CLR properties with no change notification, which the local branch of
        /// GetSelectedProjectionInfo reads. Northing and easting are in the units chosen by Units.
        /// </summary>
        public double LocalBenchmarkLatitude { get; set; }
        public double LocalBenchmarkLongitude { get; set; }
        public double LocalBenchmarkNorthing { get; set; }
        public double LocalBenchmarkEasting { get; set; }

        /// <summary>
        /// Confirms the dialog. If the date column is enabled and its text fails the CSV content
        /// check, the user must agree before the dialog closes.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (checkBoxDate.IsChecked == true && !CSV_Export.columnContentSanityCheck(DateColumnText))
            {
                // problem, ask for confirmation
                if (MessageBoxHelper.Show(
                    "The Date column content should not contain double quotes, newlines or commas." + System.Environment.NewLine + 
                    System.Environment.NewLine + 
                    "Do you really want to proceed?", 
                    "Alert", 
                    MessageBoxButton.YesNo, 
                    MessageBoxImage.None, 
                    MessageBoxResult.None, 
                    null) == MessageBoxResult.No)
                {             
                    // Answering No keeps the window open with IsCancelled still true, so the user
                    // can edit the text.
                    return;
                }
            }

            // Only this path marks the dialog as accepted. Answering Yes to the warning also
            // reaches here.
            this.IsCancelled = false;

            this.Close();
        }

        /// <summary>
        /// Closes without touching IsCancelled, which load set to true.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Returns the named projection, or builds a local projection from the benchmark and units.
        /// It returns null after showing a message when Units is not recognized.
        /// </summary>
        public DotSpatial.Projections.ProjectionInfo GetSelectedProjectionInfo()
        {
            DotSpatial.Projections.ProjectionInfo projectionInfo = null;


            if (this.CoordinateSystemType == ScopedCoordinateSystemTypes.NamedSystem)
            {
                // Requires SelectedProjection to be set; a null selection throws here.
                projectionInfo = this.SelectedProjection.Projection;
            }
            else
            {
                // implement local projection results

                double latZero = this.LocalBenchmarkLongitude;
                // The variable names cross over, but the string below still receives the latitude
                // as +lat_0 and the longitude as +lon_0, both read by PROJ as degrees.
                double lonZero = this.LocalBenchmarkLatitude;
                // The factor converts benchmark coordinates from the chosen unit to meters.
                double unitConversionFactor = 1.0;
                string projectionUnits = "m";

                if (this.Units == METERS_LABEL)
                {
                    unitConversionFactor = 1.0;
                    projectionUnits = "m";
                }
                else if (this.Units == FEET_LABEL)
                {
                    // 0.3048 is the international foot in meters.
                    unitConversionFactor = 0.3048;
                    projectionUnits = "ft";
                }
                else if (this.Units == US_FEET_LABEL)
                {
                    // This is the US survey foot, 1200/3937 meters.
                    unitConversionFactor = 0.304800609601219;
                    projectionUnits = "us-ft";
                }
                else
                {
                    // An unknown label aborts the build, and the caller receives null.
                    System.Windows.MessageBox.Show("Your units are not recognized?");
                    return null;
                }


                // PROJ.4 reads +x_0 and +y_0 in meters regardless of +units, hence the conversion.
                // For example, an easting of 1000 US survey feet becomes 304.800609601219.
                double falseEasting = this.LocalBenchmarkEasting * unitConversionFactor;
                double falseNorthing = this.LocalBenchmarkNorthing * unitConversionFactor;

                string result = string.Empty;

                switch (this.LocalProjectionType)
                {
                    case LocalProjectionTypes.Orthogonal:
                        {
                            // All three cases share the same parameter layout and differ only in
                            // the +proj name. Every number is formatted invariantly so that a
                            // comma decimal separator cannot corrupt the string.
                            result = "+proj=ortho +datum=WGS84 +lat_0=" + lonZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +lon_0=" + latZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +x_0=" + falseEasting.ToString(CultureInfo.InvariantCulture) +
                                                                   " +y_0=" + falseNorthing.ToString(CultureInfo.InvariantCulture) +
                                                                   " +units=" + projectionUnits +
                                                                   " +no_defs";
                            break;
                        }
                    case LocalProjectionTypes.LambertAzimuthalEqualArea:
                        {
                            result = "+proj=laea +datum=WGS84 +lat_0=" + lonZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +lon_0=" + latZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +x_0=" + falseEasting.ToString(CultureInfo.InvariantCulture) +
                                                                   " +y_0=" + falseNorthing.ToString(CultureInfo.InvariantCulture) +
                                                                   " +units=" + projectionUnits +
                                                                   " +no_defs";
                            break;
                        }
                    case LocalProjectionTypes.TransverseMercator:
                    // Any LocalProjectionTypes value not handled above falls through to transverse
                    // mercator.
                    default:
                        {
                            result = "+proj=tmerc +datum=WGS84 +lat_0=" + lonZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +lon_0=" + latZero.ToString(CultureInfo.InvariantCulture) +
                                                                   " +x_0=" + falseEasting.ToString(CultureInfo.InvariantCulture) +
                                                                   " +y_0=" + falseNorthing.ToString(CultureInfo.InvariantCulture) +
                                                                   " +units=" + projectionUnits +
                                                                   " +no_defs";
                            break;
                        }
                }

                // DotSpatial parses the assembled PROJ.4 definition into the returned
                // ProjectionInfo.
                projectionInfo = ProjectionInfo.FromProj4String(result);
            }

            return projectionInfo;
        }

        /// <summary>
        /// Turning off headers also turns off the date column, keeping the two options consistent.
        /// </summary>
        private void checkBoxHeaders_Unchecked(object sender, RoutedEventArgs e)
        {
            this.UseDateColumn = false;
        }
    }
}
