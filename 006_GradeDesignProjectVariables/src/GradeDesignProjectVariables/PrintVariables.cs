/*
 * Holds the title-block and legend settings used when printing a grade design. String fields start
 * with placeholder values and raise change notifications through setValue when assigned. Some
 * members are marked XmlIgnore and are left out of XML serialization, so they must be filled in
 * again after loading: the elevation ranges, the colour bar bitmap, the legend elevations, the
 * range-index flag and the derived logo name. The LogoText setter swaps two exact strings for the
 * default before storing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using System.Xml.Serialization;
using System.IO;
using System.Windows;

namespace GradeDesignProjectVariables
{
    /// <summary>
    /// Extends the library's NotifyPropertyChanged base, whose setValue stores a value and notifies
    /// under the names given.
    /// </summary>
    public class PrintVariables : NotifyPropertyChanged
    {
        private string _client = "Client";
        private string _project = "Project";
        private string _surveyedBy = "Surveyor";
        private string _designedBy = "Designer";
        private string _checkedBy = "Checker";
        private string _description = "Description";
        private string _logoFilename;
        /// <summary>
        /// Default logo text, and also the replacement value used by the LogoText setter.
        /// </summary>
        private string _logoText = "Unit 2, 7 Sample Lane\nExampleville, QLD Australia\nPHONE +61 700 000 001";
        private string _freeText;
        private string _freeText2;
        private List<ElevationRangeIndex> _elevationRanges;
        private bool _showColorRangeIndex;
        private bool _useDiscreateColor;
        private bool _showSatelliteImage;
        private WriteableBitmap _colorBarImage;
        private List<double> _elevations;

        public PrintVariables()
        {
        }

        public string Client
        {
            get { return this._client; }
            set { this.setValue<String>(ref this._client, value, "Client"); }
        }


        public string Project
        {
            get { return this._project; }
            set { this.setValue<String>(ref this._project, value, "Project"); }
        }


        public string SurveyedBy
        {
            get { return this._surveyedBy; }
            set { this.setValue<String>(ref this._surveyedBy, value, "SurveyedBy"); }
        }


        public string DesignedBy
        {
            get { return this._designedBy; }
            set { this.setValue<String>(ref this._designedBy, value, "DesignedBy"); }
        }


        public string CheckedBy
        {
            get { return this._checkedBy; }
            set { this.setValue<String>(ref this._checkedBy, value, "CheckedBy"); }
        }


        public string Description
        {
            get { return this._description; }
            set { this.setValue<String>(ref this._description, value, "Description"); }
        }


        public string LogoFilename
        {
            get { return this._logoFilename; }
            // Also passes the name LogoNameToDisplay, because that property is computed from this
            // one and has no setter of its own.
            set { this.setValue<String>(ref this._logoFilename, value, "LogoFilename", "LogoNameToDisplay"); }
        }


        /// <summary>
        /// Derived from LogoFilename on each read, so it is not serialized.
        /// </summary>
        [XmlIgnore()]
        public string LogoNameToDisplay
        {
            get
            {
                // Null, empty and whitespace-only names all show the "<default>" label.
                if (string.IsNullOrWhiteSpace(this.LogoFilename))
                {
                    return "<default>";
                }
                // Drops the folder and the extension, so "C:\logos\mark.png" shows as "mark".
                return Path.GetFileNameWithoutExtension(this.LogoFilename);
            }
        }


        public string LogoText
        {
            get { return this._logoText; }

            // This is used to update the logo text to the new one
            set 
            {
                // Only an exact match on one of these two strings is replaced. A value that
                // differs by even one character is stored as given.
                if (value == "100 Placeholder Road\nExampleville, QLD Australia\nPHONE +61 400000002" || value == "Unit 2, 7 Sample Lane\nExampleville, QLD Australia\nPHONE +61 400 000 003")
                {
                    value = "Unit 2, 7 Sample Lane\nExampleville, QLD Australia\nPHONE +61 700 000 001";
                }
                this.setValue<String>(ref this._logoText, value, "LogoText"); 
            }
        }

        public string FreeText
        {
            get { return this._freeText; }
            set { this.setValue<String>(ref this._freeText, value, "FreeText"); }
        }

        public string FreeText2
        {
            get { return this._freeText2; }
            set { this.setValue<String>(ref this._freeText2, value, "FreeText2"); }
        }

        /// <summary>
        /// Not serialized, so the ranges are empty after loading from XML until code assigns them
        /// again.
        /// </summary>
        [XmlIgnore()]
        public List<ElevationRangeIndex> ElevationRanges
        {
            get { return this._elevationRanges; }
            set { this.setValue<List<ElevationRangeIndex>>(ref this._elevationRanges, value, "ElevationRanges"); }
        }

        /// <summary>
        /// Excluded from XML, unlike UseDiscreteColor and ShowSatelliteImage, which are saved.
        /// </summary>
        [XmlIgnore()]
        public bool ShowColorRangeIndex
        {
            get { return this._showColorRangeIndex; }
            set { this.setValue<bool>(ref this._showColorRangeIndex, value, "ShowColorRangeIndex"); }
        }

        public bool UseDiscreteColor
        {
            get { return this._useDiscreateColor; }
            set { this.setValue<bool>(ref this._useDiscreateColor, value, "UseDiscreteColor"); }
        }

        public bool ShowSatelliteImage
        {
            get { return this._showSatelliteImage; }
            set { this.setValue<bool>(ref this._showSatelliteImage, value, "ShowSatelliteImage"); }
        }

        /// <summary>
        /// A runtime bitmap that XML serialization leaves out.
        /// </summary>
        [XmlIgnore()]
        public WriteableBitmap ColorBarImage
        {
            get { return this._colorBarImage; }
            set { this.setValue<WriteableBitmap>(ref this._colorBarImage, value, "ColorBarImage"); }
        }

        /// <summary>
        /// Exposed under a name that differs from its backing field. The notification uses the
        /// property name "ElevationsForLegend".
        /// </summary>
        [XmlIgnore()]
        public List<double> ElevationsForLegend
        {
            get { return this._elevations; }
            set { this.setValue<List<double>>(ref this._elevations, value, "ElevationsForLegend"); }
        }

    }

}
