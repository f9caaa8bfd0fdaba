using System.ComponentModel;

namespace RallaRiaInterface
{
    /// <summary>
    /// What the operations-center window is opened for; its title names it.
    /// </summary>
    public enum MyJdTaskWindowTypes
    {
        /// <summary>
        /// Import layer images and field operation maps of a field.
        /// </summary>
        [Description("Import")]
        Import,

        /// <summary>
        /// Upload the exported curves (RCD) as a file of the organization.
        /// </summary>
        [Description("File upload")]
        File,

        /// <summary>
        /// Upload the exported shapefile zip as a file of the organization.
        /// </summary>
        [Description("Shapefile upload")]
        Shapefile,

        /// <summary>
        /// Choose field operations of a field to import as shapefiles.
        /// </summary>
        [Description("Field operations")]
        CanSelectFields,
    }
}
