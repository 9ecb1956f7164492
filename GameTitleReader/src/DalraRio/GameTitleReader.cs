/*
 * Runs the Windows OCR engine for the user's profile languages over one grayscale image read from
 * standard input and prints the recognized lines to standard output. The input is a little-endian
 * Int32 width, an Int32 height, then width × height bytes with one byte per pixel. Lines whose
 * words are small relative to the image height are dropped. Exit code 0 means success, 1 means a
 * bad header or short pixel data, and 2 means no engine, a timeout, a failed recognition or any
 * exception.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace DalraRio
{
    internal static class GameTitleReader
    {
        private static int Main(string[] args)
        {
            try
            {
                // Box output is chosen only when "--boxes" is the sole argument; any other
                // arguments give plain text.
                bool boxes = args.Length == 1 && args[0] == "--boxes";
                OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages();
                if (engine == null)
                {
                    return 2;
                }

                using (BinaryReader input = new BinaryReader(Console.OpenStandardInput()))
                {
                    int width = input.ReadInt32();
                    int height = input.ReadInt32();
                    // These bounds cap width × height at 921,600, so the pixel count below cannot
                    // overflow an int.
                    if (width < 32 || width > 1280 || height < 32 || height > 720)
                    {
                        return 1;
                    }

                    byte[] pixels = input.ReadBytes(width * height);
                    // ReadBytes returns fewer bytes when the stream ends early, so this check
                    // catches truncated pixel data.
                    if (pixels.Length != width * height)
                    {
                        return 1;
                    }

                    using (DataWriter writer = new DataWriter())
                    {
                        writer.WriteBytes(pixels);
                        using (SoftwareBitmap bitmap = SoftwareBitmap.CreateCopyFromBuffer(
                            writer.DetachBuffer(), BitmapPixelFormat.Gray8, width, height))
                        {
                            var operation = engine.RecognizeAsync(bitmap);
                            // The loop polls at most 220 times, 10 ms apart, which is about 2.2
                            // seconds. It stops early once the status leaves Started, and an Error
                            // or Canceled status then also returns 2.
                            for (int tick = 0; tick < 220 && operation.Status == AsyncStatus.Started; tick++)
                            {
                                Thread.Sleep(10);
                            }
                            if (operation.Status != AsyncStatus.Completed)
                            {
                                operation.Cancel();
                                return 2;
                            }

                            foreach (OcrLine line in operation.GetResults().Lines)
                            {
                                // For example, a height of 720 gives a threshold of 25.92 pixels.
                                if (line.Words.Count == 0
                                    || line.Words.Average(word => word.BoundingRect.Height) < height * 0.036)
                                {
                                    continue;
                                }

                                if (!boxes)
                                {
                                    Console.WriteLine(line.Text);
                                }
                                else
                                {
                                    // Each box is the union of the word rectangles, written as
                                    // left, top, right and bottom rounded to whole pixels. A tab
                                    // then separates it from the text, whose own tabs become
                                    // spaces so that one tab is always the separator.
                                    Rect[] words = line.Words
                                        .Select(word => word.BoundingRect)
                                        .ToArray();
                                    Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                                        "{0:F0} {1:F0} {2:F0} {3:F0}\t{4}",
                                        words.Min(box => box.X), words.Min(box => box.Y),
                                        words.Max(box => box.X + box.Width),
                                        words.Max(box => box.Y + box.Height),
                                        line.Text.Replace('\t', ' ')));
                                }
                            }
                        }
                    }
                }
                return 0;
            }
            catch (Exception)
            {
                // Any failure, including one from the OCR runtime, maps to the same code as a
                // missing engine or a timeout.
                return 2;
            }
        }
    }
}
