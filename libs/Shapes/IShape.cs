using System;
using System.Collections.Generic;
using System.Windows;

namespace Shapes
{
    /// <summary>
    /// A vector shape the map's interactive layers draw and hit-test. Coordinates are UTM; the
    /// layer keys its shapes by Id, so the Ids within one layer must differ.
    /// </summary>
    public interface IShape
    {
        int Id { get; set; }

        /// <summary>Shown as the tooltip, and as a label when DisplayLabel is set.</summary>
        string ShapeName { get; set; }

        bool DisplayLabel { get; set; }

        /// <summary>Attribute name and value pairs listed in the tooltip.</summary>
        List<Tuple<string, string>> Attributes { get; set; }

        /// <summary>The UTM extent of the shape.</summary>
        Rect BoundingBox { get; }
    }
}
