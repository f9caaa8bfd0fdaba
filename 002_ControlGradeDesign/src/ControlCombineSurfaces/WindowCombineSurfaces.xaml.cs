/*
 * The window edits a WindowCombineSurfacesModel held in Data, whose list gives the surfaces in
 * priority order. Drags within the list reorder it, drops from outside add layers, and the remove
 * buttons take layers out, all through the model. Each change to List re-derives the result's
 * surface type. OK combines the listed layers on a background task while the model's busy status
 * is shown, then passes the new surface with the map control to the LayerAddDesignElevation
 * command and closes.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonWindows.HelperCode;
using ControlLayerManagement.Models;
using MapLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ControlLayerManagement.Commands;

namespace ControlCombineSurfaces
{
    /// <summary>
    /// Interaction logic for WindowCombineSurfaces.xaml: the surfaces to combine in priority order,
    /// and on OK one new surface made of them.
    /// </summary>
    public partial class WindowCombineSurfaces : WindowBase
    {
        /// <summary>
        /// Backs Data so bindings can reach the model; only the model set in the constructor is
        /// subscribed to by onDataChanged.
        /// </summary>
        public static readonly DependencyProperty dataProperty = DependencyProperty.Register("Data",
            typeof(WindowCombineSurfacesModel), typeof(WindowCombineSurfaces));

        /// <summary>
        /// Where the left button went down on a layer, relative to the list; null when the press
        /// missed a layer or a drag has already started.
        /// </summary>
        private Point? _dragStart;

        public WindowCombineSurfaces() : this(null) { }

        public WindowCombineSurfaces(WindowCombineSurfacesModel data)
        {
            // A null argument gets an empty model. Data is set before InitializeComponent so the
            // bindings created there see the model from the start.
            Data = data ?? new WindowCombineSurfacesModel();
            InitializeComponent();
            comboSurfaceType.ItemsSource = new[] { SurfaceType.OriginalSurface, SurfaceType.DesignSurface, SurfaceType.DifferenceSurface, SurfaceType.OverlaySurface };
            Data.PropertyChanged += onDataChanged;
            // The handler only reacts to later List changes, so the type is derived once here for
            // the initial list.
            Data.CombinationSurfaceType = ElevationLayerVariables.CombineSurfaceTypes(Data.List);
        }

        public WindowCombineSurfacesModel Data
        {
            get { return (WindowCombineSurfacesModel)GetValue(dataProperty); }
            set { SetValue(dataProperty, value); }
        }

        /// <summary>
        /// The type of the result follows the surfaces in the list; the user may still change it.
        /// </summary>
        private void onDataChanged(object sender, PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(Data.List))
                Data.CombinationSurfaceType = ElevationLayerVariables.CombineSurfaceTypes(Data.List);
        }

        #region Drag and drop

        private void onListPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = layerAt(e.OriginalSource) != null ? e.GetPosition(listboxList) : (Point?)null;
        }

        /// <summary>
        /// Dragging a layer of the list starts an internal drag, which reorders the list.
        /// </summary>
        private void onListPreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _dragStart == null)
                return;
            // The drag starts only once the move passes the system minimum drag distance on either
            // axis; smaller moves keep the press as a click.
            var moved = e.GetPosition(listboxList) - _dragStart.Value;
            if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            var layer = layerAt(e.OriginalSource);
            // Cleared first, so one press starts at most one drag; DoDragDrop doesn't return until
            // the drag ends.
            _dragStart = null;
            if (layer != null)
                DragDrop.DoDragDrop(listboxList, new InternalDragInfo(layer), DragDropEffects.Move);
        }

        private void onDragOverList(object sender, DragEventArgs args)
        {
            // Internal drags are accepted, and so are outside drags that carry at least one layer;
            // anything else shows the no-drop cursor.
            args.Effects = args.Data.GetDataPresent(typeof(InternalDragInfo)) || parseArgs(args.Data).Any()
                ? DragDropEffects.Move
                : DragDropEffects.None;
            args.Handled = true;
        }

        /// <summary>
        /// A layer of the list moves to where it is dropped (below the last one when dropped on no
        /// layer); layers from elsewhere are added at the bottom, refused duplicates beep.
        /// </summary>
        private void onDropInList(object sender, DragEventArgs args)
        {
            if (args.Data.GetData(typeof(InternalDragInfo)) is InternalDragInfo info)
            {
                // The drop target is the layer under the pointer, found like the drag source.
                var target = layerAt(args.OriginalSource);
                if (target != null)
                    Data.MoveLayer(info.Layer, target);
                else
                    Data.MoveToBottomOfList(info.Layer);
                return;
            }

            var anyAdded = false;
            // The |= runs AddToList for every layer even after one succeeds. The beep sounds only
            // when none was added, e.g. every dropped layer was refused or the drag carried none.
            foreach (var layer in parseArgs(args.Data))
                anyAdded |= Data.AddToList(layer);
            if (!anyAdded)
                Beeper.Beep();
        }

        /// <summary>
        /// The layers a drag from outside carries: a list of layers or a single layer.
        /// </summary>
        private static IEnumerable<ElevationLayerVariables> parseArgs(IDataObject dataObject)
        {
            // Only the first format offered is read; from a List<object> only its
            // ElevationLayerVariables items are kept.
            var formats = dataObject.GetFormats();
            if (formats.Length == 0)
                return Enumerable.Empty<ElevationLayerVariables>();
            var data = dataObject.GetData(formats[0]);
            if (data is List<object> list)
                return list.OfType<ElevationLayerVariables>();
            return data is ElevationLayerVariables layer ? new[] { layer } : Enumerable.Empty<ElevationLayerVariables>();
        }

        private static ElevationLayerVariables layerAt(object source)
        {
            var element = source as DependencyObject;
            // Climbs from the element hit to its ListBoxItem; elements that aren't Visuals, such
            // as text content, are climbed through the logical tree instead.
            while (element != null && !(element is ListBoxItem))
                element = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
            return (element as ListBoxItem)?.DataContext as ElevationLayerVariables;
        }

        #endregion

        private void onRemove(object sender, RoutedEventArgs e)
        {
            // The button sits in the row's template, so its DataContext is that row's layer.
            if ((sender as FrameworkElement)?.DataContext is ElevationLayerVariables layer)
                Data.RemoveFromList(new List<ElevationLayerVariables> { layer });
        }

        private void onRemoveSelected(object sender, RoutedEventArgs e)
        {
            // ToList copies the selection first, since removing layers changes SelectedItems.
            Data.RemoveFromList(listboxList.SelectedItems.Cast<ElevationLayerVariables>().ToList());
        }

        private void onClearList(object sender, RoutedEventArgs e)
        {
            Data.ClearList();
        }

        /// <summary>
        /// Combines the surfaces into one new surface of the chosen type, adds it and closes.
        /// </summary>
        private async void onOk(object sender, RoutedEventArgs e)
        {
            // A snapshot, so the background task works on the list as it was when OK was pressed.
            var layers = Data.List.ToList();
            if (layers.Count == 0)
            {
                Close();
                return;
            }

            ElevationLayerVariables combined = null;
            // The busy status ends when the combine finishes or fails, before the new layer is
            // added.
            using (Data.BusyStatus.Start("Combining surfaces"))
            {
                try
                {
                    // The combine runs off the UI thread; after the await the code is back on the
                    // UI thread and can set the layer and run the command.
                    combined = await Task.Run(() => ElevationLayerVariables.CombineSurfaces(layers));
                }
                catch (Exception ex)
                {
                    // A failure is only tracked: combined stays null, so the window closes without
                    // adding a surface.
                    Telemetry.TrackException(ex);
                }
            }

            if (combined != null)
            {
                combined.SurfaceType = Data.CombinationSurfaceType;
                combined.DisplayName = "Combined Surface";
                // The command takes its arguments as one five-part tuple; the new surface is the
                // first, and the other parts are passed as shown.
                var tuple = Tuple.Create(combined, (ElevationLayerVariables)null, 0, true, (SerializableGridLayer)null);
                LayerAddDesignElevation.Execute(tuple, Data.MapControl);
            }
            // Closes whether or not a surface was added.
            Close();
        }

        private void onCancel(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
