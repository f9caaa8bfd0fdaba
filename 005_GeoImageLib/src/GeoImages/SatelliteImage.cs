/*
 * Builds one UTM-referenced satellite image for a rectangle by choosing a web-map tile zoom,
 * fetching the covering tiles and stitching them together. Get converts the UTM extent to
 * latitude/longitude and computes the spherical Mercator tile range at the suggested zoom. It
 * lowers the zoom until no more than 50 tiles cover that range. Each tile is read from a per-zoom
 * PNG cache on disk, or downloaded and then written to that cache; tiles that fail are dropped.
 * The tiles that load are painted into one transparent lat/lon bitmap, which is reprojected to UTM
 * and returned as a one-element array.
 */
using CommonLib;
using CommonLib.HelperCode;

using ProjNet.CoordinateSystems;

using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;


using static NGettext.Wpf.Translation;

using BitMiracle.LibTiff.Classic;

using ProjNet.CoordinateSystems.Transformations;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// Downloads and manages satellite images from imagery provider
    /// </summary>
    public class SatelliteImage : GeoImage
    {
        private static readonly string DEVOPSKEY = "subscription-key=" + "YOUR_SUBSCRIPTION_KEY";

        static string _satelliteImageRootDirectory
        {
            get
            {
                return Path.Combine(GlobalProperties.CommonDataFolder, "SatelliteImagery");
            }
        }

        /// <summary>
        /// Tile zoom, column and row in the web-map tile grid; together they form both the download
        /// address and the cache file path.
        /// </summary>
        protected int Zoom { get; private set; }
        protected int Y { get; set; }
        protected int X { get; set; }
        /// <summary>
        /// Download address for this tile, built from Zoom, X and Y.
        /// </summary>
        public string Url => $"https://atlas.microsoft.com/map/tile?api-version=2.1&tileSize=512&tilesetId=microsoft.imagery&zoom={Zoom}&x={X}&y={Y}&{DEVOPSKEY}";

        /// <summary>
        /// Downloads sat images (from imagery provider)
        /// </summary>
        /// <param name="extentUTM">extents in utm (IN UTM)</param>
        /// <param name="utmZone"></param>
        /// <param name="utmNS"></param>
        /// <param name="name">Name of image to output</param>
        /// <param name="useCache"></param>
        /// <param name="suggestedZoom">0-22: 17 is default</param>
        /// <param name="token">Cancellation token</param>
        /// <returns></returns>
        public static async Task<SatelliteImage[]> Get(Rect extentUTM, int utmZone, string utmNS, string name = null, bool useCache = true, int suggestedZoom = 17, CancellationToken token = default(CancellationToken))
        {
            // Disposed when Get exits, so every parameter added further down lands on this same
            // telemetry record.
            using var tracker = Telemetry.TrackFunction("Loading Sat Imagery", ("extent", extentUTM), ("utmZone", utmZone), ("utmNS", utmNS), ("useCache", useCache));
            // The returned Rect is in degrees, with X as longitude and Y as latitude, as the
            // corner loop below reads it.
            var extentLL = extentUTM.ConvertToLL(utmZone, utmNS);

            // Determine number of images and appropriate zoom level.
            int imageCount = 0;
            List<SatelliteImage> images;
            // Recomputes the whole tile range after each zoom decrement; each step halves the tile
            // span on both axes, so the count falls roughly fourfold per pass.
            do
            {
                // https://wiki.openstreetmap.org/wiki/Slippy_map_tilenames
                var zoomValue = Math.Pow(2, suggestedZoom);
                var scaledZoomValue = zoomValue / 1;

                // All four corners are projected because, after conversion from UTM, the lat/lon
                // rectangle's corners do not line up with the tile grid.
                var xys = new[] { extentLL.TopLeft, extentLL.BottomLeft, extentLL.TopRight, extentLL.BottomRight };

                // Need to work out the min and max XY because the grid can be quite odd shaped and the corners aren't necessarily the ones we want in this 
                // equirectangular projection
                var minX = double.MaxValue;
                var maxX = double.MinValue;
                var minY = double.MaxValue;
                var maxY = double.MinValue;
                foreach(var ll in xys)
                {
                    var lat = ll.Y;
                    var lon = ll.X;

                    // Holds the sine of the latitude, not radians; the Mercator Y below uses
                    // ln((1+s)/(1-s)).
                    var latRad = Math.Sin(lat * Math.PI / 180);
                    token.ThrowIfCancellationRequested();

                    // Fractional tile coordinates: at zoom 1 (n = 2), longitude 0 gives X = 0.5 ×
                    // 2 = 1, and latitude 0 gives s = 0, log 1 = 0, Y = 0.5 × 2 = 1. Y grows
                    // southward, so minY is the northern edge.
                    var sphericalMercatorY = (0.5 - Math.Log((1 + latRad) / (1 - latRad)) / (4 * Math.PI)) * scaledZoomValue;
                    var spehricalMercatorX = ((lon + 180) / 360) * zoomValue;                    

                    minX = Math.Min(minX, spehricalMercatorX);
                    minY = Math.Min(minY, sphericalMercatorY);

                    maxX = Math.Max(maxX, spehricalMercatorX);
                    maxY = Math.Max(maxY, sphericalMercatorY);

                }

                images = new List<SatelliteImage>();
                token.ThrowIfCancellationRequested();

                // how many miceros tile does it fit into?
                imageCount = ((int)Math.Ceiling(maxY) - (int)Math.Floor(minY)) * ((int)Math.Ceiling(maxX) - (int)Math.Floor(minX));
                // Too many tiles, so drop one zoom level; continue jumps to the while test, which
                // is still true here, and the range is recomputed.
                if(imageCount > 50)
                {
                    suggestedZoom--;
                    continue;
                }

                // These are the same half-open ranges used for the count, so the list ends up
                // holding exactly imageCount tiles.
                for (int x = (int)Math.Floor(minX); x < (int)Math.Ceiling(maxX); x++)
                {
                    token.ThrowIfCancellationRequested();

                    for (int y = (int)Math.Floor(minY); y < (int)Math.Ceiling(maxY); y++)
                    {
                        // Inverts the Mercator mapping for the tile's edges. x/n × 360 − 180 gives
                        // longitude. exp((0.5 − y/n) × 4π) equals (1+s)/(1−s), so s = (E−1)/(E+1)
                        // and latitude = asin(s). Example: at zoom 1, tile x = 1 spans longitudes
                        // 0 to 180.
                        double lonLeft = x / zoomValue * 360.0 - 180.0;                              
                        double lonRight = (x + 1) / zoomValue * 360.0 - 180.0;
                        double latTop = Math.Exp((-y / scaledZoomValue + 0.5) * (4 * Math.PI));
                        double latBottom = Math.Exp((-(y + 1) / scaledZoomValue + 0.5) * (4 * Math.PI));
                        // A Rect built from two points normalises the corners, so Extent.Y is the
                        // southern latitude and Height is positive; the drawing code further down
                        // relies on this.
                        var extent = new Rect(new Point(lonLeft, GeoCalcs.Rad2Deg(Math.Asin((latTop - 1) / (latTop + 1)))),
                                                 new Point(lonRight, GeoCalcs.Rad2Deg(Math.Asin((latBottom - 1) / (latBottom + 1)))));
                                    
                        var image = new SatelliteImage
                        {
                            X = x,
                            Y = y,
                            Zoom = suggestedZoom,
                            UtmNS = utmNS,
                            UtmZone = utmZone,
                            Extent = extent
                        };

                        images.Add(image);
                        // The name is set only when a name was passed; the stitched result
                        // returned at the end carries no name either way.
                        if (name != null)
                            image.Name = string.Format("{0} [x:{1},y:{2}]", name, x, y);
                    }
                }

            } while (imageCount > 50);

            tracker.AddParameter("Image no.", images.Count);
            tracker.AddParameter("zoom", suggestedZoom);

            token.ThrowIfCancellationRequested();
            var llTiles = new List<SatelliteImage>();
            var cacheHits = 0;
            var imageDownloadAttempts = 0;
            var updateAdvised = false;
            // Each tile's work runs inside Task.Run under ParallelForEachAsync, with an argument
            // of 4; tiles that load are collected into llTiles under a lock.
            await images.ParallelForEachAsync(image => Task.Run(async () =>
            {
                // Once any tile has hit a 401, the remaining tiles skip their work, since Get will
                // throw after the loop anyway.
                if (updateAdvised)
                    return;

                // With useCache false the cache is not read, but cacheImage still writes every
                // downloaded tile to it.
                if (useCache)
                {
                    // Load from cache
                    var cachedImage = tryGetImageFromCache(image, token);
                    if (cachedImage != null)
                    {
                        cacheHits++;
                        image.Bitmap = cachedImage;
                    }
                }

                // Null here means either caching is off or the cache file was missing or could not
                // be loaded.
                if (image.Bitmap is null)
                {
                    try
                    {
                        // The download and the cache write are retried together through
                        // RetryOnAsync; cacheImage swallows its own errors, so a failed cache
                        // write does not cause a retry.
                        await RunWith.RetryOnAsync<Exception>(async () =>
                        {
                            imageDownloadAttempts++;
                            // Try load from URL
                            image.Bitmap = await BitmapHelpers.GetBitmapSourceFromURLAsync(image.Url, token);
                            cacheImage(image, image.Bitmap,  token);
                        }, 100, 5);

                    }
                    catch (HttpRequestException e) when (e.Message.Contains("401"))
                    {
                        // A 401 response marks imagery access as rejected; the flag stops the
                        // other tiles and makes Get throw UpdateAdvisedException after the loop.
                        updateAdvised = true;
                        return;
                    }                
                    catch (Exception)
                    {
                        // Suppress errors since we don't have 100% need for every tile. Tiles will be faded in as soon as they
                        // complete,  so the result will seem naturally incomplete.
                    }
                }

                // The general catch above also swallows OperationCanceledException, so
                // cancellation is checked again here so that it still aborts Get.
                token.ThrowIfCancellationRequested();
                // Failed tiles keep a null Bitmap and are left out; their number is reported as
                // Failed images.
                if (image.Bitmap is not null)
                {
                    // Store image that successfully loaded
                    lock (llTiles)
                        llTiles.Add(image);
                }
            }, token), 4);
            tracker.AddParameter("Update Advised", updateAdvised);
            tracker.AddParameter("Cached Images", cacheHits);
            tracker.AddParameter("imageDownloadAttempts", imageDownloadAttempts);
            tracker.AddParameter("Failed images", images.Count - llTiles.Count);
            tracker.TrackTime("Completed loading images");

            if (updateAdvised)
                throw new UpdateAdvisedException(_("The satellite imagery loading process has likely been updated."));

            // With no loaded tile an empty array is returned; the First() calls below need at
            // least one tile.
            if (!llTiles.Any())
                return llTiles.ToArray();

            // Calculate extents
            var satImgExtentLL = RectExtensions.Union(llTiles.Select(t => t.Extent));
            // Degrees per pixel are taken from the first tile and applied to all tiles. Example: a
            // zoom-17 tile spans 360 / 131072 ≈ 0.00275° across 512 pixels, which gives about
            // 5.4e-6° per pixel.
            var llPixelWidth = llTiles.First().Extent.Width / llTiles.First().Bitmap.PixelWidth;
            var llPixelHeight = llTiles.First().Extent.Height / llTiles.First().Bitmap.PixelHeight;

            // Round the pixel dimensions in LL to something bigger. We ultimately want the satellite image's pixel dimensions to be an integer number of meters. 
            // A little dissapointed that you can't work a coordinate system in fraction of meteres in a TIFF file
            var imageWidthPx = (satImgExtentLL.Width / llPixelWidth).RoundToNearest(256);
            var imageHeightPx = (satImgExtentLL.Height / llPixelHeight).RoundToNearest(256);

            try
            {
                // 32-bit ARGB is used so the cleared background stays transparent wherever no tile
                // is drawn.
                var tile = new System.Drawing.Bitmap(imageWidthPx, imageHeightPx, PixelFormat.Format32bppArgb);

                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(tile))
                {
                    // transparent background in case the tiles don't cover the image extents 
                    g.Clear(System.Drawing.Color.FromArgb(0, System.Drawing.Color.White));
                    foreach (var image in llTiles)
                    {
                        // Places each tile by its pixel offset from the union's west edge and from
                        // its north edge. The north edge offset is the union top minus the tile
                        // top, because Extent.Y is the southern latitude. Position and size are
                        // each rounded to whole pixels.
                        var tileExtentLL = new System.Drawing.Rectangle(
                            ((image.Extent.X - satImgExtentLL.X) / llPixelWidth).RoundToNearest(1),
                            ((satImgExtentLL.Y - image.Extent.Y + satImgExtentLL.Height - image.Extent.Height) / llPixelHeight).RoundToNearest(1), // convert y
                            (image.Extent.Width / llPixelWidth).RoundToNearest(1),
                            (image.Extent.Height / llPixelHeight).RoundToNearest(1));
                        g.DrawImage(image.Bitmap.ToBitmap(), tileExtentLL);
                    }

                    // Reprojects the lat/lon mosaic to the target UTM zone and also returns the
                    // UTM extent actually covered; that extent, not extentUTM, becomes the
                    // result's Extent.
                    var (satImgBmp, satImgExtentActual) = BitmapHelpers.TransformLlBitmapToUtm(tile, satImgExtentLL, utmZone, utmNS);

                    // The single stitched image has no Name and leaves X, Y and Zoom at zero.
                    return new[]{new SatelliteImage { Bitmap = satImgBmp, Extent = satImgExtentActual, UtmNS = utmNS, UtmZone = utmZone }};
                }
            }
            catch (Exception e)
            {
                // Errors while composing or reprojecting are logged with the extent and pixel
                // sizes, shown to the user, and turned into an empty result instead of an
                // exception.
                Telemetry.TrackException(e, true, ("extentActualLL.X", satImgExtentLL.X), ("extentActualLL.Y", satImgExtentLL.Y), ("extentActualLL.Width", satImgExtentLL.Width), ("extentActualLL.Height", satImgExtentLL.Height), ("pixelSizeEastWest", llPixelWidth), ("pixelSizeNorthSouth", llPixelHeight));
                MessageBoxHelper.Show(_("Error occurred while creating satellite image.") + Environment.NewLine
                    + _("It might be too big or have unexpected location data.") + Environment.NewLine
                    + _("If it keeps happening, please send us a report.") + Environment.NewLine
                    + _("Details: ") + e.Message,
                    _("Alert"), MessageBoxButton.OK);
                return new SatelliteImage[0];
            }            
        }

        /// <summary>
        /// Try to load an image from the cache
        /// </summary>
        /// <param name="image"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        static BitmapSource tryGetImageFromCache(SatelliteImage image, CancellationToken token)
        {
            // A missing or unloadable cache file gives null, so the caller falls back to
            // downloading; getCacheFileName also creates the zoom folder as a side effect.
            var cacheFileName = getCacheFileName(image);
            if (File.Exists(cacheFileName))
            {
                try
                {
                    return BitmapHelpers.LoadImage(cacheFileName);
                }
                catch { }
            }
            return null;
        }

        /// <summary>
        /// The path takes the form common data folder\SatelliteImage\Zoom z\x,y.png, so tiles from
        /// different zooms never collide. An empty string is returned only if building the path
        /// throws; if creating the folder fails, the path is still returned.
        /// </summary>
        static string getCacheFileName(SatelliteImage image)
        {
            string fileName = string.Empty;
            try
            {
                var folder = Path.Combine(GlobalProperties.CommonDataFolder, "SatelliteImage", string.Format("Zoom {0}", image.Zoom));
                fileName = folder + string.Format("\\{0},{1}.png", image.X, image.Y);
                Directory.CreateDirectory(folder);
            }
            catch { }
            return fileName;
        }

        /// <summary>
        /// Assumes that the file and directory don't already exist (as in creates it blindly)
        /// </summary>
        /// <param name="image"></param>
        /// <param name="bitmap"></param>
        /// <param name="token"></param>
        static void cacheImage(SatelliteImage image, BitmapSource bitmap, CancellationToken token)
        {
            // Writing is skipped when no path could be built. Save and cancellation errors are
            // logged and swallowed, so a failed cache write never fails the tile.
            var fileName = getCacheFileName(image);
            if (!string.IsNullOrEmpty(fileName))
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    bitmap.Save(fileName);
                    token.ThrowIfCancellationRequested();
                }
                catch (Exception e)
                {
                    Telemetry.TrackException(e, true, ("Failed to cache image", true), ("Path", fileName));
                }
            }
        }

        /// <summary>
        /// Copies every property including the tile coordinates; the bitmap object is shared rather
        /// than duplicated.
        /// </summary>
        public override GeoImage Clone()
        {
            return new SatelliteImage()
            {
                Name = Name,
                UtmNS = UtmNS,
                UtmZone = UtmZone,
                Bitmap = Bitmap,
                Extent = Extent,
                X = X,
                Y = Y,
                Zoom = Zoom
            };
        }
    }
}
