using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Shapes
{
    /// <summary>
    /// A growable set of texts; each is added empty at (0, 0) and placed later by index.
    /// </summary>
    public class TextList
    {
        private readonly List<ShapeText> _texts = new List<ShapeText>();

        public int Count => _texts.Count;

        public ShapeText this[int index] => _texts[index];

        /// <summary>Adds a text whose Id is z_index.</summary>
        public ShapeText Add(string text, Color color, double size, int z_index)
        {
            var shape = new ShapeText(new Point(0, 0), text, color, null, size, z_index);
            _texts.Add(shape);
            return shape;
        }

        /// <summary>
        /// Removes the given number of texts from the end; false when nothing was removed.
        /// </summary>
        public bool Remove(int count)
        {
            count = System.Math.Min(count, _texts.Count);
            if (count <= 0)
            {
                return false;
            }
            _texts.RemoveRange(_texts.Count - count, count);
            return true;
        }

        public void Clear()
        {
            _texts.Clear();
        }

        public IEnumerable<ShapeText> GetList()
        {
            return _texts;
        }
    }
}
