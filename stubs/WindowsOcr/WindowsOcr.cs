// Stand-in for the Windows Runtime OCR engine (Windows.Media.Ocr and the Windows.Foundation,
// Windows.Graphics.Imaging and Windows.Storage.Streams types it takes), which exists only on
// Windows. Only the members GameTitleReader calls are here; recognition is handed to Debian's
// tesseract (tesseract-ocr with tesseract-ocr-eng), whose TSV word boxes become OCR lines.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started, Completed, Canceled, Error }

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        void Cancel();
        TResult GetResults();
    }

    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal ByteBuffer(byte[] data) { Data = data; }
        internal byte[] Data { get; }
        public uint Length { get { return (uint)Data.Length; } }
    }

    public sealed class DataWriter : IDisposable
    {
        private MemoryStream pending = new MemoryStream();

        public void WriteBytes(byte[] value) { pending.Write(value, 0, value.Length); }

        public IBuffer DetachBuffer()
        {
            var buffer = new ByteBuffer(pending.ToArray());
            pending = new MemoryStream();
            return buffer;
        }

        public void Dispose() { pending.Dispose(); }
    }
}

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Unknown = 0, Rgba8 = 30, Gray8 = 62, Bgra8 = 87 }

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap(byte[] pixels, int width, int height)
        {
            Pixels = pixels; PixelWidth = width; PixelHeight = height;
        }

        internal byte[] Pixels { get; }
        public int PixelWidth { get; }
        public int PixelHeight { get; }

        public static SoftwareBitmap CreateCopyFromBuffer(IBuffer source, BitmapPixelFormat format, int width, int height)
        {
            byte[] data = ((ByteBuffer)source).Data;
            // This stub accepts only Gray8 with at least width × height bytes. The Windows
            // SoftwareBitmap also takes formats such as Bgra8 and Rgba8.
            if (format != BitmapPixelFormat.Gray8 || width <= 0 || height <= 0 || data.Length < width * height)
            {
                throw new ArgumentException("Only a full Gray8 buffer is supported.");
            }
            byte[] pixels = new byte[width * height];
            Array.Copy(data, pixels, pixels.Length);
            return new SoftwareBitmap(pixels, width, height);
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrWord
    {
        public string Text { get; internal set; }
        public Rect BoundingRect { get; internal set; }
    }

    public sealed class OcrLine
    {
        public string Text { get; internal set; }
        public IReadOnlyList<OcrWord> Words { get; internal set; }
    }

    public sealed class OcrResult
    {
        public IReadOnlyList<OcrLine> Lines { get; internal set; }
    }

    public sealed class OcrEngine
    {
        private OcrEngine() { }

        /// <summary>An engine for English, or null when tesseract or its English data is missing.</summary>
        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            try
            {
                // This stub ignores the user's profile languages and uses English whenever
                // tesseract lists it. The Windows method picks from the languages in the user's
                // profile.
                string[] languages = Tesseract("--list-langs").Split('\n').Select(line => line.Trim()).ToArray();
                return languages.Contains("eng") ? new OcrEngine() : null;
            }
            catch (Win32Exception)
            {
                return null;
            }
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            return new Recognition(bitmap);
        }

        private static Process Start(string arguments)
        {
            return Process.Start(new ProcessStartInfo("tesseract", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
            });
        }

        private static string Tesseract(string arguments)
        {
            using (Process process = Start(arguments))
            {
                return Output(process);
            }
        }

        /// <summary>Standard output once the process exits, which must be with 0.</summary>
        private static string Output(Process process)
        {
            process.ErrorDataReceived += (sender, args) => { };
            process.BeginErrorReadLine();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new IOException("tesseract exited with " + process.ExitCode + ".");
            }
            return output;
        }

        /// <summary>
        /// Lines from tesseract's TSV: level-5 rows are words, grouped by block, paragraph and line.
        /// </summary>
        private static OcrResult Parse(string tsv)
        {
            var lines = new List<OcrLine>();
            foreach (var group in tsv.Split('\n').Skip(1)
                .Select(row => row.TrimEnd('\r').Split('\t'))
                .Where(cells => cells.Length >= 12 && cells[0] == "5" && cells[11].Trim().Length > 0)
                .GroupBy(cells => cells[2] + "." + cells[3] + "." + cells[4]))
            {
                List<OcrWord> words = group.Select(cells => new OcrWord
                {
                    Text = cells[11].Trim(),
                    BoundingRect = new Rect(Number(cells[6]), Number(cells[7]), Number(cells[8]), Number(cells[9])),
                }).ToList();
                lines.Add(new OcrLine { Text = string.Join(" ", words.Select(word => word.Text)), Words = words });
            }
            return new OcrResult { Lines = lines };
        }

        private static double Number(string value)
        {
            return double.Parse(value, CultureInfo.InvariantCulture);
        }

        private sealed class Recognition : IAsyncOperation<OcrResult>
        {
            private readonly object gate = new object();
            private readonly string image = Path.GetTempFileName();
            private volatile AsyncStatus status = AsyncStatus.Started;
            private Process process;
            private OcrResult result;

            internal Recognition(SoftwareBitmap bitmap)
            {
                // The Gray8 pixels go to tesseract as a binary PGM file.
                using (FileStream file = File.Create(image))
                {
                    byte[] header = Encoding.ASCII.GetBytes("P5\n" + bitmap.PixelWidth + " " + bitmap.PixelHeight + "\n255\n");
                    file.Write(header, 0, header.Length);
                    file.Write(bitmap.Pixels, 0, bitmap.Pixels.Length);
                }
                Task.Run(() => Run());
            }

            public AsyncStatus Status { get { return status; } }

            private void Run()
            {
                try
                {
                    lock (gate)
                    {
                        if (status != AsyncStatus.Started) return;
                        process = Start("\"" + image + "\" stdout -l eng tsv");
                    }
                    string output = Output(process);
                    lock (gate)
                    {
                        if (status != AsyncStatus.Started) return;
                        result = Parse(output);
                        status = AsyncStatus.Completed;
                    }
                }
                catch (Exception)
                {
                    lock (gate) if (status == AsyncStatus.Started) status = AsyncStatus.Error;
                }
                finally
                {
                    File.Delete(image);
                }
            }

            public void Cancel()
            {
                lock (gate)
                {
                    if (status != AsyncStatus.Started) return;
                    status = AsyncStatus.Canceled;
                    try
                    {
                        if (process != null && !process.HasExited) process.Kill();
                    }
                    catch (InvalidOperationException) { }
                }
            }

            public OcrResult GetResults()
            {
                // In this stub every status but Completed, Error included, throws
                // InvalidOperationException, and the failure itself is not kept. A failed Windows
                // Runtime operation rethrows its own error from GetResults.
                if (status != AsyncStatus.Completed) throw new InvalidOperationException("The recognition has not completed.");
                return result;
            }
        }
    }
}
