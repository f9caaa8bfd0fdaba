/*
 * Provides static helpers that convert GDI+ bitmaps to WPF bitmaps and that snapshot and restore
 * per-layer state. Each Get method copies one property from every layer into a dictionary:
 * selection and active flags are keyed by layer Id, and opacity is keyed by the layer object
 * itself. The matching Apply method writes back only the layers whose key is present and leaves
 * the rest untouched. The selection and active versions report whether any value actually changed.
 * On duplicate Ids, GetSelectionStates keeps the first entry, while GetActiveStates and
 * GetVisibilityStates throw because they use Dictionary.Add.
 */
using ControlLayerManagement.Models;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ControlLayerManagement
{
    public class Utility
    {
        /// <summary>
        /// Frees a GDI object handle; CreateBitmapSource uses it to release the handle that
        /// GetHbitmap allocates.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        public static BitmapSource CreateBitmapSource(System.Drawing.Bitmap gdiBitmap)
        {
            // GetHbitmap allocates a new GDI bitmap handle, and the finally block frees it even if
            // the conversion throws.
            IntPtr hBitmap = gdiBitmap.GetHbitmap();
            try
            {
                // No palette is passed, Int32Rect.Empty takes the whole image, and the output size
                // is set to the source's pixel width and height.
                return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero,
                    Int32Rect.Empty, BitmapSizeOptions.FromWidthAndHeight(gdiBitmap.Width, gdiBitmap.Height));
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        public static WriteableBitmap Bitmap2WriteableBitmap(System.Drawing.Bitmap bitmap)
        {
            // The result is always 96 DPI Pbgra32, whatever the source bitmap's resolution or
            // format.
            WriteableBitmap writeableBitmap = new WriteableBitmap(bitmap.Width, bitmap.Height, 96, 96, PixelFormats.Pbgra32, null);
            // This GDI+ bitmap wraps the WriteableBitmap's back buffer with the same stride, and
            // Format32bppPArgb matches the Pbgra32 layout, so drawing on it writes straight into
            // the WPF pixels.
            using (var bmp = new System.Drawing.Bitmap(
                writeableBitmap.PixelWidth,
                writeableBitmap.PixelHeight,
                writeableBitmap.BackBufferStride,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb,
                writeableBitmap.BackBuffer))
            {
                using (var g = System.Drawing.Graphics.FromImage(bmp))
                {
                    // The buffer is locked while GDI+ draws; the synchronous flush completes
                    // drawing before the dirty rect marks the full image for WPF to refresh, and
                    // then the lock is released.
                    writeableBitmap.Lock();
                    g.DrawImage(bitmap, 0, 0);
                    g.Flush(System.Drawing.Drawing2D.FlushIntention.Sync);
                    writeableBitmap.AddDirtyRect(new System.Windows.Int32Rect(0, 0, writeableBitmap.PixelWidth, writeableBitmap.PixelHeight));
                    writeableBitmap.Unlock();
                }
            }
            return writeableBitmap;
        }

        public static Dictionary<int, bool> GetSelectionStates(LayerVariablesCollection layersCollection)
        {
            Dictionary<int, bool> selectionStates = new Dictionary<int, bool>();
            foreach (var variables in layersCollection)
            {
                // With duplicate Ids, the first layer's selection state is kept and later ones are
                // ignored.
                if(!selectionStates.ContainsKey(variables.Id))
                    selectionStates.Add(variables.Id, variables.IsSelected);
            }

            return selectionStates;
        }

        /// <summary>
        /// Applies the selection states to the given layer variables collection. The state is stored in a dictionary with the key being the layer id and the value being the selection state.
        /// </summary>
        /// <param name="layersCollection"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool ApplySelectionStates(LayerVariablesCollection layersCollection, Dictionary<int, bool> state)
        {
            var isModified = false;
            foreach (var variables in layersCollection)
            {
                // Example: if state is {1: true} and the layers have Id 1 unselected and Id 2, Id
                // 1 becomes selected, Id 2 is unchanged, and the method returns true.
                if (state.TryGetValue(variables.Id, out var selectionState))
                {
                    if (variables.IsSelected != selectionState)
                    {
                        variables.IsSelected = selectionState;
                        isModified = true;
                    }
                }
            }
            return isModified;
        }

        public static Dictionary<int, bool> GetActiveStates(LayerVariablesCollection layersCollection)
        {
            Dictionary<int, bool> states = new Dictionary<int, bool>();
            foreach(var variables in layersCollection)
            {
                // Dictionary.Add throws ArgumentException if two layers share an Id, unlike
                // GetSelectionStates.
                states.Add(variables.Id, variables.IsActive);
            }

            return states;
        }

        /// <summary>
        /// Restores the active states of the layers in the given layer variables collection. The state is stored in a dictionary with the key being the layer id and the value being the isActive state.
        /// </summary>
        /// <param name="layersCollection"></param>
        /// <param name="state"></param>
        /// <returns></returns>
        public static bool ApplyActiveStates(LayerVariablesCollection layersCollection, Dictionary<int, bool> state)
        {
            var isModified = false;
            foreach (var variables in layersCollection)
            {
                // Only layers whose Id is in the state are touched, and true is returned only when
                // at least one IsActive value actually flips.
                if(state.TryGetValue(variables.Id, out var selectionState))
                {
                    if(variables.IsActive != selectionState)
                    {
                        variables.IsActive = selectionState;
                        isModified = true;
                    }
                }
            }

            return isModified;
        }

        public static Dictionary<LayerVariables, double> GetVisibilityStates(LayerVariablesCollection layersCollection)
        {
            // Keys are the layer objects, so lookup depends on LayerVariables equality rather than
            // on Id, and the same layer twice makes Add throw.
            Dictionary<LayerVariables, double> visibilityStates = new Dictionary<LayerVariables, double>();
            foreach(var variables in layersCollection)
            {
                visibilityStates.Add(variables, variables.Opacity);
            }

            return visibilityStates;
        }

        /// <summary>
        /// Applies the given visibility states to the layers in the given layer variables collection.
        /// </summary>
        /// <param name="layersCollection"></param>
        /// <param name="state"></param>
        public static void ApplyVisibilityStates(LayerVariablesCollection layersCollection, Dictionary<LayerVariables, double> state)
        {
            foreach (var variables in layersCollection)
            {
                // Opacity is assigned whenever a key matches, even if unchanged, and no change
                // flag is returned.
                if (state.TryGetValue(variables, out var selectionState))
                {
                    variables.Opacity = selectionState;
                }
            }
        }
    }
}
