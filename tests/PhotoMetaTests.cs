/*
 * Checks PhotoMeta.Read against the synthetic headers from Img, and checks the boundary rules of
 * PhotoInfo's orientation and resolution groups. Read writes the bytes to a temporary file first,
 * because PhotoMeta reads from a path.
 */
using System;
using System.Linq;
using Xunit;

namespace SolvaLio.PhotoHelper.Tests
{
    public class PhotoMetaTests : TempDir
    {
        private PhotoInfo Read(string name, byte[] data)
        {
            return PhotoMeta.Read(Write(name, data));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Jpeg_SizeExifDateAndOrientation_InBothByteOrders(bool little)
        {
            PhotoInfo p = Read("a.jpg", Img.Jpeg(4000, 3000, "2023:08:15 14:30:05", 6, little));
            Assert.True(p.DimKnown);
            Assert.Equal(4000, p.Width);
            Assert.Equal(3000, p.Height);
            Assert.Equal(new DateTime(2023, 8, 15, 14, 30, 5), p.TakenAt);
            // Orientation 6 puts the stored 4000×3000 image in the portrait group.
            Assert.Equal(6, p.Orientation);
            Assert.Equal("竖版", p.OrientationGroup);
        }

        [Fact]
        public void OtherFormats_GiveTheirSize()
        {
            Size(Read("a.png", Img.Png(1920, 1080)), 1920, 1080);
            Size(Read("a.gif", Img.Gif(320, 200)), 320, 200);
            Size(Read("a.bmp", Img.Bmp(640, 480)), 640, 480);
            // A negative BMP height still reads as a positive height.
            Size(Read("top.bmp", Img.Bmp(640, -480)), 640, 480);
            Size(Read("x.webp", Img.Webp("VP8X", 5000, 3000)), 5000, 3000);
            Size(Read("l.webp", Img.Webp("VP8L", 1024, 768)), 1024, 768);
            Size(Read("v.webp", Img.Webp("VP8 ", 800, 600)), 800, 600);
            PhotoInfo t = Read("a.tif", Img.Tiff(6000, 4000, "2019:12:31 23:59:59", 1, false));
            Size(t, 6000, 4000);
            Assert.Equal(new DateTime(2019, 12, 31, 23, 59, 59), t.TakenAt);
        }

        private static void Size(PhotoInfo p, int w, int h)
        {
            Assert.True(p.DimKnown, p.Name);
            // Comparing "WxH" strings shows both sides in a single failure message.
            Assert.Equal(w + "x" + h, p.Width + "x" + p.Height);
        }

        [Fact]
        public void TruncatedOrZeroDated_StaysUnknown()
        {
            byte[] full = Img.Jpeg(4000, 3000, "2023:08:15 14:30:05");
            // The first 40 bytes end inside the Exif block, before both the date and the frame
            // header, so neither size nor date is read.
            PhotoInfo cut = Read("cut.jpg", full.Take(40).ToArray());
            Assert.False(cut.DimKnown);
            Assert.Null(cut.TakenAt);
            Assert.Equal("未知", cut.OrientationGroup);
            Assert.Null(Read("zero.jpg", Img.Jpeg(10, 10, "0000:00:00 00:00:00")).TakenAt);
        }

        [Fact]
        public void IsImage_TakesOnlyTheListedExtensions()
        {
            // Matching ignores letter case and looks only at the final extension; a bare "jpg"
            // with no dot is rejected.
            foreach (string ext in PhotoMeta.Extensions) Assert.True(PhotoMeta.IsImage("a" + ext.ToUpperInvariant()));
            Assert.False(PhotoMeta.IsImage("a.heic"));
            Assert.False(PhotoMeta.IsImage("a.jpg.txt"));
            Assert.False(PhotoMeta.IsImage("jpg"));
        }

        /// <summary>
        /// Ratios from 0.9 to 1.1 inclusive count as near-square. Orientation 8 swaps 1000×800 into
        /// portrait, while orientation 4 does not.
        /// </summary>
        [Theory]
        [InlineData(1100, 1000, 1, "近方形")]
        [InlineData(1101, 1000, 1, "横版")]
        [InlineData(900, 1000, 1, "近方形")]
        [InlineData(899, 1000, 1, "竖版")]
        [InlineData(1000, 800, 8, "竖版")]
        [InlineData(1000, 800, 4, "横版")]
        public void OrientationGroup_Bounds(int w, int h, int orient, string group)
        {
            Assert.Equal(group, new PhotoInfo { Width = w, Height = h, DimKnown = true, Orientation = orient }.OrientationGroup);
        }

        /// <summary>
        /// The shorter side decides: at least 2160 is 4K, at least 1080 is 1080p, and at least 720
        /// is 720p. A width of 5000 keeps the height as the short side.
        /// </summary>
        [Theory]
        [InlineData(2160, "4K")]
        [InlineData(2159, "1080p")]
        [InlineData(1080, "1080p")]
        [InlineData(1079, "720p")]
        [InlineData(720, "720p")]
        [InlineData(719, "其他")]
        public void ResolutionGroup_Bounds(int shortSide, string group)
        {
            Assert.Equal(group, new PhotoInfo { Width = 5000, Height = shortSide, DimKnown = true }.ResolutionGroup);
        }
    }
}
