/*
 * Handles two map context-menu commands for the grade design control. The nearest-layer handler
 * reads an "ACTION-KIND" tag from the clicked menu item and picks one of four project layer
 * collections by kind. It then finds the closest active layer to the position stored when the menu
 * opened, and selects, hides or edits that layer before clearing the stored position. The zone
 * handler offers 120 UTM zones and writes the chosen zone to the project, the mapper and the
 * layers that carry a zone. It records the change through telemetry and redraws satellite imagery.
 */
using CommonLib;
using CommonLib.HelperCode;
using CommonLib.Models;
using CommonWindows;
using ControlLayerManagement.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static NGettext.Wpf.Translation;

namespace ControlGradeDesign
{
    public partial class ctrlGradeDesign : CommonWindows.HelperCode.NotifyableUserControl, CommonLib.HelperCode.ICacheable
    {
        private void mapper_action_nearest_layer_Click(object sender, RoutedEventArgs e)
        {
            // This is the position saved when the context menu opened; if it is null, the search
            // below runs against the default value of its type.
            var p = _lastContextMenuUtmPosition;

            // The tag is split on '-', so "HIDE-BOUNDARY" gives parts[0] = "HIDE" (the action) and
            // parts[1] = "BOUNDARY" (the layer kind).
            var parts = (sender as MenuItem)?.Tag?.ToString().Split('-');

            LayerVariablesCollection layers;
            // An unknown kind shows a message and returns before any layer is touched, which also
            // leaves the stored position set.
            switch (parts[1])
            {
                case "SURFACE":
                    layers = ProjVars.ElevationLayers;
                    break;
                case "BOUNDARY":
                    layers = ProjVars.BoundaryLayers;
                    break;
                case "REGION":
                    layers = ProjVars.RegionLayers;
                    break;
                case "GUIDE":
                    layers = ProjVars.OverlayLayers;
                    break;
                default:
                    MessageBoxHelper.Show("Cannot act on " + parts[1] + ", please contact support.");
                    return;
            }

            // A null result stops every action with a message, so the branches below can assume a
            // layer that belongs to this collection.
            var layer = getClosestActiveLayer(layers, p.GetValueOrDefault());

            if (layer is null)
            {
                MessageBoxHelper.Show("No relevant layer found.");
                return;
            }

            switch (parts[0])
            {
                case "SELECT":
                    {
                        // Holding Ctrl adds the found layer to the current selection through |=;
                        // without Ctrl it becomes the only selected layer.
                        var addingFlag = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                        foreach (var item in layers)
                        {
                            if (addingFlag)
                            {
                                item.IsSelected |= ReferenceEquals(item, layer);
                            }
                            else
                            {
                                item.IsSelected = ReferenceEquals(item, layer);
                            }
                        }
                    }
                    // Refreshing the flags after the selection change keeps them in step, then the
                    // tab for this kind is brought forward.
                    refreshHaveLayerFlags(layers);
                    selectLayerTab(parts[1]);
                    break;
                case "HIDE":
                    // The command receives the collection, the layer's index in it and two flags
                    // packed into one tuple parameter.
                    ControlLayerManagement.Commands.ActivateIndividual.Execute(
                        Tuple.Create(layers, layers.IndexOf(layer), false, true),
                        this);
                    refreshHaveLayerFlags(layers);
                    break;
                case "EDIT":
                    {
                        // editGeometry and the guide command receive only the collection or
                        // nothing at all, never the layer, so the single selection set here is
                        // their only link to it.
                        selectLayerTab(parts[1]);
                        foreach (var item in layers)
                        {
                            item.IsSelected = ReferenceEquals(item, layer);
                        }
                    }
                    switch (parts[1])
                    {
                        case "BOUNDARY":
                            editGeometry(buttonBoundaryGeometryEdit, ProjVars.BoundaryLayers);
                            break;
                        case "REGION":
                            editGeometry(buttonRegionGeometryEdit, ProjVars.RegionLayers);
                            break;
                        case "GUIDE":
                            // Guide editing goes through the shared command and runs only when
                            // CanExecute allows it.
                            if (Commands.EditGuideCommand.CanExecute(null, null))
                            {
                                Commands.EditGuideCommand.Execute(null, null);
                            }
                            break;
                        // SURFACE is a known kind but cannot be edited, so it shows a message and
                        // returns, like the fallback, without clearing the stored position.
                        case "SURFACE":
                        default:
                            MessageBoxHelper.Show("Cannot edit " + parts[1] + ", please contact support.");
                            return;
                    }
                    break;
                default:
                    MessageBoxHelper.Show("Cannot perform action " + parts[0] + ", please contact support.");
                    break;
            }

            // This line is reached after SELECT, HIDE, a geometry or guide edit, or an unknown
            // action, each of which drops the stored position.
            _lastContextMenuUtmPosition = null;
        }

