using System;
using System.Collections.Generic;
using System.IO;
using System.Numerics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Blending
{
    /// <summary>
    /// The mosaic engine. The windows run CreateDataSet or Convert on a pool thread, show progress
    /// from another one while process is true, and log message when the call ends.
    /// </summary>
    public class PhotoMosaic
    {
        public volatile bool process;
        public volatile int progress;
        public string message;

        /// <summary>
        /// A data set's tiles are 3:4 portrait, the largest cell Convert needs: 3600 / 30 × 4800 / 30.
        /// </summary>
        private const int TileWidth = 120, TileHeight = 160;

        /// <summary>
        /// 形状比較 compares cell and tile over Grid × Grid average colours.
        /// </summary>
        private const int Grid = 4;

        /// <summary>
        /// Cuts every .jpg and .png under sourcePath, all subfolders, to one tile and saves it into
        /// dstPath as a numbered .png; progress counts the files done.
        /// </summary>
        public void CreateDataSet(string sourcePath, string dstPath)
        {
            progress = 0;
            process = true;
            try
            {
                // The same files that the DataSet dialog counts.
                List<string> files = new List<string>(Directory.GetFiles(sourcePath, "*.jpg", SearchOption.AllDirectories));
                files.AddRange(Directory.GetFiles(sourcePath, "*.png", SearchOption.AllDirectories));

                foreach (string file in files)
                {
                    using (Image image = Image.Load(file))
                    {
                        image.Mutate(c => c.Resize(new ResizeOptions { Size = new Size(TileWidth, TileHeight), Mode = ResizeMode.Crop }));
                        image.SaveAsPng(Path.Combine(dstPath, progress + ".png"));
                    }
                    progress++;
                }
                message = "データセットを作成しました。(" + files.Count + "枚)";
            }
            catch (Exception e)
            {
                message = "Exception : " + e.Message;
                throw;
            }
            finally
            {
                process = false;
            }
        }

        /// <summary>
        /// Rebuilds sourcePath from the tiles of userSetPath and saves it to dstPath. asp true is
        /// 縦長: 3600 × 4800, bun × bun cells; false is 横長: 4800 × 3600, bun * 4 / 3 × bun cells;
        /// both sides times dstSize / 100. A tile is used at most repeatCount times, and a cell that
        /// finds none left stays blank. progress counts the cells done.
        /// </summary>
        public void Convert(string sourcePath, string userSetPath, string dstPath, int bun,
            int repeatCount, int dstSize, bool asp, bool touka, bool shape)
        {
            progress = 0;
            process = true;
            try
            {
                int width = (asp ? 3600 : 4800) * dstSize / 100;
                int height = (asp ? 4800 : 3600) * dstSize / 100;
                int columns = asp ? bun : bun * 4 / 3;
                int rows = bun;

                using (Image<Rgba32> source = Image.Load<Rgba32>(sourcePath))
                using (Image<Rgba32> output = new Image<Rgba32>(width, height, new Rgba32(255, 255, 255)))
                {
                    source.Mutate(c => c.Resize(width, height));

                    string[] tiles = Directory.GetFiles(userSetPath, "*.png");
                    Vector3[][] tileColours = new Vector3[tiles.Length][];
                    for (int t = 0; t < tiles.Length; t++)
                    {
                        using (Image<Rgba32> tile = Image.Load<Rgba32>(tiles[t]))
                        {
                            tileColours[t] = Colours(tile, new Rectangle(0, 0, tile.Width, tile.Height));
                        }
                    }

                    int[] used = new int[tiles.Length];
                    int blank = 0;
                    for (int j = 0; j < rows; j++)
                    {
                        for (int i = 0; i < columns; i++)
                        {
                            Rectangle cell = Rectangle.FromLTRB(i * width / columns, j * height / rows,
                                (i + 1) * width / columns, (j + 1) * height / rows);
                            int best = Nearest(Colours(source, cell), tileColours, used, repeatCount, shape);
                            if (best < 0)
                            {
                                blank++;
                            }
                            else
                            {
                                used[best]++;
                                using (Image<Rgba32> tile = Image.Load<Rgba32>(tiles[best]))
                                {
                                    tile.Mutate(c => c.Resize(cell.Width, cell.Height));
                                    output.Mutate(c => c.DrawImage(tile, cell.Location, 1f));
                                }
                            }
                            progress++;
                        }
                    }

                    // アルファブレンディング: the source faintly drawn over the finished mosaic.
                    if (touka)
                    {
                        output.Mutate(c => c.DrawImage(source, 0.3f));
                    }

                    output.Save(dstPath);
                    message = "変換が完了しました。";
                    if (blank > 0)
                    {
                        message += "重複の制限により " + blank + " ブロックを埋められませんでした。";
                    }
                }
            }
            catch (Exception e)
            {
                message = "Exception : " + e.Message;
                throw;
            }
            finally
            {
                process = false;
            }
        }

        /// <summary>
        /// The average colour of area, then those of a Grid × Grid split of it, row by row. A part
        /// too small to hold a pixel takes the average of the whole.
        /// </summary>
        private static Vector3[] Colours(Image<Rgba32> image, Rectangle area)
        {
            Vector3[] colours = new Vector3[Grid * Grid + 1];
            int[] counts = new int[colours.Length];
            for (int py = 0; py < area.Height; py++)
            {
                for (int px = 0; px < area.Width; px++)
                {
                    Rgba32 pixel = image[area.X + px, area.Y + py];
                    Vector3 colour = new Vector3(pixel.R, pixel.G, pixel.B);
                    int part = 1 + py * Grid / area.Height * Grid + px * Grid / area.Width;
                    colours[0] += colour;
                    counts[0]++;
                    colours[part] += colour;
                    counts[part]++;
                }
            }
            for (int k = 0; k < colours.Length; k++)
            {
                colours[k] = counts[k] == 0 ? colours[0] : colours[k] / counts[k];
            }
            return colours;
        }

        /// <summary>
        /// The tile used fewer than repeatCount times whose colours are nearest the cell's: the
        /// averages, or with shape the Grid × Grid parts. -1 when every tile is used up.
        /// </summary>
        private static int Nearest(Vector3[] cell, Vector3[][] tiles, int[] used, int repeatCount, bool shape)
        {
            int first = shape ? 1 : 0, last = shape ? Grid * Grid : 0;
            int best = -1;
            float bestDistance = float.MaxValue;
            for (int t = 0; t < tiles.Length; t++)
            {
                if (used[t] >= repeatCount)
                {
                    continue;
                }
                float distance = 0;
                for (int k = first; k <= last; k++)
                {
                    distance += Vector3.DistanceSquared(cell[k], tiles[t][k]);
                }
                if (distance < bestDistance)
                {
                    best = t;
                    bestDistance = distance;
                }
            }
            return best;
        }
    }
}
