/*
 * Dialog that collects an export destination for a polyline shapefile: a base folder from a folder
 * browser plus Client, Farm, Field and FileName text bound from XAML. On load it opens the folder
 * browser at once and closes if no base folder is set. OK validates all inputs, creates nested
 * Client, Farm and Field folders under the base folder, stores the full shapefile path in
 * FilePath, clears IsCancelled and closes. Callers read IsCancelled and FilePath after the window
 * closes; any other way of closing after load leaves IsCancelled true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ImportExportLib;
using Ookii.Dialogs.Wpf;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign.Windows
{
    public partial class WindowExportPolylineShapefileForTrimble : WindowBase
    {
        public WindowExportPolylineShapefileForTrimble()
        {
            InitializeComponent();
            // Initial state is set in the Loaded handler rather than here, so the caller can
            // assign DefaultPath and the text fields between construction and showing the window.
            this.Loaded += windowExportShapefileForTrimble_Loaded;
        }

        public bool IsCancelled { get; set; }

        public static readonly DependencyProperty DefaultPathProperty = DependencyProperty.Register(
            "DefaultPath", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string DefaultPath
        {
            get => (string)GetValue(DefaultPathProperty);
            set => SetValue(DefaultPathProperty, value);
        }

        public static readonly DependencyProperty FilePathProperty = DependencyProperty.Register(
            "FilePath", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string FilePath
        {
            get => (string)GetValue(FilePathProperty);
            set => SetValue(FilePathProperty, value);
        }

        public static readonly DependencyProperty ClientProperty = DependencyProperty.Register(
            "Client", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string Client
        {
            get => (string)GetValue(ClientProperty);
            set => SetValue(ClientProperty, value);
        }

        public static readonly DependencyProperty FarmProperty = DependencyProperty.Register(
            "Farm", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string Farm
        {
            get => (string)GetValue(FarmProperty);
            set => SetValue(FarmProperty, value);
        }

        public static readonly DependencyProperty FieldProperty = DependencyProperty.Register(
            "Field", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string Field
        {
            get => (string)GetValue(FieldProperty);
            set => SetValue(FieldProperty, value);
        }

        public static readonly DependencyProperty FileNameProperty = DependencyProperty.Register(
            "FileName", typeof(string), typeof(WindowExportPolylineShapefileForTrimble));
        public string FileName
        {
            get => (string)GetValue(FileNameProperty);
            set => SetValue(FileNameProperty, value);
        }


        #region Events

        private void windowExportShapefileForTrimble_Loaded(object sender, RoutedEventArgs e)
        {
            // Treated as cancelled until OK succeeds, so closing from the title bar counts as a
            // cancel.
            IsCancelled = true;
            // The window binds to its own dependency properties.
            DataContext = this;

            // Cancelling the browser keeps any DefaultPath the caller set beforehand; only when
            // none was set does the next line close the window.
            selectFolder();

            // Close if not specified.
            if (DefaultPath == null) Close();
        }

        /// <summary>
        /// Check the folder is existing or not.
        /// </summary>
        private void checkFolderExistsAndCreateIfNot()
        {
            // For example, DefaultPath "D:\Exports", Client "ClientA", Farm "North", Field "F1"
            // and FileName "Rows" give D:\Exports\ClientA\North\F1\Rows plus the shapefile
            // extension.
            var clientPath = Path.Combine(DefaultPath, Client);
            var farmPath = Path.Combine(clientPath, Farm);
            var fieldPath = Path.Combine(farmPath, Field);

            // Parents are created before children, and existing folders are left untouched by
            // CreateDirectory.
            CreateDirectory(clientPath);
            CreateDirectory(farmPath);
            CreateDirectory(fieldPath);

            // The extension comes from Shapefile_Export.DefaultExtension, and MakeValidFileName is
            // applied to the joined name and extension.
            FilePath = Path.Combine(fieldPath, FileHelpers.MakeValidFileName(FileName + "." + Shapefile_Export.DefaultExtension));
        }

        /// <summary>
        /// Creates the folder only when Directory.Exists reports it missing.
        /// </summary>
        public void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }

        #endregion


        #region Events

        /// <summary>
        /// Checks run in a fixed order; the first failure shows a nonblocking message and returns,
        /// leaving the window open for correction.
        /// </summary>
        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(DefaultPath)) { MessageBoxHelper.ShowNonblocking("Select directory to export.", "Alert", MessageBoxButton.OK); return; }
            if (string.IsNullOrWhiteSpace(Client)) { MessageBoxHelper.ShowNonblocking("Please enter client name.", "Alert", MessageBoxButton.OK); return; }
            if (string.IsNullOrWhiteSpace(Farm)) { MessageBoxHelper.ShowNonblocking("Please enter farm name.", "Alert", MessageBoxButton.OK); return; }
            if (string.IsNullOrWhiteSpace(Field)) { MessageBoxHelper.ShowNonblocking("Please enter field name.", "Alert", MessageBoxButton.OK); return; }
            if (string.IsNullOrWhiteSpace(FileName)) { MessageBoxHelper.ShowNonblocking("Please enter file name.", "Alert", MessageBoxButton.OK); return; }
            // Client, Farm and Field become folder names and FileName becomes a file name, so each
            // must pass IsValidFileName.
            if (!FileHelpers.IsValidFileName(Client)) { MessageBoxHelper.ShowNonblocking("It looks like you entered invalid character for Client name." + Environment.NewLine + "Please change it.", "Alert", MessageBoxButton.OK); return; }
            if (!FileHelpers.IsValidFileName(Farm)) { MessageBoxHelper.ShowNonblocking("It looks like you entered invalid character for Farm name." + Environment.NewLine + "Please change it.", "Alert", MessageBoxButton.OK); return; }
            if (!FileHelpers.IsValidFileName(Field)) { MessageBoxHelper.ShowNonblocking("It looks like you entered invalid character for Field name." + Environment.NewLine + "Please change it.", "Alert", MessageBoxButton.OK); return; }
            if (!FileHelpers.IsValidFileName(FileName)) { MessageBoxHelper.ShowNonblocking("It looks like you entered invalid character for FileName name." + Environment.NewLine + "Please change it.", "Alert", MessageBoxButton.OK); return; }

            // Check the Default path is existing or not.
            if (!Directory.Exists(DefaultPath))
            {
                MessageBoxHelper.ShowNonblocking("Selected file path doesn't exist.", "Alert", MessageBoxButton.OK);
                return;
            }

            try
            {
                // Any exception from building the folders or path is caught below and reported
                // without closing the window.
                checkFolderExistsAndCreateIfNot();

                if (string.IsNullOrWhiteSpace(FilePath))
                {
                    throw new Exception("wrong directory(" + FilePath + ")");
                }
                // IsCancelled is cleared only on this path, just before closing, so callers see a
                // complete FilePath whenever IsCancelled is false.
                IsCancelled = false;
                Close();
            }
            catch (Exception err)
            {
                // The exception is logged through Telemetry, and the message shows its text to the
                // user.
                Telemetry.TrackException(err);
                MessageBoxHelper.ShowNonblocking(
                    "Failed to create folder for export." + Environment.NewLine
                        + "Please check the directory." + Environment.NewLine
                        + "Detail: " + err.Message, "Alert", MessageBoxButton.OK);
            }
        }
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // IsCancelled stays true from the Loaded handler.
            Close();
        }
        private void buttonDialog_Click(object sender, RoutedEventArgs e)
        {
            // Reopens the browser; cancelling it keeps the previous DefaultPath.
            selectFolder();
        }

        #endregion Events

        #region Utility
        /// <summary>
        /// Updates DefaultPath only when ShowDialog returns true; false or null leaves it
        /// unchanged. The title text is translated through NGettext, and the dialog offers no
        /// new-folder button.
        /// </summary>
        private void selectFolder()
        {
            var d = new VistaFolderBrowserDialog()
            {
                Description = _("Save as"),
                ShowNewFolderButton = false,
                UseDescriptionForTitle = true,
            };
            var r = d.ShowDialog();
            if (r != true)
            {
                return;
            }
            DefaultPath = d.SelectedPath;
        }

        #endregion
    }
}
