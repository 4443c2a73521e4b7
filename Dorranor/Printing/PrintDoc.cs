using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Dorranor.Drawing;
using Dorranor.Io;

namespace Dorranor.Printing
{
    /// <summary>
    /// A page, measured in millimetres from its top left corner, holding text, images and
    /// rectangles that Printer renders.
    /// </summary>
    public class PrintDoc
    {
        private class Item
        {
            public int Layer;
            public Action<Graphics, float> Draw;
        }

        private readonly List<Item> _Items = new List<Item>();

        public float Width { get; private set; }
        public float Height { get; private set; }

        /// <summary>
        /// A paper size such as "A4" or "A3"; a trailing '*' turns it to landscape.
        /// </summary>
        public PrintDoc(string paper)
        {
            bool landscape = paper.EndsWith("*");
            int number = int.Parse(paper.TrimEnd('*').Substring(1));

            // A0 is 841 x 1189 mm; each next size halves the long side.
            float shortSide = 841, longSide = 1189;
            for (int i = 0; i < number; i++)
            {
                float half = (float)Math.Floor(longSide / 2);
                longSide = shortSide;
                shortSide = half;
            }

            Width = landscape ? longSide : shortSide;
            Height = landscape ? shortSide : longSide;
        }

        /// <summary>
        /// A page that is the image at the given width, its height kept in proportion.
        /// </summary>
        public PrintDoc(string imageFilename, float widthMm)
        {
            Size size = Bitmaps.Dimensions(imageFilename);
            Width = widthMm;
            Height = widthMm * size.Height / size.Width;

            AddImage(imageFilename, 0, 0, Width, Height, 0);
        }

        /// <summary>
        /// Text at x, y; the font as "Arial, 24, Bold, Underline" (family, points, styles).
        /// </summary>
        public void Text(string text, string font, float x, float y)
        {
            Add(0, (graphics, scale) =>
            {
                using (Font f = ParseFont(font))
                {
                    graphics.DrawString(text, f, Brushes.Black, x * scale, y * scale);
                }
            });
        }

        public void TextBox(string text, string font, float x, float y, float width, float height, Color colour, StringAlignment alignment)
        {
            Add(0, (graphics, scale) =>
            {
                using (Font f = ParseFont(font))
                using (SolidBrush brush = new SolidBrush(colour))
                using (StringFormat format = new StringFormat())
                {
                    format.Alignment = alignment;
                    graphics.DrawString(text, f, brush, new RectangleF(x * scale, y * scale, width * scale, height * scale), format);
                }
            });
        }

        /// <summary>
        /// An image at x, y, at its own size (its pixels at its dpi) times scale. Higher layers are
        /// drawn over lower ones; the other items lie on layer 0.
        /// </summary>
        public void Place(string imageFilename, float x, float y, float scale, int layer)
        {
            using (Image image = Image.FromFile(Files.PlatformPath(imageFilename)))
            {
                float width = image.Width / image.HorizontalResolution * 25.4F * scale;
                float height = image.Height / image.VerticalResolution * 25.4F * scale;

                AddImage(imageFilename, x, y, width, height, layer);
            }
        }

        /// <summary>
        /// The line width is in points; Color.Empty draws no line or no fill.
        /// </summary>
        public void Rectangle(float x, float y, float width, float height, float lineWidth, Color lineColour, Color fillColour)
        {
            Add(0, (graphics, scale) =>
            {
                if (fillColour != Color.Empty)
                {
                    using (SolidBrush brush = new SolidBrush(fillColour))
                    {
                        graphics.FillRectangle(brush, x * scale, y * scale, width * scale, height * scale);
                    }
                }

                if (lineColour != Color.Empty && lineWidth > 0)
                {
                    using (Pen pen = new Pen(lineColour, lineWidth * 25.4F / 72F * scale))
                    {
                        graphics.DrawRectangle(pen, x * scale, y * scale, width * scale, height * scale);
                    }
                }
            });
        }

        /// <summary>
        /// Draws the page on a graphics in pixels, at the given pixels per millimetre. (libgdiplus
        /// places text boxes wrongly on a graphics measured in millimetres.)
        /// </summary>
        internal void Render(Graphics graphics, float pixelsPerMillimetre)
        {
            // OrderBy is stable: by layer, then as added.
            foreach (Item item in _Items.OrderBy(i => i.Layer))
                item.Draw(graphics, pixelsPerMillimetre);
        }

        private void AddImage(string imageFilename, float x, float y, float width, float height, int layer)
        {
            Add(layer, (graphics, scale) =>
            {
                using (Image image = Image.FromFile(Files.PlatformPath(imageFilename)))
                {
                    graphics.DrawImage(image, new RectangleF(x * scale, y * scale, width * scale, height * scale));
                }
            });
        }

        private void Add(int layer, Action<Graphics, float> draw)
        {
            _Items.Add(new Item { Layer = layer, Draw = draw });
        }

        private static Font ParseFont(string font)
        {
            string[] parts = Dorranor.Text.Split(font, ',', true, true);

            FontStyle style = FontStyle.Regular;
            for (int i = 2; i < parts.Length; i++)
                style |= (FontStyle)Enum.Parse(typeof(FontStyle), parts[i], true);

            return new Font(parts[0], float.Parse(parts[1], CultureInfo.InvariantCulture), style, GraphicsUnit.Point);
        }
    }
}
