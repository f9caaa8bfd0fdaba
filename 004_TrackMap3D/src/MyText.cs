/*
 * Draws a text label on a GDI+ surface at a world-space point, optionally rotated, shifted
 * sideways from its baseline and stroked with a dark outline. The constructor turns the requested
 * angle into one that keeps the text from reading upside down. It also estimates a world-space
 * bounding box from the font size and character count. Draw maps the centre to pixels with the
 * overlay's origin and scales, then sizes the font from the vertical scale. It resets the Graphics
 * transform when it is done.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace TrackMap3D
{
    public class MyText : MyShape
    {
        /// <summary>
        /// Default floor for the on-screen font size; each instance copies it into
        /// MinimumTextPixelSize when constructed, so changing it later only affects labels created
        /// afterwards.
        /// </summary>
        public static float MIN_LABEL_SIZE_PIXEL = 14f;

        /// <summary>
        /// Shared 75%-opaque black outline pens, 3, 4 and 5 pixels wide; Draw picks one from the
        /// pixel font size.
        /// </summary>
        static public System.Drawing.Pen TEXT_OUTLINE_PEN_THIN = new System.Drawing.Pen(System.Drawing.Color.FromArgb(192, 0, 0, 0), 3);
        static public System.Drawing.Pen TEXT_OUTLINE_PEN = new System.Drawing.Pen(System.Drawing.Color.FromArgb(192, 0, 0, 0), 4);
        static public System.Drawing.Pen TEXT_OUTLINE_PEN_THICK = new System.Drawing.Pen(System.Drawing.Color.FromArgb(192, 0, 0, 0), 5);

        readonly string _text;
        System.Windows.Point _center;
        readonly string _fontFamilyName;
        readonly double _size;
        readonly double _offset;
        readonly float _angle;
        readonly System.Drawing.FontFamily _fontFamily;
        readonly bool _outline;
        readonly bool _bold;

        public float MinimumTextPixelSize = MIN_LABEL_SIZE_PIXEL;

        public MyText(string text, System.Windows.Point center, string fontFamily, double size, double angle, double offset, System.Windows.Media.Color color, bool outline = true, bool bold = false)
        {
            this._text = text;
            this._fontFamilyName = fontFamily;
            this._fontFamily = new System.Drawing.FontFamily(fontFamily);
            this._size = size;
            this._center = center;
            this._offset = offset;
            // Folds the angle into 0..360, then flips angles strictly between 90 and 270 by half a
            // turn so the label stays readable: 120 becomes 300, 180 becomes 360, 260 becomes 440.
            while (angle < 0)
                angle += 360;
            while (angle > 360)
                angle -= 360;
            if ((angle > 90) && (angle < 270))
                angle += 180;
            this._angle = (float)angle;
            this._gdiFillColor = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
            this._outline = outline;
            this._bold = bold;

            // Rough world-space extent with height equal to size and width about 0.7 of size per
            // character: "12" at size 10 gives a half-width of 0.7*10*2/2 = 7, so the box is 14
            // wide and 10 tall around the centre.
            double height = size / 2.0;
            double width;
            if (text.Contains(".")) //жуткий костыль для того, чтобы цифры на wpf-метках шкалы глубин выравнивались по правому краю, а не оставались в центре
                width = 0.75 * size * (text.Length - 1) / 2;
            else
                width = 0.7 * size * text.Length / 2;
            _xMin = center.X - width;
            _yMin = center.Y - height;
            _xMax = center.X + width;
            _yMax = center.Y + height;
        }

        public override void Draw(System.Drawing.Graphics gr, double x0, double y0, double xScale, double yScale)
        {
            // World font size times the vertical scale gives pixels; size 2 at yScale 5 gives 10,
            // which is raised to the 14-pixel default minimum.
            float fSize = (float)(_size * yScale);
            if (fSize < MinimumTextPixelSize)
                fSize = MinimumTextPixelSize;
            var font = GDIObjectCache.GetFont(_fontFamilyName, fSize, _bold, false);

            var textSize = gr.MeasureString(_text, font);

            float xPos = (float)((_center.X - x0) * xScale);
            // Screen y grows downward, so it is measured down from y0, the top edge of the visible
            // world area.
            float yPos = (float)((y0 - _center.Y) * yScale);

            double x = -textSize.Width / 2;
            double y = -textSize.Height / 2;

            gr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            gr.TranslateTransform(xPos, yPos);
            gr.RotateTransform(-_angle);
            // The angle is fixed at 270 degrees, so cos is about 0 and sin is -1, and the shift is
            // (0, -dist) in the rotated frame. With a text height of 20 and an offset of 0.5, the
            // label moves 10 pixels toward its own top, perpendicular to its baseline.
            if (_offset != 0)
            {
                double dist = textSize.Height * _offset;
                double angle = -90;
                if (angle < 0)
                    angle += 360;
                angle = angle * Math.PI / 180;//perpendicular
                var xOffset = (float)(Math.Cos(angle) * dist);
                var yOffset = (float)(Math.Sin(angle) * dist);
                gr.TranslateTransform(xOffset, yOffset);
            }

            var haloBrush = GDIObjectCache.GetBrush(System.Drawing.Color.FromArgb(128, 255, 255, 255).ToArgb());
            if (_outline)
            {
                var path = new GraphicsPath();
                path.AddString(_text, _fontFamily, _bold ? (int)System.Drawing.FontStyle.Bold : (int)System.Drawing.FontStyle.Regular, fSize, new System.Drawing.PointF((float)x, (float)y), StringFormat.GenericDefault);
                // Stroke width grows with the pixel size: up to 14 gives 3 px, 24 and above gives
                // 5 px, and anything between gives 4 px. The fill is painted after the stroke, so
                // only the outer half of the stroke stays visible as a halo.
                System.Drawing.Pen pen = TEXT_OUTLINE_PEN;
                if (fSize <= 14)
                    pen = TEXT_OUTLINE_PEN_THIN;
                else if (fSize >= 24)
                    pen = TEXT_OUTLINE_PEN_THICK;
                gr.DrawPath(pen, path);
                gr.FillPath(GetBrush(GdiActiveFillColor), path);
                path.Dispose();
            }
            else
                gr.DrawString(_text, font, GetBrush(GdiActiveFillColor), (float)x, (float)y);

            // Sets the transform back to identity rather than to whatever it was before, so
            // callers must not depend on a transform they set before calling Draw.
            gr.ResetTransform();
        }
    }
}
