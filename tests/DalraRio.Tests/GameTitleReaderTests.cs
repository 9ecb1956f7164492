/*
 * Drives the built GameTitleReader program through Programs.Run. Frame draws text in black on
 * white with GDI+, then writes the width, the height and one gray byte per pixel. Read pipes those
 * bytes to the program's standard input and returns its standard output and exit code. The tests
 * check the recognised title, the bounding box printed with --boxes, and the exit codes for
 * malformed and empty input.
 */
using System;
using System.Drawing;
using System.IO;
using Xunit;

namespace DalraRio.Tests
{
    public class GameTitleReaderTests
    {
        private static readonly string Exe = Programs.Output("GameTitleReader", "GameTitleReader.exe");

        /// <summary>A frame as the reader takes it: width and height as Int32, then Gray8 pixels.</summary>
        private static byte[] Frame(int width, int height, string text)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font("DejaVu Sans", 40, FontStyle.Bold, GraphicsUnit.Pixel))
            using (var data = new MemoryStream())
            using (var writer = new BinaryWriter(data))
            {
                graphics.Clear(Color.White);
                graphics.DrawString(text, font, Brushes.Black, 20, 20);
                // BinaryWriter writes each Int32 little-endian, the same layout that
                // BitConverter.GetBytes overwrites in the bad-frame test on a little-endian host.
                writer.Write(width);
                writer.Write(height);
                // Pixels go row by row, left to right, and only the red channel is written as the
                // gray value.
                for (int y = 0; y < height; y++)
                    for (int x = 0; x < width; x++)
                        writer.Write((byte)bitmap.GetPixel(x, y).R);
                return data.ToArray();
            }
        }

        private static string Read(byte[] frame, string arguments, out int exit)
        {
            string output;
            exit = Programs.Run(Exe, arguments, frame, out output);
            return output;
        }

        [Fact]
        public void PrintsTheTitleLine()
        {
            int exit;
            string output = Read(Frame(640, 100, "GALAXY RACERS"), "", out exit);
            Assert.Equal(0, exit);
            Assert.Equal("GALAXY RACERS", output.Trim());
        }

        [Fact]
        public void BoxesGiveTheLineBoundsBeforeATab()
        {
            int exit;
            // With --boxes the output is the box, a tab, then the text, so line[1] is the title
            // and line[0] is the box.
            string[] line = Read(Frame(640, 100, "GALAXY RACERS"), "--boxes", out exit).Trim().Split('\t');
            Assert.Equal(0, exit);
            Assert.Equal("GALAXY RACERS", line[1]);
            // The box is four space-separated integers. The wide ranges allow for differences in
            // how the font renders.
            int[] box = Array.ConvertAll(line[0].Split(' '), int.Parse);
            Assert.InRange(box[0], 15, 30);
            Assert.InRange(box[1], 20, 40);
            Assert.InRange(box[2], 300, 520);
            Assert.InRange(box[3], 50, 75);
        }

        [Fact]
        public void BadFramesExitOneAndNoFrameExitsTwo()
        {
            int exit;
            byte[] narrow = Frame(640, 100, "X");
            // Overwriting the width field with 31, and later with 1281, makes both widths be
            // refused with exit 1. The drawn frame's 640 is accepted.
            BitConverter.GetBytes(31).CopyTo(narrow, 0);
            Read(narrow, "", out exit);
            Assert.Equal(1, exit);
            BitConverter.GetBytes(1281).CopyTo(narrow, 0);
            Read(narrow, "", out exit);
            Assert.Equal(1, exit);
            byte[] full = Frame(640, 100, "X");
            // Dropping one pixel byte leaves fewer than width times height bytes (640 × 100 =
            // 64000 pixels), and that also exits 1.
            Array.Resize(ref full, full.Length - 1);
            Read(full, "", out exit);
            Assert.Equal(1, exit);
            // Empty input, with no header at all, exits with 2 rather than 1.
            Read(new byte[0], "", out exit);
            Assert.Equal(2, exit);
        }
    }
}
