namespace DalraRio
{
    using System.Collections.Generic;

    // The JSON the casting engine writes on its LAYOUT, DISPLAY, BENCHROW and BENCHDONE lines.
    // Field names are the engine's.

    /// <summary>A layout saved in the editor or read from an imported package.</summary>
    public sealed class LayoutUpdate
    {
        public string profile;
        public Dictionary<string, double[]> points;
        public Dictionary<string, CustomTouch> extras;
        public Dictionary<string, object> templates;
        public Dictionary<string, int> keys;
    }

    /// <summary>The phone's display: its size, its rotation and the rotation touches use.</summary>
    public sealed class DisplayReport
    {
        public int width;
        public int height;
        public int degrees;
        public int applied;
        public bool estimated;
        public bool preview;
    }

    /// <summary>One measured playback mode of a benchmark.</summary>
    public sealed class BenchmarkRow
    {
        public string name;
        public bool valid;
        public string reason;
        public int width;
        public int height;
        public double fps;
        public double p95;
        public int drops;
        public int audio;
        public bool audio_ok;
        public int audioDrops;
        public bool ultra;
        public bool fsr;
        public bool capture;
        public int edge;
        public int rate;
    }

    /// <summary>A finished benchmark: the lowest-latency and the best-picture modes.</summary>
    public sealed class BenchmarkResult
    {
        public bool local;
        public BenchmarkRow fast;
        public BenchmarkRow picture;
    }
}
