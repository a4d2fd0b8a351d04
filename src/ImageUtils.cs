/*
 * Two GDI+ image helpers that keep the source's aspect ratio: AppendSpace pads an image with white
 * to reach a target ratio, and Resize scales it to fit within a bounding box. Each draws into a
 * new bitmap that has the source's resolution and returns a clone of that bitmap, which the caller
 * then owns.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Telrovik.Utils
{
    public static class ImageUtils
    {
        /// <summary>
        ///     Erweitert ein Bild um weisse Fläche um dem angegebenen X- und Y-Verhältnis zu entsprechen.
        /// </summary>
        public static Image AppendSpace(this Image image, int x, int y)
        {
            int height, width;
            // Decimal division compares the ratios without integer truncation, and x and y must
            // not be zero. Example: a 400×300 image with x = 1 and y = 1 has 1.33 > 1, so width
            // stays 400 and height becomes 400 * 1 / 1 = 400.
            if ((decimal)image.Width / image.Height > (decimal)x / y)
            {
                // breit
                width = image.Width;
                height = width * y / x;
            }
            else
            {
                // hoch
                height = image.Height;
                width = x * height / y;
            }

            using (var bitmap = new Bitmap(image, width, height))
            {
                // Matching the source resolution lets DrawImage at a point draw the source at its
                // pixel size instead of rescaling it by DPI.
                bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    var offsetX = 0;
                    var offsetY = 0;
                    // The image is centred: a wide one vertically, a tall one horizontally.
                    if (image.Width == width)
                        offsetY = (height - image.Height) / 2;
                    else
                        offsetX = (width - image.Width) / 2;
                    // In the 400×300 example the image is drawn (400 - 300) / 2 = 50 pixels from
                    // the top.
                    g.DrawImage(image, offsetX, offsetY);
                }

                // The clone is returned because the bitmap is disposed on leaving the using block.
                return (Image)bitmap.Clone();
            }
        }

        /// <summary>
        ///     Passt ein Bild an die angegebenen Grenzen an.
        /// </summary>
        public static Image Resize(this Image image, int maxWidth, int maxHeight)
        {
            int height, width;
            // Example: fitting an 800×600 image into 400×400 gives 1.33 > 1, so width is 400 and
            // height is 600 * 400 / 800 = 300. Images smaller than the box are scaled up to it as
            // well.
            if ((decimal)image.Width / image.Height > (decimal)maxWidth / maxHeight)
            {
                // breit
                width = maxWidth;
                height = image.Height * maxWidth / image.Width;
            }
            else
            {
                // hoch
                height = maxHeight;
                width = image.Width * maxHeight / image.Height;
            }

            using (var bitmap = new Bitmap(width, height))
            {
                bitmap.SetResolution(image.HorizontalResolution, image.VerticalResolution);

                using (var g = Graphics.FromImage(bitmap))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    using (var wrapMode = new ImageAttributes())
                    {
                        // Mirrored tiling at the edges gives the bicubic filter real pixels to
                        // sample past the border, avoiding a faint fringe along the edges.
                        wrapMode.SetWrapMode(WrapMode.TileFlipXY);
                        g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height,
                            GraphicsUnit.Pixel, wrapMode);
                    }
                }

                return (Image)bitmap.Clone();
            }
        }
    }
}
