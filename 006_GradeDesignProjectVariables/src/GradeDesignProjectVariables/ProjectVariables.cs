/*
 * Holds a project's state (four layer collections, a shared UTM zone and hemisphere, pixel size
 * and print settings) and saves and loads it as XML through XmlSerializer. Every collection change
 * passes through a handler that forwards the event, checks all layers against the project zone and
 * raises a property change. VariableChanged notifications mark the project modified. Save writes a
 * temporary file, optionally as header, zipped XML and trailing hash, then replaces the target.
 * Load reads that layout as well as headerless zip or plain XML files, then normalizes elevation
 * grids. A mutex-guarded timer periodically autosaves a time-stamped backup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using ControlLayerManagement.Models;
using System.Collections.Specialized;
using Ionic.Zip;
using System.IO;
using System.ComponentModel;
using System.Windows;
using ScriptableActions;
using MapLib;
using System.Reflection;
using CommonLib.HelperCode;
using CommonLib.HelperCode.IO;
using Messaging;
using CommonLib;
using CommonLib.Models;
using System.Runtime.Serialization;
using ControlLayerManagement;

namespace GradeDesignProjectVariables
{
    /// <summary>
    /// Marked for binary and data-contract serialization, while Save and Load go through
    /// XmlSerializer. The [NonSerialized] timer and mutex stay out of binary serialization, and
    /// [XmlIgnore] members stay out of the XML project file.
    /// </summary>
    [Serializable]
    [DataContract]
    public class ProjectVariables : NotifyPropertyChanged, IStateMonitor, IDisposable, IEquatable<ProjectVariables>
    {
        #region Constants

        public const int VERSION = 100;
        /// <summary>
        /// Extension put on every backup name built here; FindBackupFiles matches it, and
        /// DetermineBackupFileName checks for it as a suffix.
        /// </summary>
        internal const string BACKUP_FILE_EXTENSION = "backup";

        /////////////////////////////////////////////////////////////////////////////
        private static string SampleProjectName = "\\Resources\\T3RRA Sample Project.pctgdp";
        //---------------------------------------------------------------------------
        public static string SampleProjectFullFileName
        {
            get
            {
                // With no managed entry assembly, the relative resource path alone is returned.
                // Otherwise it is appended to the folder holding the entry assembly.
                if( Assembly.GetEntryAssembly() != null )
                {
                    // SampleProjectName starts with a backslash, so plain concatenation is used:
                    // Path.Combine would treat the rooted second part as absolute and drop the
                    // folder.
                    return Directory.GetParent( Assembly.GetEntryAssembly()?.Location ).FullName + SampleProjectName;
                }
                else
                {
                    return SampleProjectName;
                }
            }
        }//SampleProjectFullFileName
        /////////////////////////////////////////////////////////////////////////////
        public static bool IsSampleFile( string fileName )
        {
            // Only the file-name parts are compared, so a file with the sample's name in any
            // folder counts as the sample. A null or empty name never matches.
            return Path.GetFileName( fileName ) == Path.GetFileName( SampleProjectFullFileName );
        }//isSampleFile

        #endregion

        /// <summary>
        /// Autosave interval in seconds, kept at 0 or within 5..3600 by the AutoSavePeriod setter.
        /// It is volatile because the timer callback reads it on a pool thread.
        /// </summary>
        private volatile int _autoSavePeriod;

        #region Class Variables

        /// <summary>
        /// Timer whose callback runs doBackgroundSave. It stays null until a nonzero AutoSavePeriod
        /// is set on an undisposed instance, and goes back to null when the period returns to 0.
        /// </summary>
        [NonSerialized]
        private Timer _backgroundSaver = null;
        /// <summary>
        /// Held by doBackgroundSave while it writes. The AutoSavePeriod setter takes it before
        /// disposing the timer, so the timer is not torn down in the middle of a save.
        /// </summary>
        [NonSerialized]
        private readonly Mutex _backgroundSaverMutex = new Mutex();

        /// <summary>
        /// Header length for a project file
        /// </summary>
        public const int HEADER_LENGTH = 4096;

        //---------------------------------------------------------------------------
        private double _pixelSizeMeters;
        //---------------------------------------------------------------------------
        private PrintVariables _printVariables;
        //---------------------------------------------------------------------------
        private ProjectFileHeader _header;
        //---------------------------------------------------------------------------
        private volatile bool _isModified;
        /// <summary>
        /// Kept apart from IsModified: a manual Save clears only IsModified, while autosaves and
        /// ResetModifiedFlag clear this one. That lets doBackgroundSave tell whether anything
        /// changed since the last backup.
        /// </summary>
        private volatile bool _isModifiedForAutosave;
        //---------------------------------------------------------------------------
        private string _filename;
        //---------------------------------------------------------------------------
        private string _sourceFilename;
        //---------------------------------------------------------------------------
        private string _autosaveFilename;
        //---------------------------------------------------------------------------
        private int _utmZone = -1;
        /// <summary>
        /// A zone of -1 with an empty hemisphere means no zone yet; checkUtmZoneInfo then adopts
        /// the zone of the layers it visits.
        /// </summary>
        private string _utmNs = string.Empty;
        //---------------------------------------------------------------------------
        private LayerVariablesCollection _boundaryLayers = new LayerVariablesCollection();
        /// <summary>
        /// Each collection is created here so the constructor can attach its change handler before
        /// any layer is added.
        /// </summary>
        private LayerVariablesCollection _elevationLayers = new LayerVariablesCollection();
        private LayerVariablesCollection _regionLayers = new LayerVariablesCollection();
        private LayerVariablesCollection _overlayLayers = new LayerVariablesCollection();
        //---------------------------------------------------------------------------

        #endregion

        #region Public Events

        public event NotifyCollectionChangedEventHandler CollectionChangedEvent;

        #endregion

        #region Public Properties

        /// <summary>
        /// Get/set whether the project is compressed when saved to disk (true if compressed).<para />
        /// Default is true (compressed).
        /// </summary>
        [XmlIgnore]
        public bool Compressed { get; set; } = true;

        //---------------------------------------------------------------------------
        /// <summary>
        /// Get/set whether a header should be written for future project id indentifiction without serialization/compresison.<para />
        /// Default is true.
        /// </summary>
        [XmlIgnore]
        public bool WriteHeader { get; set; } = true;

        #endregion

        #region Constructor

        /// <summary>
        /// Attaches the four collection handlers and subscribes to the static Notifier. The static
        /// event keeps this instance reachable until Dispose unsubscribes, so each instance needs
        /// to be disposed.
        /// </summary>
        public ProjectVariables()
        {
            BoundaryLayers.CollectionChanged += boundaryLayers_CollectionChanged;
            ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;
            RegionLayers.CollectionChanged += regionLayers_CollectionChanged;
            OverlayLayers.CollectionChanged += overlayLayers_CollectionChanged;

            // From here on, VariableChanged messages raised anywhere reach onSystemNotification
            // and mark this project modified.
            Notifier.SystemNotification += onSystemNotification;
        }//ProjectVariables

        #endregion

        #region Variable Events

        /// <summary>
        /// Event handler that gets called whenever an elevation layer is added/removed to the project
        /// </summary>
        private void elevationLayers_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // The event is forwarded before validation, so listeners see the change even when the
            // UTM check below rejects it.
            CollectionChangedEvent?.Invoke( sender, e );

            // check Utm Zone only if items are not being removed
            if( e.Action != NotifyCollectionChangedAction.Remove && checkUtmZoneInfo() == false )
            {
                // Removals skip the UTM check. For other actions, a mismatch leaves the layer in
                // the collection but skips the pixel-size update and the property notification
                // below.
                return;
            }

            // Only actions that carry new items, such as Add or Replace, recompute the pixel size;
            // a Reset without new items does not.
            if( e.NewItems != null && e.NewItems.Count > 0 )
            {
                // Averages the pixel size of every elevation layer, counting a layer without a
                // grid as 1.0. For example, layers of 0.5 and 1.5 give 1.0, and an empty
                // collection gives 1.0 through DefaultIfEmpty.
                PixelSizeMeters = ElevationLayers?.OfType<ElevationLayerVariables>()?.Select( L => L?.GridLayer?.PixelSize ?? 1.0 )?.DefaultIfEmpty( 1.0 )?.Average() ?? 1.0;
            }

            onPropertyChanged( nameof( ElevationLayers ) );
        }//elevationLayers_CollectionChanged
        //---------------------------------------------------------------------------
        /// <summary>
        /// Event handler that gets called whenever a boundary layer is added/removed to the project
        /// </summary>
        private void boundaryLayers_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // Unlike the elevation handler, removals are checked too. A mismatch anywhere in the
            // project returns before the property notification.
            CollectionChangedEvent?.Invoke( sender, e );

            if( checkUtmZoneInfo() == false )
            {
                return;
            }

            onPropertyChanged( nameof( BoundaryLayers ) );
        }//boundaryLayers_CollectionChanged
        //---------------------------------------------------------------------------
        /// <summary>
        /// Event handler that gets called whenever a region layer is added/removed to the project
        /// </summary>
        private void regionLayers_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // The check covers all four collections, so a region change can fail because of a
            // layer in another collection.
            CollectionChangedEvent?.Invoke( sender, e );

            if( checkUtmZoneInfo() == false )
            {
                return;
            }

            onPropertyChanged( nameof( RegionLayers ) );
        }//regionLayers_CollectionChanged
        //---------------------------------------------------------------------------
        /// <summary>
        /// Event handler that gets called whenever an overlay layer is added/removed to the project
        /// </summary>
        private void overlayLayers_CollectionChanged( object sender, NotifyCollectionChangedEventArgs e )
        {
            // The check skips overlay items that are not IGeometryLayer. A failure can still come
            // from any other layer in the project.
            CollectionChangedEvent?.Invoke( sender, e );

            if( checkUtmZoneInfo() == false )
            {
                return;
            }

            onPropertyChanged( nameof( OverlayLayers ) );
        }//overlayLayers_CollectionChanged

        #endregion

        #region Autosave

        /// <summary>
        /// Get/set the period that an autosave should be saved (in seconds)
        /// </summary>
        [XmlIgnore]
        public int AutoSavePeriod
        {
            get
            {
                return _autoSavePeriod;
            }
            set
            {
                // Clamps the value: 0 or below turns autosave off, 1 to 5 becomes 5, and above
                // 3600 becomes 3600. For example, -3 gives 0, 3 gives 5, 6 stays 6 and 4000 gives
                // 3600.
                if( value <= 0 )
                {
                    value = 0;
                }
                else if( value <= 5 )
                {
                    value = 5;
                }
                else if( value > 3600 )
                {
                    value = 3600;
                }

                // The notification fires only on a real change, but the timer logic below runs on
                // every set.
                if( _autoSavePeriod != value )
                {
                    _autoSavePeriod = value;
                    onPropertyChanged( nameof( AutoSavePeriod ) );
                }

                // A disposed project never gets a timer again, even if the period is set
                // afterwards.
                if( Disposed == false )
                {
                    if( _backgroundSaver == null )
                    {
                        if( _autoSavePeriod != 0 )
                        {
                            // The first delay and the repeat interval both equal the period, and
                            // the callback runs on a thread-pool thread.
                            _backgroundSaver = new Timer( ( o ) =>
                            {
                                doBackgroundSave();
                            }, null, TimeSpan.FromSeconds( _autoSavePeriod ), TimeSpan.FromSeconds( _autoSavePeriod ) );
                        }
                    }
                    else
                    {
                        if( _autoSavePeriod != 0 )
                        {
                            // Reschedules the existing timer, so the next autosave comes one full
                            // new period from now.
                            _backgroundSaver.Change( TimeSpan.FromSeconds( _autoSavePeriod ), TimeSpan.FromSeconds( _autoSavePeriod ) );
                        }
                        else
                        {
                            // Stops further callbacks first, then waits for the mutex so that a
                            // save already running in doBackgroundSave finishes before the timer
                            // is disposed.
                            _backgroundSaver.Change( -1, -1 );
                            // The empty catch covers AbandonedMutexException, which still grants
                            // ownership, so the ReleaseMutex below stays paired with this wait.
                            try
                            {
                                _backgroundSaverMutex.WaitOne();
                            }
                            catch { }
                            _backgroundSaver?.Dispose();
                            _backgroundSaver = null;
                            _backgroundSaverMutex.ReleaseMutex();
                        }
                    }
                }
            }
        }//AutoSavePeriod

        //---------------------------------------------------------------------------
        /// <summary>
        /// Save automatic backups of the project file based on a set interval.
        /// </summary>
        public void doBackgroundSave()
        {
            // These three guards run before the try, so their returns skip the finally and leave
            // the timer schedule as it is. They cover the sample project, autosave being off, and
            // no change since the last backup.
            if( IsSample )
            {
                return;
            }

            if( AutoSavePeriod <= 0 )
            {
                return;
            }

            if( !_isModifiedForAutosave )
            {
                return;
            }

            try
            {
                // Held during the write, so turning autosave off waits for the write to finish.
                _backgroundSaverMutex.WaitOne();

                // A due time of -1 keeps the timer from firing again during a long save; the
                // finally block re-arms it.
                _backgroundSaver.Change( -1, AutoSavePeriod * 1000 );

                Notifier.Info( "Auto-saving project..." );
                // BackupFolder sits under the user's temp path, which may have been cleaned, so it
                // is recreated as needed.
                if( !Directory.Exists( BackupFolder ) )
                {
                    Directory.CreateDirectory( BackupFolder );
                }

                // Read once, because the name embeds the current minute and a second read could
                // give a different path.
                var fn = _backupFilename;
                try
                {
                    // A project with no layers is not backed up, and its autosave flag stays set.
                    if( AllLayers.Any() )
                    {
                        // With onlyIfModified, Save writes only while IsModified is set; right
                        // after a manual save it returns without writing. autoSave forces
                        // compression, leaves Filename and IsModified alone, and deletes the
                        // previous backup.
                        Save( fn, true, true );

                        Notifier.Info( "Project backup file saved." );
                        _isModifiedForAutosave = false;
                        System.Threading.Thread.Sleep( 1000 );
                    }
                }
                catch( Exception e )
                {
                    // A grid serialization failure is traced to the elevation layer whose grid is
                    // that same object, so the message can name it. The layer is null when no
                    // elevation layer owns that grid.
                    if( e is MapLib.SerializableGridLayer.GridSerializerException gridSerializerException )
                    {
                        var layer = ElevationLayers.OfType<ElevationLayerVariables>().FirstOrDefault( ( l ) =>
                        {
                            return l.GridLayer == gridSerializerException.SerializableGridLayer;
                        } );
                        Notifier.Error( "One of the layers (" + layer?.DisplayName, e );
                    }
                    else
                    {
                        Notifier.Error( "Project autosave failed.", e );
                    }
                }
                _backgroundSaverMutex.ReleaseMutex();
            }
            finally
            {
                // Re-arms the timer for a full period after every attempt that reached the try,
                // unless autosave was turned off or the project disposed in the meantime.
                if( _backgroundSaver != null && AutoSavePeriod != 0 && Disposed == false )
                {
                    try
                    {
                        _backgroundSaver.Change( TimeSpan.FromSeconds( AutoSavePeriod ), TimeSpan.FromSeconds( AutoSavePeriod ) );
                    }
                    catch( ObjectDisposedException e )
                    {
                        // Dispose can run on another thread between the checks above and Change;
                        // the resulting exception is only recorded.
                        Telemetry.TrackException( e );
                    }
                }
            }
        }//doBackgroundSave

        #endregion

        #region Public Properties

        /// <summary>
        /// UTM zone for the 2D zoom and for an omitted UtmZone in Gps Points.
        /// </summary>
        [DataMember( Order = 1 )]
        public int UtmZone
        {
            get
            {
                return _utmZone;
            }
            set
            {
                // Also raises IsUtmZoneDefined, which is derived from this value.
                setValue( ref _utmZone, value, nameof( UtmZone ), new[] { nameof( IsUtmZoneDefined ) } );
            }
        }//UtmZone
        //---------------------------------------------------------------------------
        /// <summary>
        /// UTM Hemisphere for the 2D zoom and for an ommitted UtmNs in Gps Points.
        /// </summary>
        [DataMember( Order = 2 )]
        public string UtmNs
        {
            get
            {
                return _utmNs;
            }
            set
            {
                setValue( ref _utmNs, value );
            }
        }//UtmNs
        //---------------------------------------------------------------------------
        /// <summary>
        /// Determines if the Utm Zone has been set yet.
        /// </summary>
        [XmlIgnore]
        public bool IsUtmZoneDefined
        {
            get
            {
                return CoordsConvert.IsUtmZone( _utmZone );
            }
        }//IsUtmZoneDefined

        //---------------------------------------------------------------------------
        /// <summary>
        /// All geometric (vector) MapLayers (such as polygon, polyline, points, ...) that are part of boundary analysis.
        /// </summary>
        [DataMember( Order = 3 )]
        public LayerVariablesCollection BoundaryLayers
        {
            get
            {
                return _boundaryLayers;
            }
            set
            {
                // The handler moves from the old collection to the new one. The new value must not
                // be null, since a handler is attached to it right after assignment.
                BoundaryLayers.CollectionChanged -= boundaryLayers_CollectionChanged;
                var changed = setValue( ref _boundaryLayers, value );
                BoundaryLayers.CollectionChanged += boundaryLayers_CollectionChanged;

                // A replaced collection is validated as a whole, which can adopt its zone when the
                // project has none. The result is not used here, so a collection that fails the
                // check is still kept.
                if( changed )
                {
                    checkUtmZoneInfo();
                }
            }
        }//BoundaryLayers
        //---------------------------------------------------------------------------
        /// <summary>
        /// All elevation MapLayers (such as raster, TIN, TripleHeightsGridLayer) that are part of elevatation.<para />
        /// </summary>
        [DataMember( Order = 4 )]
        public LayerVariablesCollection ElevationLayers
        {
            get
            {
                return _elevationLayers;
            }
            set
            {
                ElevationLayers.CollectionChanged -= elevationLayers_CollectionChanged;
                var changed = setValue( ref _elevationLayers, value );
                ElevationLayers.CollectionChanged += elevationLayers_CollectionChanged;

                // Replacing elevation layers does not recompute PixelSizeMeters; only the
                // collection handler and Load set it.
                if( changed )
                {
                    checkUtmZoneInfo();
                }
            }
        }//ElevationLayers
        //---------------------------------------------------------------------------
        /// <summary>
        /// All region MapLayers that are part of the project.
        /// </summary>
        [DataMember( Order = 5 )]
        public LayerVariablesCollection RegionLayers
        {
            get
            {
                return _regionLayers;
            }
            set
            {
                RegionLayers.CollectionChanged -= regionLayers_CollectionChanged;
                var changed = setValue( ref _regionLayers, value );
                RegionLayers.CollectionChanged += regionLayers_CollectionChanged;

                if( changed )
                {
                    // Same validation as the other collection setters; its result is ignored here
                    // too.
                    checkUtmZoneInfo();
                }
            }
        }//RegionLayers
        //---------------------------------------------------------------------------
        /// <summary>
        /// All other (non-geometric/non-raster) MapLayers that are not part of asbuilt or threshold analysis.
        /// </summary>
        [DataMember( Order = 6 )]
        public LayerVariablesCollection OverlayLayers
        {
            get
            {
                return _overlayLayers;
            }
            set
            {
                OverlayLayers.CollectionChanged -= overlayLayers_CollectionChanged;
                var changed = setValue( ref _overlayLayers, value );
                OverlayLayers.CollectionChanged += overlayLayers_CollectionChanged;

                if( changed )
                {
                    // Same validation as the other collection setters; its result is ignored here
                    // too.
                    checkUtmZoneInfo();
                }
            }
        }//OverlayLayers
        //---------------------------------------------------------------------------
        /// <summary>
        /// Get/set the pixel size in meters.
        /// </summary>
        [XmlIgnore]
        public double PixelSizeMeters
        {
            get
            {
                return _pixelSizeMeters;
            }
            set
            {
                // Written by the elevation handler and by Load. Being XmlIgnore, it is never read
                // from the project file.
                setValue( ref _pixelSizeMeters, value );
            }
        }//PixelSizeMeters
        //---------------------------------------------------------------------------

        //---------------------------------------------------------------------------
        public PrintVariables PrintVariables
        {
            get
            {
                // Never null when read: an unset or null-assigned value is replaced by a new
                // instance on the next read.
                return _printVariables ?? ( _printVariables = new PrintVariables() );
            }
            set
            {
                setValue( ref _printVariables, value );
            }
        }//PrintVariables
        //---------------------------------------------------------------------------

        //---------------------------------------------------------------------------
        /// <summary>
        /// This field is set externally.
        /// </summary>
        [XmlIgnore]
        public static System.Type[] ExtraTypes { get; set; }

        //---------------------------------------------------------------------------
        [XmlIgnore]
        public ProjectFileHeader Header
        {
            get
            {
                // Created lazily with a reference to this project and never replaced afterwards.
                // Save writes it at the start of the file.
                return _header ?? ( _header = new ProjectFileHeader( this ) );
            }
        }//Header

        //---------------------------------------------------------------------------
        [XmlIgnore]
        public bool IgnoreIsModifiedChanges { get; set; }

        /// <summary>
        /// Only ResetModifiedFlag, SetModifiedFlag and a non-autosave Save change it, through the
        /// private setter.
        /// </summary>
        [XmlIgnore]
        public bool IsModified
        {
            get
            {
                return _isModified;
            }
            private set
            {
                setValue( ref _isModified, value );
            }
        }//IsModified

        /// <summary>
        /// Force the project to not be modified.
        /// </summary>
        public void ResetModifiedFlag()
        {
            IsModified = false;
            // Clears the autosave flag as well, so the next timer tick does not back up an
            // unchanged project.
            _isModifiedForAutosave = false;
        }//ResetModifiedFlag

        /// <summary>
        /// Mark the file as modified and needing save (or saving).
        /// </summary>
        public void SetModifiedFlag()
        {
            // While IgnoreIsModifiedChanges is set, both flags stay untouched, so edits made in
            // that window do not dirty the project.
            if( !IgnoreIsModifiedChanges )
            {
                IsModified = true;
                _isModifiedForAutosave = true;
            }
        }//SetModifiedFlag
        //---------------------------------------------------------------------------

        //---------------------------------------------------------------------------
        [XmlIgnore]
        public bool IsSaving { get; set; }

        //---------------------------------------------------------------------------
        [XmlIgnore]
        public bool IsSample
        {
            get
            {
                return IsSampleFile( Filename );
            }
        }//IsSample

        [XmlIgnore]
        public string Filename
        {
            get
            {
                return _filename;
            }
            set
            {
                // Also raises notifications for IsSample, which depends on the name, and for
                // IsModified.
                setValue( ref _filename, value, nameof( Filename ), new[] { nameof( IsModified ), nameof( IsSample ) } );
            }
        }//Filename
        //---------------------------------------------------------------------------
        /// <summary>
        /// Get/set the source filename if not empty that will be deleted when file is saved.<para />
        /// Used to upgrade a file to a new format and delete the old file.
        /// </summary>
        [XmlIgnore]
        public string SourceFilename
        {
            get
            {
                return _sourceFilename;
            }
            set
            {
                // _backupFilename prefers this name over Filename when naming backups.
                setValue( ref _sourceFilename, value, nameof( SourceFilename ), new[] { nameof( IsModified ) } );
            }
        }//SourceFilename

        [XmlIgnore]
        public string AutosaveFilename
        {
            get
            {
                // Set only by an autosave and cleared by DeleteBackupFile. It names the most
                // recent backup this instance wrote.
                return _autosaveFilename;
            }
        }//AutosaveFilename

        /// <summary>
        /// Get/set if the project file is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                // A missing or unnamed file reads as writable.
                if( !string.IsNullOrEmpty( Filename ) && File.Exists( Filename ) )
                {
                    var fi = new FileInfo( Filename );
                    return fi.IsReadOnly;
                }
                return false;
            }
            set
            {
                if( !string.IsNullOrEmpty( Filename ) && File.Exists( Filename ) )
                {
                    var fi = new FileInfo( Filename );
                    // Changes the attribute on disk. With no file, only the notification runs, and
                    // it is raised for Filename rather than IsReadOnly.
                    fi.IsReadOnly = value;
                }
                onPropertyChanged( nameof( Filename ) );
            }
        }//IsReadOnly

        [XmlIgnore]
        public static string BackupFolder
        {
            get
            {
                // Ends in a separator because _backupFilename appends the file part by string
                // concatenation.
                return Path.Combine( Path.GetTempPath(), "MIROLIX Backups\\T3RRA Design\\" );
            }
        }//BackupFolder

        [XmlIgnore]
        internal string _backupFilename
        {
            get
            {
                string backupFilePart = null;

                // The format yields a stamp without colons, and it changes only once a minute, so
                // autosaves within the same minute reuse one path.
                var dateTime = DateTime.Now.ToString( "yyyy-MM-dd HH-mmtt" );

                try
                {
                    // SourceFilename takes precedence over Filename. An exception from path
                    // parsing is only recorded and falls through to the generic name below.
                    if( !string.IsNullOrEmpty( SourceFilename ) )
                    {
                        backupFilePart = DetermineBackupFileName( SourceFilename, dateTime );
                    }
                    else if( !string.IsNullOrEmpty( Filename ) )
                    {
                        backupFilePart = DetermineBackupFileName( Filename, dateTime );
                    }
                }
                catch( Exception e )
                {
                    Telemetry.TrackException( e );
                }

                if( string.IsNullOrEmpty( backupFilePart ) )
                {
                    // With neither name set, or on a parsing failure, backups are named
                    // autosave_<stamp>.backup.
                    backupFilePart = "autosave_" + dateTime + "." + BACKUP_FILE_EXTENSION;
                }

                return $"{BackupFolder}{backupFilePart}";
            }
        }//_backupFilename
        //---------------------------------------------------------------------------
        public static string DetermineBackupFileName( string startingPath, string dateTime )
        {
            // GetFullPath then GetFileName keeps only the file part. For example, site.pctgdp with
            // stamp S gives site.pctgdp_S.backup.
            var backupFilePart = Path.GetFileName( Path.GetFullPath( startingPath ) );

            // Reopening a backup strips its old stamp first. site.pctgdp_S.backup is cut at its
            // last underscore to site.pctgdp, so the next name is site.pctgdp_T.backup rather than
            // a stacked stamp. The test only requires an underscore somewhere and a name ending in
            // backup.
            if( backupFilePart.Contains( '_' ) && backupFilePart.EndsWith( BACKUP_FILE_EXTENSION ) )
            {
                backupFilePart = backupFilePart.Substring( 0, backupFilePart.LastIndexOf( '_' ) );
            }

            return backupFilePart + "_" + dateTime + "." + BACKUP_FILE_EXTENSION;
        }//DetermineBackupFileName

        //---------------------------------------------------------------------------
        [XmlIgnore]
        public List<LayerVariables> AllLayers
        {
            get
            {
                // Builds a new list on each call, in elevation, boundary, region, overlay order;
                // Equals compares two such lists in order through SequenceEqual.
                var listLayers = new List<LayerVariables>();
                listLayers.AddRange( ElevationLayers );
                listLayers.AddRange( BoundaryLayers );
                listLayers.AddRange( RegionLayers );
                listLayers.AddRange( OverlayLayers );

                return listLayers;
            }
        }//AllLayers

        #endregion

        #region Public Functions

        /// <summary>
        /// Picks one of three layouts: WriteHeader gives header, zip and trailing hash; otherwise
        /// Compressed or autoSave gives a plain zip; otherwise plain XML. autoSave also changes
        /// which flags and names are updated at the end.
        /// </summary>
        public void Save( string fileName, bool onlyIfModified = false, bool autoSave = false )
        {
            // A target whose name, ignoring extension, matches the sample project's gets the
            // prefix "new copy of", so the sample is not overwritten under its own name. Replace
            // substitutes the file name wherever that text occurs in the path.
            if( Path.GetFileNameWithoutExtension( fileName ) == Path.GetFileNameWithoutExtension( SampleProjectFullFileName ) )
            {
                fileName = fileName.Replace( Path.GetFileName( fileName ), "new copy of " + Path.GetFileName( fileName ) );
            }

            // This early return touches no file and changes no flag, and the caller sees it as a
            // normal completion.
            if( onlyIfModified && !IsModified )
            {
                return;
            }

            try
            {
                IsSaving = true;
                XmlSerializer sr = new XmlSerializer( typeof( ProjectVariables ), ExtraTypes );
                // Autosaves are always compressed. In the header branch below, the data is zipped
                // whatever this value is.
                bool compressed = Compressed || autoSave;

                // Everything is written to the target name plus .tmp, and the target is replaced
                // only after the write completes, so a failure before that leaves the existing
                // file as it was.
                var tempFileName = fileName + ".tmp";
                if( WriteHeader )
                {
                    // Two scratch files in the system temp folder hold the raw XML and then the
                    // zip before the zip is copied into the output.
                    var tempFilePath2 = Path.GetTempFileName();
                    var tempFilePath3 = Path.GetTempFileName();
                    using( var outFile = File.Create( tempFileName ) )
                    {
                        //write header
                        Header.WriteTo( outFile );

                        //Write inSerialize, Compress, and Write data
                        //---------------------------------------------------------------------------
                        using( var serializeStream = File.Create( tempFilePath2 ) )
                        {
                            //write serialize
                            sr.Serialize( serializeStream, this );
                            // Rewinds so the zip entry reads the XML from its start.
                            serializeStream.Position = 0;

                            using( var compressedStream = File.Create( tempFilePath3 ) )
                            {
                                //write compressed   
                                using( ZipFile zip = new ZipFile() )
                                {
                                    // The single entry takes the .tmp name; Load extracts only the
                                    // first entry and ignores its name.
                                    zip.AddEntry( Path.GetFileName( tempFileName ), serializeStream );
                                    zip.Save( compressedStream );

                                    // Rewinds the finished zip so it can be appended in full after
                                    // the header.
                                    compressedStream.Position = 0;
                                    compressedStream.CopyTo( outFile );
                                }
                            }
                        }
                        //---------------------------------------------------------------------------

                        //pull the hash params
                        var totalLength = outFile.Position;
                        // The hash is computed over the header and zip, read from position 0, and
                        // then appended at the old end, so the file ends with header, zip, hash.
                        outFile.Position = 0;
                        var hash = ProjectFileHeader.CalculateHash( outFile );

                        //write the hash to the end of the file
                        outFile.Position = totalLength;
                        outFile.Write( hash, 0, hash.Length );

                        File.Delete( tempFilePath2 );
                        File.Delete( tempFilePath3 );
                    }
                }
                else if( compressed )
                {
                    // Without a header, the project is a plain zip whose single entry is named
                    // after the target file.
                    var tempFilePath = Path.GetTempFileName();
                    using( var fs = File.Create( tempFilePath ) )
                    {
                        sr.Serialize( fs, this );
                        fs.Position = 0;
                        // A ZipFile constructed with a name writes to that path when Save is
                        // called.
                        using( ZipFile zip = new ZipFile( tempFileName ) )
                        {
                            zip.AddEntry( Path.GetFileName( fileName ), fs );
                            zip.Save();
                        }
                    }
                    File.Delete( tempFilePath );
                }
                else
                {
                    // Uncompressed projects are plain XML text.
                    using( TextWriter writer = new StreamWriter( tempFileName, false ) )
                    {
                        sr.Serialize( writer, this );
                    }
                }

                // File.Delete does nothing when the target does not exist yet, so a first save
                // goes straight to the move.
                File.Delete( fileName );
                File.Move( tempFileName, fileName );

                if( !autoSave )
                {
                    // A normal save adopts the new name, which also updates IsSample, and clears
                    // IsModified. The autosave flag is left set.
                    Filename = fileName;
                    IsModified = false;
                }
                else //autoSave
                {
                    _isModifiedForAutosave = false;
                    // Keeps one backup per instance: the previous backup is deleted when the new
                    // name differs, and any delete failure is ignored.
                    if( !string.IsNullOrEmpty( _autosaveFilename ) && _autosaveFilename != fileName )
                    {
                        try
                        {
                            File.Delete( _autosaveFilename );
                        }
                        catch
                        {
                        }
                    }
                    //update other variablues
                    _autosaveFilename = fileName;
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // IsSaving is cleared on every path, including a rethrown failure.
                IsSaving = false;
            }
        }//Save

        //---------------------------------------------------------------------------
        public static ProjectVariables Load( string filename, ProgressChangedEventHandler progressChanged = null )
        {
            // This check sits outside the try, so its FileNotFoundException reaches the caller
            // unwrapped, before notifications are disabled. An empty file counts as missing.
            if( !File.Exists( filename ) || new FileInfo( filename ).Length <= 0 )
            {
                throw new FileNotFoundException( "File '" + filename + "' cannot be found." );
            }

            ProjectVariables projectVariables = null;

            // VariableChanged notifications are switched off for the whole load and back on in
            // finally, around all the steps that change project values.
            Notifier.EnableSystemNotifications( MessageSubtype.VariableChanged, false );
            IdHandler.Reset();

            try
            {
                // The whole file is read into memory, so the hash check and the slicing below work
                // on one byte array.
                var bytes = File.ReadAllBytes( filename );

                //On new projects with headers, this always succeeeds
                using( MemoryStream ms = new MemoryStream( bytes ) )
                {
                    // ReadHeader returns non-null for files written with a header.
                    if( ProjectFileHeader.ReadHeader( ms ) != null ) //new projects with headers
                    {
                        // The hash is checked against the whole array, and a mismatch aborts
                        // before any decompression.
                        if( !ProjectFileHeader.CheckHash( bytes ) )
                        {
                            throw new Exception( "Invalid project file (incorrect checksum)." );
                        }

                        //get stream without hash
                        var compressedLength = bytes.Length - 32768 - 32;
                        // The zip is taken as the bytes from offset 32768 up to the last 32. For
                        // example, a 100,000-byte file gives a slice of 100,000 - 32768 - 32 =
                        // 67,200 bytes.
                        using( var cMS = new MemoryStream( bytes, 32768, compressedLength ) )
                        {
                            projectVariables = decompressDeserialize( cMS, progressChanged );
                        }
                    }
                    else //old projects without headers (could be stored in a zip file, or is a pure xml)
                    {
                        // Headerless files are told apart by whether they parse as a zip.
                        // IsZipFile reads the file from disk by name, not from the in-memory copy.
                        if( Ionic.Zip.ZipFile.IsZipFile( filename ) )
                        {
                            ms.Position = 0;
                            projectVariables = decompressDeserialize( ms, progressChanged ); //this works because it ignores all bytes prior to PK when decompressing
                        }
                        else
                        {
                            ms.Position = 0;
                            // Plain XML marks the project uncompressed, so a later Save writes
                            // plain XML only when WriteHeader is also off.
                            projectVariables = Deserialize<ProjectVariables>( ms, progressChanged );
                            if( projectVariables != null )
                            {
                                projectVariables.Compressed = false;
                            }
                        }
                    }
                }
                //---------------------------------------------------------------------------

                projectVariables.Filename = filename;

                //insert a reference to the elevation layers from the overlay layers so they don't have to load again
                var elevationLayers = projectVariables.ElevationLayers;
                // Every overlay implementing IHasElevationLayers receives the same collection
                // instance, so later changes to ElevationLayers are visible to it.
                foreach( var layer in projectVariables.OverlayLayers )
                {
                    if( layer is IHasElevationLayers haselevationLayer )
                    {
                        haselevationLayer.ElevationLayers = elevationLayers;
                    }
                }

                //Determine if all elevation layers should have the same grid sizes. if so, calculate the best size and normalize all the layer grid sizes to that size.
                projectVariables.PixelSizeMeters = ensureGridSizeIsSame( projectVariables.ElevationLayers );

                // The grid and origin of each trimmed layer are replaced together so that they
                // stay consistent with each other.
                foreach( var eLayer in projectVariables.ElevationLayers.OfType<ElevationLayerVariables>() )
                {
                    if( MapLib.GridHelpers.IsEmptySpaceInGridLayer( eLayer.GridLayer ) )
                    {
                        double[,] newGrid = null;
                        System.Windows.Point newOrigin = default;
                        MapLib.GridHelpers.TrimEmptySpaceInGridLayer( eLayer.GridLayer, ref newGrid, ref newOrigin );
                        eLayer.GridLayer.Grid = newGrid;
                        eLayer.GridLayer.Origin = newOrigin;
                    }
                }

                //remove overlay layers that don't have vertices.
                foreach( var layer in projectVariables.OverlayLayers.OfType<IGeometryLayer>().ToList() )
                {
                    // ToList takes a snapshot, so removing from the live collection inside the
                    // loop is allowed. Each removal raises the overlay handler and its UTM check.
                    if( layer.VertexCount == 0 )
                    {
                        // Cast through object because the compiler treats IGeometryLayer and
                        // LayerVariables as unrelated types.
                        projectVariables.OverlayLayers.Remove( (LayerVariables)(object)layer );
                    }
                }

                // Runs last, so the trimming, normalizing and removals done during the load leave
                // the project unmodified.
                projectVariables.ResetModifiedFlag();
            }
            catch( FileNotFoundException ioException )
            {
                // Wrapped in ExceptionTelemetryIgnored and not recorded, unlike the general case
                // below.
                throw new ExceptionTelemetryIgnored( "File not found", ioException );
            }
            catch( IOException ioException )
            {
                // Placed after its FileNotFoundException subtype, so only other I/O failures, such
                // as a locked file, get this message.
                throw new ExceptionTelemetryIgnored( "The file may be open in another program or the folder may no longer exist." + Environment.NewLine + "Error detail : " + ioException.Message, ioException );
            }
            catch( Exception e ) when( e is InvalidOperationException || e is System.Xml.XmlException )
            {
                // XmlSerializer reports malformed XML as InvalidOperationException, so this branch
                // covers broken or unrelated files. They are recorded and then rewrapped with a
                // readable message.
                Telemetry.TrackException( e, true );
                throw new ExceptionTelemetryIgnored( "It appears the file isn't in the right format. Check you selected the right file and try again. It also can be that a dodgy USB can mess up the file." + Environment.NewLine + Environment.NewLine + "Error detail : " + e.Message, e );
            }
            catch( Exception e )
            {
                Telemetry.Info( "Failed to load project. File name: " + filename );
                Telemetry.TrackException( e );
                throw;
            }
            finally
            {
                Notifier.EnableSystemNotifications( MessageSubtype.VariableChanged, true );
            }

            return projectVariables;
        }//Load
        //---------------------------------------------------------------------------

        private static double ensureGridSizeIsSame( IEnumerable<LayerVariables> elevationLayers )
        {
            // Layers whose source colour is ARGB bytes are left out of both the average and the
            // normalization.
            var elevations = elevationLayers.OfType<ElevationLayerVariables>().Where( layer => !layer.SourceColorIsARGBByte ).ToList();

            // A value of -1.0 marks that no layer has been seen. With no eligible layers, it is
            // what the method returns and what Load stores as PixelSizeMeters.
            var averagePixelSize = -1.0;
            // totalCount starts at 1 and is bumped after the first layer too, so the first layer
            // weighs twice. For example, sizes 1.0, 2.0 and 3.0 give 1.0, then (1.0*2+2.0)/3 =
            // 1.333, then (1.333*3+3.0)/4 = 1.75.
            var totalCount = 1;
            // Stays true only while each layer's size equals the running average. For example,
            // sizes 2.0 and 2.0 keep the average at 2.0 and skip the mixed-size branch.
            var doneNormalize = true;
            foreach( var e in elevations )
            {
                if( averagePixelSize == -1.0 )
                {
                    averagePixelSize = e.GridLayer.PixelSize;
                }
                else
                {//when the weights are equal, avg = (aO + aSum)/2. when weights are w, avg = (a1*w + a2 + a3 + ...)/(totalCount+w-1);

                    if( averagePixelSize != e.GridLayer.PixelSize )
                    {
                        doneNormalize = false;
                    }

                    averagePixelSize = ( ( averagePixelSize * totalCount ) + e.GridLayer.PixelSize ) / ( totalCount + 1 );
                }
                totalCount++;
            }

            if( !doneNormalize )
            {
                // Mixed sizes: the average is snapped to an acceptable cell size. Each layer whose
                // size or envelope differs from what that size allows is then rebuilt at it, and
                // the snapped size is returned.
                averagePixelSize = GridHelpers.GetNearestAcceptableGridCellSize( averagePixelSize, true );
                //if any pare are different or the sizes are wrong, just normalize everything
                foreach( var e in elevations )
                {
                    if( e.GridLayer.PixelSize != averagePixelSize || e.GridLayer.Envelope != GridHelpers.GetAcceptableEnvelopeBasedOnEnvelope( e.GridLayer.Envelope, averagePixelSize ) )
                    {
                        e.GridLayer = SerializableGridLayerHelpers.NormalizeFootprint( e.GridLayer, averagePixelSize );
                    }
                }
            }
            else
            {
                //if all sizes are the same, make sure pixel size is correct bad envelope might be wrong, check
                foreach( var e in elevations )
                {
                    // Equal sizes: a layer is rebuilt only when its envelope is not acceptable for
                    // its size. The size snapped with false instead of true then also becomes the
                    // return value.
                    if( RasterMorphs.EnvelopeIsAcceptable( e.GridLayer.Envelope, e.GridLayer.PixelSize ) == false )
                    {
                        averagePixelSize = GridHelpers.GetNearestAcceptableGridCellSize( averagePixelSize, false );
                        e.GridLayer = SerializableGridLayerHelpers.NormalizeFootprint( e.GridLayer, averagePixelSize );
                    }
                }
            }
            return averagePixelSize;
        }//ensureGridSizeIsSame

        //---------------------------------------------------------------------------
        private static ProjectVariables decompressDeserialize( Stream stream, ProgressChangedEventHandler progressChanged = null )
        {
            ProjectVariables project = null;
            // Set when the in-memory attempt fails with an IOException; the second attempt then
            // extracts through a temporary file on disk. Other exceptions propagate.
            bool retry = false;
            try
            {
                using( MemoryStream os = new MemoryStream() )
                {
                    using( ZipFile readZip = Ionic.Zip.ZipFile.Read( stream ) )
                    {
                        // Progress is the integer percentage of bytes extracted. For example, 512
                        // of 2,048 bytes reports 25. Events with no known total are skipped,
                        // avoiding a division by zero.
                        readZip.ExtractProgress += ( sender, e ) =>
                        {
                            if( e.TotalBytesToTransfer > 0 && progressChanged != null )
                            {
                                progressChanged.Invoke( sender, new ProgressChangedEventArgs( (int)( 100 * e.BytesTransferred / e.TotalBytesToTransfer ), "Thinking" ) );
                            }
                        };

                        // Only the first entry is read. A zip with no entries leaves the stream
                        // empty for the deserializer.
                        if( readZip.Entries.Count > 0 )
                        {
                            readZip[ 0 ].Extract( os );
                        }
                    }
                    // Rewinds so the deserializer reads the extracted XML from its start.
                    os.Position = 0;
                    project = Deserialize<ProjectVariables>( os, progressChanged );
                }
            }
            catch( IOException )
            {
                retry = true;
            }
            catch( Exception )
            {
                throw;
            }

            if( retry )
            {
                // Restarts the reported progress at 0 before the second pass.
                progressChanged?.Invoke( null, new ProgressChangedEventArgs( 0, "Back to square one." ) );
                // GetTempFileName already returns a full path and creates the empty file, so
                // Combine yields that path unchanged and FileMode.Open below finds it.
                var tempFileName = Path.Combine( Path.GetTempPath(), Path.GetTempFileName() );
                try
                {
                    // The source stream is rewound because the first attempt consumed it, so it
                    // has to be seekable.
                    stream.Position = 0;
                    using( FileStream os = new FileStream( tempFileName, FileMode.Open, FileAccess.Write ) )
                    {
                        using( ZipFile readZip = ZipFile.Read( stream ) )
                        {
                            readZip.ExtractProgress += ( sender, e ) =>
                            {
                                if( e.TotalBytesToTransfer > 0 && progressChanged != null )
                                {
                                    progressChanged.Invoke( sender, new ProgressChangedEventArgs( (int)( 100 * e.BytesTransferred / e.TotalBytesToTransfer ), "Thinking" ) );
                                }
                            };

                            if( readZip.Entries.Count > 0 )
                            {
                                readZip[ 0 ].Extract( os );
                            }
                        }
                    }
                    // The temp file is reopened for reading after the write handle is closed.
                    using( FileStream os = new FileStream( tempFileName, FileMode.Open, FileAccess.Read ) )
                    {
                        project = Deserialize<ProjectVariables>( os, progressChanged );
                    }
                }
                catch( Exception )
                {
                    throw;
                }
                finally
                {
                    // The temporary file is deleted whether or not deserialization succeeded.
                    File.Delete( tempFileName );
                }
            }

            if( project != null )
            {
                // Any zipped source, with or without a header, marks the project compressed.
                project.Compressed = true;
            }
            return project;
        }//decompressDeserialize

        //---------------------------------------------------------------------------
        public static T Deserialize<T>( Stream stream, ProgressChangedEventHandler callback )
        {
            if( stream == null )
            {
                throw new ArgumentNullException( "stream" );
            }

            try
            {
                // ReadProgressStream wraps the source, and callback is attached to its
                // ProgressChanged event as the serializer pulls bytes.
                using( ReadProgressStream pStream = new ReadProgressStream( stream ) )
                {
                    pStream.ProgressChanged += callback;

                    // The buffer is about a hundredth of the stream, capped at HEADER_LENGTH. For
                    // example, 200,000 bytes gives 2,000 and 1,000,000 bytes gives 4,096. The
                    // stream must support Length, and an empty stream gives 0, which
                    // BufferedStream rejects as a size.
                    var chunkSize = (int)System.Math.Ceiling( stream.Length / 100d );

                    using( BufferedStream bStream = new BufferedStream( pStream, chunkSize > HEADER_LENGTH ? HEADER_LENGTH : chunkSize ) )
                    {
                        // The serializer is always built for ProjectVariables with ExtraTypes,
                        // whatever T is, so T must be a type the result can be cast to.
                        XmlSerializer sr = new XmlSerializer( typeof( ProjectVariables ), ExtraTypes );
                        return (T)sr.Deserialize( bStream );
                    }
                }
            }
            catch( Exception ex )
            {
                // When the inner exception is an UnauthorizedAccessException whose message
                // mentions .json, that inner exception is thrown on its own. Every other failure
                // is rethrown unchanged.
                if( ex.InnerException != null )
                {
                    if( ex.InnerException is UnauthorizedAccessException e )
                    {
                        if( ex.InnerException.Message.Contains( ".json" ) )
                        {
                            throw e;
                        }
                    }
                }
                throw;
            }
        }//deserialize
        //---------------------------------------------------------------------------
        public bool DeleteBackupFile()
        {
            // Returns true once the delete call completes, including when the file was already
            // gone. On failure the name is kept and false is returned.
            if( !string.IsNullOrEmpty( _autosaveFilename ) )
            {
                try
                {
                    File.Delete( _autosaveFilename );
                    _autosaveFilename = null;
                    return true;
                }
                catch { }
            }

            return false;
        }//DeleteBackupFile

        //---------------------------------------------------------------------------
        public static List<string> FindBackupFiles()
        {
            try
            {
                // Lists the shared backup folder, so the result includes backups written for any
                // project. Any failure, such as a missing folder, gives null rather than an empty
                // list.
                return new List<string>( Directory.GetFiles( BackupFolder, "*.backup" ) );
            }
            catch
            {
                return null;
            }
        }//FindBackupFiles
        #endregion
        //---------------------------------------------------------------------------

        #region Private Functions

        private void onSystemNotification( IMessage message )
        {
            // Any VariableChanged message, from any source, marks this project modified unless
            // IgnoreIsModifiedChanges is set.
            if( message.Subtype == MessageSubtype.VariableChanged )
            {
                SetModifiedFlag();
            }
        }//onSystemNotification
        //---------------------------------------------------------------------------
        private bool checkUtmZoneInfo()
        {
            //if all layers are removed, or the first layer is added, or all existing layers are removed then new zone should be applied
            //otherwise, disallow adding of wrong zone data.
            var isNewZone = !CoordsConvert.IsUtmZone( UtmZone ) || string.IsNullOrEmpty( UtmNs );

            //verify that each collection has all the correct info.

            //start with ELEVATION layer (always first added right now).
            if( ElevationLayers != null )
            {
                // isNewZone is fixed once above. While it is true, each layer visited overwrites
                // the project zone, so the last layer visited across the four collections sets the
                // final zone, and boundary, region and overlay layers report no mismatch. foreach
                // casts every item to ElevationLayerVariables.
                foreach( ControlLayerManagement.Models.ElevationLayerVariables layer in ElevationLayers )
                {
                    if( isNewZone )
                    {
                        UtmZone = layer.GridLayer.UtmZone;
                        UtmNs = layer.GridLayer.UtmNS;
                    }

                    // A grid without a valid zone adopts the project's zone before the comparison.
                    if( !CoordsConvert.IsUtmZone( layer.GridLayer.UtmZone ) )
                    {
                        layer.GridLayer.UtmZone = UtmZone;
                        layer.GridLayer.UtmNS = UtmNs;
                    }

                    // The first mismatch shows a non-blocking message and ends the whole check
                    // with false; later layers are not examined.
                    if( layer.GridLayer.UtmZone != UtmZone || layer.GridLayer.UtmNS != UtmNs )
                    {
                        MessageBoxHelper.ShowNonblocking( "You cannot add a layer from an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + layer.GridLayer.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + layer.GridLayer.UtmNS + " (must be " + UtmNs + ")." );
                        return false;
                    }
                }
            }

            //Then any being ADDED - boundary
            if( BoundaryLayers != null )
            {
                // Items are cast to BoundaryLayerVariables; when a zone is already set, boundaries
                // without a MultiBoundary are not compared.
                foreach( ControlLayerManagement.Models.BoundaryLayerVariables layer in BoundaryLayers )
                {
                    if( isNewZone )
                    {
                        UtmZone = layer.MultiBoundary.UtmZone;
                        UtmNs = layer.MultiBoundary.UtmNs;
                    }
                    else
                    {
                        if( layer.MultiBoundary != null )
                        {
                            if( layer.MultiBoundary.UtmZone != UtmZone || layer.MultiBoundary.UtmNs != UtmNs )
                            {
                                MessageBoxHelper.ShowNonblocking( "You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + layer.MultiBoundary.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + layer.MultiBoundary.UtmNs + " (must be " + UtmNs + ")." );
                                return false;
                            }
                        }
                    }
                }
            }

            //Then any being ADDED - region
            if( RegionLayers != null )
            {
                // Region layers carry their zone directly and are compared the same way as
                // boundaries.
                foreach( ControlLayerManagement.Models.RegionLayerVariables layer in RegionLayers )
                {
                    if( isNewZone )
                    {
                        UtmZone = layer.UtmZone;
                        UtmNs = layer.UtmNs;
                    }
                    else
                    {
                        if( layer.UtmZone != UtmZone || layer.UtmNs != UtmNs )
                        {
                            MessageBoxHelper.ShowNonblocking( "You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + layer.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + layer.UtmNs + " (must be " + UtmNs + ")." );
                            return false;
                        }
                    }
                }
            }

            //Then any being ADDED - overlays
            if( OverlayLayers != null )
            {
                foreach( LayerVariables anylayer in OverlayLayers )
                {
                    if( anylayer is IGeometryLayer layer )
                    {
                        if( isNewZone )
                        {
                            UtmZone = layer.UtmZone;
                            UtmNs = layer.UtmNs;
                        }
                        else if( layer.UtmZone <= 0 ) //set utm as prior to setting zone (breaks calculations in 3D when zone is .. less than 0)
                        {
                            // A zone of 0 or below is treated as unset and takes the project's
                            // values instead of failing the comparison.
                            layer.UtmZone = UtmZone;
                            layer.UtmNs = UtmNs;
                        }
                        else
                        {
                            if( layer.UtmZone != UtmZone || layer.UtmNs != UtmNs )
                            {
                                MessageBoxHelper.ShowNonblocking( "You cannot add a layer with an incorrect UTM Zone or from the incorrect hemisphere. :: Zone is " + layer.UtmZone + " (must be " + UtmZone + "),  :: Hemi is " + layer.UtmNs + " (must be " + UtmNs + ")." );
                                return false;
                            }
                        }
                    }
                }
            }

            // True means every checked layer matches the project zone after any adoption above.
            return true;
        }//checkUtmZoneInfo

        #endregion

        #region Dispose

        protected override void Dispose( bool disposing )
        {
            // The work below is guarded by Disposed, which this method sets at its end, so later
            // calls skip it.
            base.Dispose( disposing );

            if( Disposed == false )
            {
                BoundaryLayers.CollectionChanged -= boundaryLayers_CollectionChanged;
                ElevationLayers.CollectionChanged -= elevationLayers_CollectionChanged;
                RegionLayers.CollectionChanged -= regionLayers_CollectionChanged;
                OverlayLayers.CollectionChanged -= overlayLayers_CollectionChanged;

                // The static Notifier would otherwise keep this instance reachable, so this
                // subscription is removed here.
                Notifier.SystemNotification -= onSystemNotification;

                //just to be safe, but the code above and layers implement IDissosable and are disposed when removed
                foreach( var layer in BoundaryLayers.Concat( ElevationLayers ).Concat( RegionLayers ).Concat( OverlayLayers ) )
                {
                    // Layers in all four collections are disposed but stay in their collections.
                    if( layer is IDisposable disposable )
                    {
                        disposable.Dispose();
                    }
                }

                // Stops callbacks before disposing the timer. Unlike the AutoSavePeriod setter,
                // this does not wait for the mutex, so a save already under way may still be
                // running.
                _backgroundSaver?.Change( -1, -1 );
                _backgroundSaver?.Dispose();

                if( disposing )
                {
                    // The field is cleared only on explicit disposal; otherwise the disposed timer
                    // stays referenced.
                    _backgroundSaver = null;
                }

                Disposed = true;
            }
        }//Dispose

        #endregion

        #region Equality
        public override bool Equals( object obj )
        {
            // Any object that is not a ProjectVariables becomes null here and compares unequal.
            return Equals( obj as ProjectVariables );
        }

        public bool Equals( ProjectVariables other )
        {
            // other != null goes through the overloaded operator, which ends in EqualityComparer's
            // reference null checks, so it does not recurse. IsReadOnly is read from disk and
            // _backupFilename embeds the current minute, so the result can change over time
            // without any edit.
            return other != null &&
                   _utmZone == other._utmZone &&
                   _utmNs == other._utmNs &&
                   IsUtmZoneDefined == other.IsUtmZoneDefined &&
                   EqualityComparer<LayerVariablesCollection>.Default.Equals( _boundaryLayers, other._boundaryLayers ) &&
                   EqualityComparer<LayerVariablesCollection>.Default.Equals( _elevationLayers, other._elevationLayers ) &&
                   EqualityComparer<LayerVariablesCollection>.Default.Equals( _regionLayers, other._regionLayers ) &&
                   EqualityComparer<LayerVariablesCollection>.Default.Equals( _overlayLayers, other._overlayLayers ) &&
                   EqualityComparer<PrintVariables>.Default.Equals( PrintVariables, other.PrintVariables ) &&
                   _autoSavePeriod == other._autoSavePeriod &&
                   Compressed == other.Compressed &&
                   WriteHeader == other.WriteHeader &&
                   EqualityComparer<ProjectFileHeader>.Default.Equals( Header, other.Header ) &&
                   IgnoreIsModifiedChanges == other.IgnoreIsModifiedChanges &&
                   IsModified == other.IsModified &&
                   _filename == other._filename &&
                   IsReadOnly == other.IsReadOnly &&
                   _backupFilename == other._backupFilename &&
                   AllLayers.SequenceEqual( other.AllLayers );
        }

        public override int GetHashCode()
        {
            // Mixes only scalar and string members, each of which Equals also compares, so equal
            // projects hash alike. Like Equals, it depends on the disk and the clock, and the
            // arithmetic wraps on overflow in the default unchecked context.
            var hashCode = 134254220;
            hashCode = hashCode * -1521134295 + _utmZone.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode( _utmNs );
            hashCode = hashCode * -1521134295 + IsUtmZoneDefined.GetHashCode();
            hashCode = hashCode * -1521134295 + _autoSavePeriod.GetHashCode();
            hashCode = hashCode * -1521134295 + Compressed.GetHashCode();
            hashCode = hashCode * -1521134295 + WriteHeader.GetHashCode();
            hashCode = hashCode * -1521134295 + IgnoreIsModifiedChanges.GetHashCode();
            hashCode = hashCode * -1521134295 + IsModified.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode( _filename );
            hashCode = hashCode * -1521134295 + IsReadOnly.GetHashCode();
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode( _backupFilename );
            return hashCode;
        }

        public static bool operator ==( ProjectVariables left, ProjectVariables right )
        {
            // EqualityComparer handles null on either side and otherwise calls
            // Equals(ProjectVariables).
            return EqualityComparer<ProjectVariables>.Default.Equals( left, right );
        }

        public static bool operator !=( ProjectVariables left, ProjectVariables right )
        {
            return !( left == right );
        }
        #endregion
    }
}
