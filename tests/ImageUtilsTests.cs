/*
 * Checks padding an image to a white square and resizing it to fit bounds while keeping its aspect
 * ratio. Each test draws an all-black bitmap so original and added pixels can be told apart.
 */
using System.Drawing;
using Xunit;

namespace Telrovik.Utils.Tests
{
    public class ImageUtilsTests
    {
        private static Bitmap CreateImage(int width, int height)
        {
            var image = new Bitmap(width, height);
            image.SetResolution(96, 96);
            using (var g = Graphics.FromImage(image))
                g.Clear(Color.Black);
            return image;
        }

        private static bool IsWhite(Color color) => color.R == 255 && color.G == 255 && color.B == 255;

        [Theory]
        [InlineData(40, 10)]
        [InlineData(10, 40)]
        public void AppendSpaceCentresTheImageOnWhite(int width, int height)
        {
            using (var image = CreateImage(width, height))
            using (var padded = (Bitmap)image.AppendSpace(1, 1))
            {
                // Whether the image is 40×10 or 10×40, the result is 40×40 with the black image
                // centred: the corner pixels are white and the middle is not.
                Assert.Equal(new Size(40, 40), padded.Size);
                Assert.True(IsWhite(padded.GetPixel(5, 5)));
                Assert.False(IsWhite(padded.GetPixel(20, 20)));
                Assert.True(IsWhite(padded.GetPixel(35, 35)));
            }
        }

        [Fact]
        public void ResizeFitsIntoTheBoundsKeepingTheRatio()
        {
            using (var image = CreateImage(100, 50))
            {
                using (var wide = image.Resize(20, 20))
                    Assert.Equal(new Size(20, 10), wide.Size);
                using (var tall = image.Resize(100, 10))
                    Assert.Equal(new Size(20, 10), tall.Size);
            }
        }
    }
}
