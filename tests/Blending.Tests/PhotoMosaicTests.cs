/*
 * Runs PhotoMosaic end to end on images drawn in a fresh temporary folder. Save paints striped
 * pictures, MakeSet turns them into a tile set through CreateDataSet, and Convert runs the real
 * conversion at dstSize 10 and reloads the result. Each test then checks output pixels, the
 * progress count, the message text and that process is back to false, even when the call throws.
 */
using System;
using System.IO;
using System.Linq;
using Blending;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Blending.Tests
{
    /// <summary>
    /// PhotoMosaic as the DataSet dialog and the main window call it, on small images made here.
    /// </summary>
    public class PhotoMosaicTests : IDisposable
    {
        private static readonly Rgba32 Red = new Rgba32(255, 0, 0), Blue = new Rgba32(0, 0, 255),
            White = new Rgba32(255, 255, 255), Black = new Rgba32(0, 0, 0), Grey = new Rgba32(128, 128, 128);

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own random folder,
        /// which Dispose deletes with all its contents.
        /// </summary>
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        private readonly PhotoMosaic mosaic = new PhotoMosaic();

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Saves a width × height image whose column x has the colour paint(x), at dir/name.
        /// </summary>
        private string Save(string name, int width, int height, Func<int, Rgba32> paint)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var image = new Image<Rgba32>(width, height))
            {
                // The colour depends only on x, so the pictures are vertical stripes whose
                // left/right split survives any resize.
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        image[x, y] = paint(x);
                image.Save(path);
            }
            return path;
        }

        /// <summary>
        /// A data set made by CreateDataSet from the given pictures, as ./DataSet/set would be.
        /// </summary>
        private string MakeSet(params Func<int, Rgba32>[] pictures)
        {
            // The photos are already 120 × 160, so CreateDataSet's crop keeps every painted colour
            // in the tiles.
            for (int i = 0; i < pictures.Length; i++) Save("photos/" + i + ".png", 120, 160, pictures[i]);
            string set = Directory.CreateDirectory(Path.Combine(dir, "set")).FullName;
            mosaic.CreateDataSet(Path.Combine(dir, "photos"), set);
            return set;
        }

        private Image<Rgba32> Convert(Func<int, Rgba32> source, string set, int bun, int repeatCount,
            bool asp = true, bool touka = false, bool shape = false)
        {
            string output = Path.Combine(dir, "out.png");
            // dstSize 10 scales 3600 × 4800 down to 360 × 480 (480 × 360 with asp false), and the
            // 40 × 40 source is stretched to that size.
            mosaic.Convert(Save("source.png", 40, 40, source), set, output, bun, repeatCount, 10, asp, touka, shape);
            return Image.Load<Rgba32>(output);
        }

        [Fact]
        public void CreateDataSetCutsEveryJpgAndPngIntoATile()
        {
            // 200 × 100: red edges around a blue centre; a centre crop to 3:4 keeps only blue.
            Save("photos/wide.png", 200, 100, x => x < 50 || x >= 150 ? Red : Blue);
            // The jpg sits in a subfolder to test the recursive search. The bmp matches neither
            // pattern, so 2 tiles are expected and the message states that count.
            Save("photos/sub/tall.jpg", 60, 300, x => Grey);
            Save("photos/skipped.bmp", 30, 30, x => Grey);
            string set = Directory.CreateDirectory(Path.Combine(dir, "set")).FullName;

            mosaic.CreateDataSet(Path.Combine(dir, "photos"), set);

            var tiles = Directory.GetFiles(set).Select(f => Image.Load<Rgba32>(f)).ToList();
            Assert.Equal(2, tiles.Count);
            Assert.All(tiles, t => Assert.Equal((120, 160), (t.Width, t.Height)));
            Assert.Contains(tiles, t => t[0, 0].B > 200 && t[0, 0].R < 50);
            Assert.Equal(2, mosaic.progress);
            Assert.False(mosaic.process);
            Assert.Contains("2", mosaic.message);
        }

        [Fact]
        public void CreateDataSetFromAMissingFolderThrows()
        {
            // CreateDataSet's catch records the message and rethrows, and its finally still clears
            // process.
            Assert.Throws<DirectoryNotFoundException>(() => mosaic.CreateDataSet(Path.Combine(dir, "none"), dir));
            Assert.StartsWith("Exception : ", mosaic.message);
            Assert.False(mosaic.process);
        }

        [Theory]
        [InlineData(true, 360, 480, 9)]
        [InlineData(false, 480, 360, 12)]
        public void ConvertSizesTheOutputAndCountsTheCells(bool asp, int width, int height, int blockCount)
        {
            // bun 3 gives 3 × 3 cells upright, or 3 * 4 / 3 = 4 columns × 3 rows wide. repeatCount
            // 81 never runs out, so the message has no blank count.
            using (var output = Convert(x => Red, MakeSet(x => Red), 3, 9 * 9, asp))
            {
                Assert.Equal((width, height), (output.Width, output.Height));
            }
            Assert.Equal(blockCount, mosaic.progress);
            Assert.False(mosaic.process);
            Assert.Equal("変換が完了しました。", mosaic.message);
        }

        [Fact]
        public void ConvertPutsTheNearestColourInEachCell()
        {
            // This makes 2 × 2 cells of 180 × 240. The source's left half is red, so the left
            // cells take the red tile and the right cells the blue one. Each checked pixel is a
            // cell centre.
            using (var output = Convert(x => x < 20 ? Red : Blue, MakeSet(x => Red, x => Blue), 2, 4))
            {
                Assert.Equal(Red, output[90, 120]);
                Assert.Equal(Red, output[90, 360]);
                Assert.Equal(Blue, output[270, 120]);
                Assert.Equal(Blue, output[270, 360]);
            }
        }

        [Fact]
        public void ConvertLeavesCellsBlankPastTheRepeatLimit()
        {
            // Each tile may be used once, so the first cell takes red and the next takes the only
            // tile left, blue. The last two cells stay the white background.
            using (var output = Convert(x => Red, MakeSet(x => Red, x => Blue), 2, 1))
            {
                var cells = new[] { output[90, 120], output[270, 120], output[90, 360], output[270, 360] };
                Assert.Equal(2, cells.Count(c => c == White));
            }
            Assert.Contains("2 ブロック", mosaic.message);
        }

        [Theory]
        [InlineData(false, 128)]
        [InlineData(true, 0)]
        public void ShapeComparesTheInsideOfTheCell(bool shape, int leftOfCell)
        {
            // Grey is nearer the half black, half white cell on average; the split tile is nearer in shape.
            string set = MakeSet(x => Grey, x => x < 60 ? Black : new Rgba32(230, 230, 230));
            using (var output = Convert(x => x < 20 ? Black : White, set, 1, 1, shape: shape))
            {
                Assert.Equal(leftOfCell, output[45, 240].R);
            }
        }

        [Fact]
        public void AlphaBlendingDrawsTheSourceFaintlyOverTheMosaic()
        {
            string set = MakeSet(x => Blue);
            // The blue tile has R 0. Drawing the red source over it at 0.3 opacity adds about 0.3
            // × 255 ≈ 77.
            byte plain = Convert(x => Red, set, 1, 1)[180, 240].R;
            byte blended = Convert(x => Red, set, 1, 1, touka: true)[180, 240].R;
            Assert.Equal(0, plain);
            Assert.InRange(blended, 60, 100);
        }

        [Theory]
        [InlineData("none.png", "set", "out.png")]
        [InlineData("source.png", "none", "out.png")]
        [InlineData("source.png", "set", "out.txt")]
        public void ConvertFailuresThrowAndLogTheException(string source, string set, string output)
        {
            // Each case breaks one step: a missing source fails Image.Load, a missing set folder
            // fails Directory.GetFiles, and .txt has no image encoder for Save.
            Save("source.png", 40, 40, x => Red);
            MakeSet(x => Red);
            Assert.ThrowsAny<Exception>(() => mosaic.Convert(Path.Combine(dir, source), Path.Combine(dir, set),
                Path.Combine(dir, output), 1, 1, 10, true, false, false));
            Assert.StartsWith("Exception : ", mosaic.message);
            Assert.False(mosaic.process);
        }
    }
}
