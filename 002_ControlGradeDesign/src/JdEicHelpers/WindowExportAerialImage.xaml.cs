/*
 * Exports a supplied aerial bitmap and its bounding box to a chosen output folder, tagged with
 * client, farm, field, profile and system type. The constructor stores the image and box and
 * replaces the default names only with non-blank arguments. On Loaded the window becomes its own
 * DataContext so bindings reach these dependency properties. The OK command runs AerialImageExport
 * on a BackgroundWorker while a busy indicator shows, then reports an error or opens the output
 * folder and closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Input;
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using Ookii.Dialogs.Wpf;

namespace JdEicHelpers
{
   /// <summary>
   /// Interaction logic for windowExportAerialImage.xaml
   /// </summary>
   public partial class WindowExportAerialImage : WindowBase
   {
      /// <summary>
      /// Static routed command owned by this window type, so markup can refer to it without an
      /// instance.
      /// </summary>
      public static RoutedUICommand OkCommand = new RoutedUICommand("OkCommand", "OkCommand", typeof(WindowExportAerialImage));

      #region ViewModel

      /// <summary>
      /// Defaults to an empty string, for which Directory.Exists is false, so OK stays disabled
      /// until a folder is picked.
      /// </summary>
      public static readonly DependencyProperty RcdPathProperty =
         DependencyProperty.Register(nameof(RcdPath), typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata(string.Empty));

      public string RcdPath
      {
         get => (string) GetValue(RcdPathProperty);
         set => SetValue(RcdPathProperty, value);
      }

      public static readonly DependencyProperty ClientProperty =
         DependencyProperty.Register(nameof(Client), typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Client"));

      public string Client
      {
         get => (string) GetValue(ClientProperty);
         set => SetValue(ClientProperty, value);
      }

      public static readonly DependencyProperty FarmProperty =
         DependencyProperty.Register(nameof(Farm), typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Farm"));

      public string Farm
      {
         get => (string) GetValue(FarmProperty);
         set => SetValue(FarmProperty, value);
      }

      public static readonly DependencyProperty FieldProperty =
         DependencyProperty.Register(nameof(Field), typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default Field"));

      public string Field
      {
         get => (string) GetValue(FieldProperty);
         set => SetValue(FieldProperty, value);
      }

      public static readonly DependencyProperty AerialImageProperty =
         DependencyProperty.Register(nameof(AerialImage), typeof(Bitmap), typeof(WindowExportAerialImage), new PropertyMetadata(null));

      public Bitmap AerialImage
      {
         get => (Bitmap) GetValue(AerialImageProperty);
         set => SetValue(AerialImageProperty, value);
      }

      public static readonly DependencyProperty BoundingBoxProperty =
         DependencyProperty.Register(nameof(BoundingBox), typeof(Rect), typeof(WindowExportAerialImage), new PropertyMetadata(Rect.Empty));

      public Rect BoundingBox
      {
         get => (Rect) GetValue(BoundingBoxProperty);
         set => SetValue(BoundingBoxProperty, value);
      }

      /// <summary>
      /// The default list is one object held by the property metadata, so every window that never
      /// assigns SystemTypes shares that same instance.
      /// </summary>
      public static readonly DependencyProperty SystemTypesProperty =
         DependencyProperty.Register(nameof(SystemTypes), typeof(List<SystemType>), typeof(WindowExportAerialImage),
                                     new PropertyMetadata(new List<SystemType>(){SystemType.ExactEmerge, SystemType.xRate, SystemType.iSense}));

      public List<SystemType> SystemTypes
      {
         get => (List<SystemType>) GetValue(SystemTypesProperty);
         set => SetValue(SystemTypesProperty, value);
      }

      /// <summary>
      /// The default, iSense, is one of the three entries in the default SystemTypes list.
      /// </summary>
      public static readonly DependencyProperty SystemTypeProperty =
         DependencyProperty.Register(nameof(SystemType), typeof(SystemType), typeof(WindowExportAerialImage),
                                     new PropertyMetadata(SystemType.iSense));

      public SystemType SystemType
      {
         get => (SystemType) GetValue(SystemTypeProperty);
         set => SetValue(SystemTypeProperty, value);
      }

      public static readonly DependencyProperty ProfileProperty =
         DependencyProperty.Register(nameof(Profile), typeof(string), typeof(WindowExportAerialImage), new PropertyMetadata("Default_Profile"));

      public string Profile
      {
         get => (string) GetValue(ProfileProperty);
         set => SetValue(ProfileProperty, value);
      }

      #endregion

      public WindowExportAerialImage(string client, string farm, string field, Bitmap bitmap, Rect bBox)
      {
         InitializeComponent();

         BoundingBox = bBox;
         AerialImage = bitmap;
         // Null, empty or whitespace arguments keep the defaults; a client of "  " leaves Client
         // as "Default Client".
         if (!string.IsNullOrWhiteSpace(client)) Client = client;
         if (!string.IsNullOrWhiteSpace(farm)) Farm = farm;
         if (!string.IsNullOrWhiteSpace(field)) Field = field;

         Loaded += windowExportAerialImage_Loaded;
      }

      private void windowExportAerialImage_Loaded(object sender, RoutedEventArgs e)
      {
         // Pointing DataContext at the window lets bindings use the dependency properties directly
         // without a separate view model.
         DataContext = this;

      }

      private void buttonSelectRcdPath_Click(object sender, RoutedEventArgs e)
      {
         var folderDialog = new VistaFolderBrowserDialog();
         var dlgResult = folderDialog.ShowDialog();
         // ShowDialog returns a nullable bool, and only true updates RcdPath; cancelling leaves
         // any earlier folder in place.
         if (dlgResult == true) RcdPath = folderDialog.SelectedPath;
      }

      private void buttonCancel_Click(object sender, RoutedEventArgs e)
      {
         Close();
      }

      private void okCommandHandler(object sender, ExecutedRoutedEventArgs e)
      {
         // set up background worker thread and do work there. 
         exportAerialImage(RcdPath, SystemType, Client, Farm, Field, Profile, AerialImage, BoundingBox);
      }

      private void okCommandCanExecute(object sender, CanExecuteRoutedEventArgs e)
      {
         // WPF re-queries this as input changes, so the OK command stays disabled until the folder
         // exists and all four text values are non-blank.
         e.CanExecute = Directory.Exists(RcdPath)
                        && !string.IsNullOrWhiteSpace(Client)
                        && !string.IsNullOrWhiteSpace(Farm)
                        && !string.IsNullOrWhiteSpace(Field)
                        && !string.IsNullOrWhiteSpace(Profile);
      }

      /// <summary>
      /// The values arrive as parameters and are captured by the worker lambda, because dependency
      /// properties can only be read on the UI thread that owns the window.
      /// </summary>
      private void exportAerialImage(string rcdPath, SystemType systemType, string client, string farm, string field, string profile, Bitmap aerialImage, Rect bBox)
      {
         // Set before the worker starts and cleared at the end of RunWorkerCompleted, which runs
         // back on the UI thread.
         xctkBusyIndicator.IsBusy = true;

         var worker = new BackgroundWorker() {WorkerReportsProgress = true};

         worker.DoWork += (sender, e) =>
         {
            try
            {
               // now exporting done async
               e.Result = AerialImageExport.ExportAerialImage(rcdPath,
                                                              systemType,
                                                              client,
                                                              farm,
                                                              field,
                                                              profile,
                                                              aerialImage,
                                                              bBox);

            }
            catch (Exception e1)
            {
               Telemetry.TrackException(e1);
               // The exception is stored as the result instead of being rethrown, so the
               // completion handler can pick its message by checking the result's type.
               e.Result = e1;
            }
         };
         worker.ProgressChanged += (sender, e) =>
         {

         };
         worker.RunWorkerCompleted += (sender, e) =>
         {
            // Three outcomes: an exception shows its message, a bool reports failure or success,
            // and anything else is shown as unexpected.
            if (e.Result is Exception)
            {
               MessageBoxHelper.Show((e.Result as Exception).Message);
            }
            else if (e.Result is bool)
            {
               if (!Convert.ToBoolean(e.Result))
               {
                  MessageBoxHelper.Show("Hmmmm. For some reason the image export failed miserably!?");
               }
               else
               {
                  // On success the exported folder is opened with the window's logical parent as
                  // owner, and then this window closes.
                  DialogBoxHelper.OpenExportedFolder(rcdPath, this.GetLogicalParent<Window>());
                  Close();
               }
            }
            else
            {
               MessageBoxHelper.Show("Hmmmm. For some reason the image export returned an unexpected result: " + e.Result);
            }

            // This also runs on the success path after Close, so the indicator is cleared in every
            // outcome.
            xctkBusyIndicator.IsBusy = false;
         };

         // Returns immediately; DoWork runs on a thread-pool thread, and the UI stays responsive
         // while the busy indicator shows.
         worker.RunWorkerAsync();
      }
   }
}
