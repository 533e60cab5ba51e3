// Stands in for the SoundFingerprinting core library: video frame configurations (SoundFingerprinting.Configuration.Frames).
namespace SoundFingerprinting.Configuration.Frames
{
    public enum CropDetector
    {
        None,
        Cropdetect,
        Bbox
    }

    public enum SsimImplementation
    {
        NoOp,
        Naive,
        Gaussian,
        Index
    }

    public class CroppingConfiguration
    {
        public CropDetector Detector { get; set; } = CropDetector.None;

        public string Parameters { get; set; } = string.Empty;
    }

    /// <summary>FFmpeg blackframe filter: pixels darker than Threshold count as black; a frame with Amount percent of them is dropped.</summary>
    public class BlackFramesFilterConfiguration
    {
        public int Threshold { get; set; } = 32;

        public float Amount { get; set; } = 98;
    }

    public class StructuralSimilarityFilterConfiguration
    {
        public SsimImplementation Implementation { get; set; } = SsimImplementation.NoOp;

        public int DifferenceThreshold { get; set; } = 128;

        public int AreaThreshold { get; set; } = 20;

        public int BorderWidth { get; set; } = 4;

        public int MinDeltaX { get; set; } = 2;

        public int MinDeltaY { get; set; } = 2;

        public int KernelSize { get; set; } = 5;

        public double Sigma { get; set; } = 1.5;
    }
}
