using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Mapper.HelperCode;

namespace ControlOverlays
{
    /// <summary>
    /// The draggable nodes an editor shows for one layer. Each node gets a name made of the
    /// layer's map id and its position, so a dragged node's name leads back to its index.
    /// </summary>
    public class NodeList
    {
        private readonly string _prefix;
        private readonly List<DraggablePoint> _nodes = new List<DraggablePoint>();

        public NodeList(string mapperId)
        {
            _prefix = (mapperId ?? string.Empty) + "_node";
        }

        public int Count => _nodes.Count;

        public DraggablePoint this[int index] => _nodes[index];

        /// <summary>
        /// Adds a node and returns its name.
        /// </summary>
        public string Add(DraggablePointTypes type, Color fillColor, double size, string toolTip = "Click and drag")
        {
            var name = _prefix + _nodes.Count;
            _nodes.Add(new DraggablePoint
            {
                DisplayName = false,
                PointName = name,
                PointToolTip = toolTip,
                DraggablePointType = type,
                FillColor = fillColor,
                PixelWidth = size,
                PixelHeight = size,
                CenterUtm = new Point(0, 0)
            });
            return name;
        }

        /// <summary>
        /// Removes the given number of nodes from the end.
        /// </summary>
        public void Remove(int count)
        {
            if (count <= 0)
            {
                return;
            }
            count = System.Math.Min(count, _nodes.Count);
            _nodes.RemoveRange(_nodes.Count - count, count);
        }

        public void Clear()
        {
            _nodes.Clear();
        }

        /// <summary>
        /// Index of the node with this name, or -1 when the name is not one of this list's nodes.
        /// </summary>
        public int GetIndexByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return -1;
            }
            return _nodes.FindIndex(n => n.PointName == name);
        }

        public IEnumerable<DraggablePoint> GetList()
        {
            return _nodes;
        }

        /// <summary>
        /// The first <paramref name="count"/> nodes.
        /// </summary>
        public IEnumerable<DraggablePoint> GetList(int count)
        {
            return _nodes.Take(count);
        }
    }
}
