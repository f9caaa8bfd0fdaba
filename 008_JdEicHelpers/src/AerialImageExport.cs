/*
 * Writes an aerial bitmap to a display data card as a reference layer on one field. A model
 * factory is chosen by display system type. The setup stream for the client, farm, field and
 * profile is exported, and an image layer bounded by the given rectangle is attached to a field
 * export stream. The setup and then the field stream are exported, and the card model is
 * refreshed.
 */
using System;
using System.Collections.Generic;
using RallaRia.EIC.Models.RCD.Spatial;
using RallaRia.EIC.ModelsImpl.Factories;
using RallaRia.EIC.Models.RCD.Setup;
using System.Drawing;
using System.Windows;
using RallaRia.EIC.Models.RCD;

namespace JdEicHelpers
{
    public class AerialImageExport
    {
        public static bool ExportAerialImage(string rcdPath, SystemType systemType, string client, string farm, string field, string profile, Bitmap aerialImage, Rect bBox)
        {
            bool rslt;
            RcdModelFactory factory = null;
            // GS2 2600 and GS2 2630 use the GS2 factory and GS3 2630 uses the GS3 factory. Any
            // other system type leaves the factory null, so the method throws.
            if (systemType == SystemType.GS2_2600 || systemType == SystemType.GS2_2630)
            {
                factory = RallaRia.EIC.ModelsImpl.Factories.GS2ModelFactory.Create(rcdPath, RcdHelpers.HostID, true, true);
            }
            else if (systemType == SystemType.GS3_2630)
            {
                factory = RallaRia.EIC.ModelsImpl.Factories.GS3ModelFactory.Create(rcdPath, RcdHelpers.HostID, true);
            }

            if (factory != null)
            {
                ISetupStream setupStream = RcdHelpers.GetSetupStream(factory, client, farm, field, profile);

                setupStream.Export();

                // Only the first field of the exported setup is used. The setup must contain at
                // least one field, or this index throws.
                IField tmpField = setupStream.Setup.Fields[0];


                List<IReferenceLayer> referenceLayers = new List<IReferenceLayer>();

                IFieldExportStream fieldExportStream = factory.CreateFieldExportStream(tmpField);
                // The stream is given the list while it is still empty, and the image layer is
                // added to the same list afterwards.
                fieldExportStream.ReferenceLayers = referenceLayers;

                IReferenceLayer aerialImageLayer = createAerialImageReferenceLayer(factory, tmpField.ID, aerialImage, bBox);
                referenceLayers.Add(aerialImageLayer);

                // The setup is exported a second time here, before the field stream.
                setupStream.Export();
                Console.WriteLine("Setup exported successfully.");

                fieldExportStream.Export();
                Console.WriteLine("Reference layer exported successfully.");

                factory.CreateCardModel().Refresh();
                rslt = true;
            }
            else
            {
                // The method either returns true or throws, so a caller never receives false.
                throw new Exception("The model factory cannot be null!");
            }

            return rslt;
        }

        /// <summary>
        /// Creates a layer named "T3D Image" for the given field ID, using a bounding rectangle
        /// built from bBox, and attaches the bitmap to it.
        /// </summary>
        public static IReferenceLayer createAerialImageReferenceLayer(RcdModelFactory factory, Guid fieldID, Bitmap aerialImage, Rect bBox)
        {
            IReferenceLayer refLayer = factory.CreateReferenceLayer("T3D Image", fieldID, createDefaultMBR(factory, bBox));
            refLayer.AerialImage = aerialImage;

            return refLayer;
        }

        private static IMBR createDefaultMBR(RcdModelFactory factory, Rect bBox)
        {
            // The bounds are passed in arc degrees as Y+Height, Y, X+Width and X. For example,
            // Rect(10, 50, 2, 1) passes 51, 50, 12, 10.
            return factory.CreateMBR("arcdeg", "arcdeg", bBox.Y+bBox.Height, bBox.Y, bBox.X+bBox.Width, bBox.X);
        }
    }
}