        /// <summary>
        /// Maps a layer kind key to its tab; any other key leaves the current tab unchanged.
        /// </summary>
        private void selectLayerTab(string key)
        {
            switch (key)
            {
                case "SURFACE":
                    layersTabControl.ElevationsTabItem.IsSelected = true;
                    break;
                case "BOUNDARY":
                    layersTabControl.BoundariesTabItem.IsSelected = true;
                    break;
                case "REGION":
                    layersTabControl.RegionsTabItem.IsSelected = true;
                    break;
                case "GUIDE":
                    layersTabControl.OverlaysTabItem.IsSelected = true;
                    break;
            }
        }

        private void menuItemChangeZone_Click(object sender, RoutedEventArgs e)
        {
            var projVars = ProjVars;

            // Comparing with != true covers both a null ProjVars and a project with no zone
            // defined.
            if (projVars?.IsUtmZoneDefined != true)
            {
                MessageBoxHelper.Show(_("Please load data to change its UTM Zone."));
                return;
            }

            if (projVars.IsSample)
            {
                MessageBoxHelper.Show(_("Changing the UTM Zone of a sample project is disallowed."));
                return;
            }

            // Sixty zones, each in N and S, give 120 entries ordered "1N", "1S", "2N", and so on.
            var itemsSource = new List<string>();
            for (int i = 1; i <= 60; i++)
            {
                itemsSource.Add($"{i}N");
                itemsSource.Add($"{i}S");
            }

            var w = new WindowSelectSingleItemFromList(itemsSource)
            {
                SelectionWindowTitle = _("Change UTM Zone"),
                ListBoxSelectionMode = System.Windows.Controls.SelectionMode.Single,
                MaxWidth = 100,
            };

            if (projVars.IsUtmZoneDefined)
            {
                // Zone 33 with "N" gives "33N", which matches the list entry format, so the
                // current zone is preselected.
                var currentValue = projVars.UtmZone.ToString() + projVars.UtmNs;
                w.PromptText =
                    _("This tool changes the zone of a whole project.") + " " +
                    _("It is useful when data is imported into the wrong zone.") + " " +
                    _("It moves all layers without reprojection.") + " " + Environment.NewLine +
                    Environment.NewLine +
                    _("Please select a new zone.") + " " +
                    _("Current zone is {0}.", currentValue);
                w.ListSelection = currentValue;
            }
            else
            {
                w.PromptText = _("Please select a zone. Current zone is not set.");
            }

            // The tracker logs the original zone and the layer counts, and it is marked as
            // cancelled or successful before the using block disposes it.
            using (var tracker = Telemetry.TrackFunction("Change UTM Zone", new(string, object)[]
            {
                ("UTM Zone original", projVars.UtmZone), ("UTM NS", projVars.UtmNs), ("Raster count", projVars?.ElevationLayers?.Count), ("Guides count", projVars?.OverlayLayers?.Count),
            }))
            {
                w.ShowDialog();

                if (w.DialogResult != true)
                {
                    tracker.IsUserCancelled = true;
                    return;
                }

                var selection = w.ListSelection;
                // The last character is dropped to get the number, so "33S" becomes 33; the suffix
                // check below sets the hemisphere.
                projVars.UtmZone = int.Parse(selection.Substring(0, selection.Length - 1));
                if (selection.EndsWith("N", StringComparison.InvariantCultureIgnoreCase))
                {
                    projVars.UtmNs = "N";
                }

                if (selection.EndsWith("S", StringComparison.InvariantCultureIgnoreCase))
                {
                    projVars.UtmNs = "S";
                }

                // Only zone labels are rewritten on the mapper, on each layer that implements
                // IHasUtmZoneUtmNs, and on each elevation layer's grid; no coordinates are
                // transformed here.
                mapper.UTMZone = projVars.UtmZone;
                mapper.UTMNS = projVars.UtmNs;
                foreach (var layer in projVars.AllLayers.OfType<IHasUtmZoneUtmNs>())
                {
                    layer.UtmZone = projVars.UtmZone;
                    layer.UtmNs = projVars.UtmNs;
                }

                foreach (var layer2 in projVars.ElevationLayers.OfType<ElevationLayerVariables>())
                {
                    layer2.GridLayer.UtmZone = projVars.UtmZone;
                    layer2.GridLayer.UtmNS = projVars.UtmNs;
                }

                tracker.AddParameter("UTM Zone new", projVars.UtmZone);
                tracker.AddParameter("UTM NS new", projVars.UtmNs);
                tracker.Success = true;
            }

            // This is reached only after a confirmed selection, because a cancelled dialog returns
            // inside the using block.
            mapper.RedrawSatelliteNewUtmZone();
        }
    }
}
