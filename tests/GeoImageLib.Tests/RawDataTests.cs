using System.Collections.Generic;
using System.Drawing;
using GeoImageLib.Vec2Image;
using GeoImageLib.Vec2Image.DataSources;
using Xunit;

namespace GeoImageLib.Tests
{
    public class RawDataTests
    {
        [Fact]
        public void ShapesComeBackInOrderWithTheirSymbolsAndExtent()
        {
            var red = new SymbolInfo(Color.Red, 2);
            using var data = new RawData(ShapeType.Polygon);
            data.AddFeature(new List<double[]> { new double[] { 0, 0, 10, 0, 10, 5, 0, 0 }, null }, ShapeType.Polygon);
            data.AddFeature(new double[] { -2, 1, 3, 7 }, ShapeType.Line, red);

            var extent = data.Extent;
            Assert.Equal((-2d, 0d, 10d, 7d), (extent.MinX, extent.MinY, extent.MaxX, extent.MaxY));
            Assert.Equal(ShapeType.Multiple, data.ShapeType);

            var symbol = new SymbolInfo(Color.Black, 1);
            var first = data.GetNextShape(out var firstType, ref symbol);
            Assert.Equal(ShapeType.Polygon, firstType);
            Assert.Single(first);
            Assert.Equal(Color.Black, symbol.Color);

            var second = data.GetNextShape(out var secondType, ref symbol);
            Assert.Equal(ShapeType.Line, secondType);
            Assert.Same(red, symbol);
            Assert.Null(data.GetNextShape(out _, ref symbol));

            data.ResetShapes();
            Assert.NotNull(data.GetNextShape(out _, ref symbol));
        }
    }
}
