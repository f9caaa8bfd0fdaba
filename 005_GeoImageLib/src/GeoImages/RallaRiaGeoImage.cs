/*
 * Fetches a layer's JSON through the REST client, reads the four extent bounds, gets the image
 * bytes either from the layer's file-resource list or from an image link, and decodes them into a
 * frozen bitmap. The bitmap and its latitude/longitude rectangle are then reprojected into the UTM
 * zone of the extent's centre. Create never sets Name, so it stays at its default.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

using CommonLib.HelperCode;
using CommonLib.Models;

using static NGettext.Wpf.Translation;

namespace GeoImageLib.GeoImages
{
    /// <summary>
    /// The image of a map layer in the RallaRia cloud. The layer's JSON gives its latitude/longitude
    /// extent ("extent": minimum/maximum latitude and longitude) and its image: the first image of
    /// its "fileResources" list, or else the file of a link whose relation names an image. The
    /// image is placed in the UTM zone of the extent's centre; Extent is in UTM.
    /// </summary>
    public class RallaRiaGeoImage : GeoImage
    {
        /// <summary>
        /// Throws GeoImageException with a message for the user when the extent is missing, any of
        /// its four bounds is missing or not a number, or no image can be found.
        /// </summary>
        public static RallaRiaGeoImage Create(string url, IJdRestClient client)
        {
            if (client == null)
                throw new ArgumentNullException(nameof(client));

            using (var layer = JsonDocument.Parse(client.GetJSON(url)))
            {
                var root = layer.RootElement;
                if (!root.TryGetProperty("extent", out var extent) || extent.ValueKind != JsonValueKind.Object)
                    throw new GeoImageException(_("The layer has no extent, so it can't be placed on the map."));
                double south = number(extent, "minimumLatitude"), north = number(extent, "maximumLatitude");
                double west = number(extent, "minimumLongitude"), east = number(extent, "maximumLongitude");
                // X is longitude and Y latitude. The two-corner constructor takes the smaller
                // coordinates as the origin, so swapped bounds still give a positive size. For
                // example, west 10, east 12, south 50, north 51 gives a Rect at (10, 50) of size 2
                // by 1.
                var extentLl = new Rect(new Point(west, south), new Point(east, north));

                var imageBytes = readImage(root, client);
                var image = decode(imageBytes);

                // With the bounds above, the centre is latitude 50.5 and longitude 11. The whole
                // image goes into that one zone, even when the extent crosses a zone border.
                double centreLat = (south + north) / 2, centreLon = (west + east) / 2;
                int zone = CoordsConvert.GetUtmZone(centreLat, centreLon);
                string ns = CoordsConvert.GetUtmNS(centreLat, centreLon);
                var (bitmap, extentUtm) = BitmapHelpers.TransformLlBitmapToUtm(image, extentLl, zone, ns);
                return new RallaRiaGeoImage { Bitmap = bitmap, Extent = extentUtm, UtmZone = zone, UtmNS = ns };
            }
        }

        public override GeoImage Clone()
        {
            return new RallaRiaGeoImage()
            {
                Name = Name,
                Bitmap = Bitmap,
                Extent = Extent,
                UtmNS = UtmNS,
                UtmZone = UtmZone
            };
        }

        private static byte[] readImage(JsonElement layer, IJdRestClient client)
        {
            // The file-resource list is tried first. Within it, the first entry that has both a
            // self link and a MIME type starting with "image/" wins, and that MIME type is passed
            // on to GetFile.
            var fileResources = link(layer, rel => rel == "fileResources");
            if (fileResources != null)
            {
                using (var list = JsonDocument.Parse(client.GetJSON(fileResources)))
                {
                    if (list.RootElement.TryGetProperty("values", out var values) && values.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var resource in values.EnumerateArray())
                        {
                            var mimeType = resource.TryGetProperty("mimeType", out var m) ? m.GetString() : null;
                            var self = link(resource, rel => rel == "self");
                            if (self != null && mimeType != null && mimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                                return client.GetFile(self, mimeType);
                        }
                    }
                }
            }

            // This fallback is used when there is no file-resource list or no entry in it
            // qualifies. It takes any relation ending in "image", ignoring case, and always asks
            // for PNG.
            var imageLink = link(layer, rel => rel.EndsWith("image", StringComparison.OrdinalIgnoreCase));
            if (imageLink != null)
                return client.GetFile(imageLink, "image/png");

            throw new GeoImageException(_("The layer has no image."));
        }

        /// <summary>
        /// Returns the first non-empty uri among the links whose rel is a string the predicate
        /// accepts. It returns null when there is no links array or nothing matches.
        /// </summary>
        private static string link(JsonElement resource, Func<string, bool> isWanted)
        {
            if (!resource.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
                return null;
            return links.EnumerateArray()
                .Where(l => l.TryGetProperty("rel", out var rel) && rel.ValueKind == JsonValueKind.String && isWanted(rel.GetString()))
                .Select(l => l.TryGetProperty("uri", out var uri) ? uri.GetString() : null)
                .FirstOrDefault(uri => !string.IsNullOrEmpty(uri));
        }

        private static double number(JsonElement element, string name)
        {
            if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
                throw new GeoImageException(_("The layer's extent lacks {0}.", name));
            return value.GetDouble();
        }

        /// <summary>
        /// OnLoad reads the whole stream before the MemoryStream is disposed; freezing lets the
        /// bitmap be used from other threads.
        /// </summary>
        private static BitmapSource decode(byte[] bytes)
        {
            using (var stream = new MemoryStream(bytes))
            {
                var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }
    }
}
