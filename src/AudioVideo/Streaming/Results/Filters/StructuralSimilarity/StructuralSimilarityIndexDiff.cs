/*
 * Compares two grayscale frames by wrapping their byte rows as gray images and passing them to a
 * structural similarity algorithm, together with the difference and area thresholds, kernel size,
 * sigma and border width taken from the configuration given at construction.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity
{
    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Image;

    public class StructuralSimilarityIndexDiff : IFrameComparator
    {
        private readonly StructuralSimilarityFilterConfiguration config;
        
        /// <summary>
        /// One algorithm instance per comparator, reused on every call.
        /// </summary>
        private readonly StructuralSimilarityAlgorithm ssim = new StructuralSimilarityAlgorithm();

        public StructuralSimilarityIndexDiff(StructuralSimilarityFilterConfiguration config) => this.config = config;
        
        public SSIM FindContours(byte[][] img1, byte[][] img2) => this.ssim.FindContours(
            new GrayImage(img1), 
            new GrayImage(img2), config.DifferenceThreshold, config.AreaThreshold, config.KernelSize, config.Sigma, config.BorderWidth);
    }
}
