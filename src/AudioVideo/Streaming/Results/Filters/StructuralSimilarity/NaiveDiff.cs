namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity
{
    using System.Linq;

    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Image;

    /// <summary>
    ///  Naive flow for calculating Contours from pixel differences
    /// </summary>
    public class NaiveDiff : IFrameComparator
    {
        private readonly StructuralSimilarityFilterConfiguration config;

        public NaiveDiff(StructuralSimilarityFilterConfiguration config) => this.config = config;

        /// <summary>
        /// Frames are compared after removing each one's mean brightness.
        /// </summary>
        public SSIM FindContours(byte[][] img1, byte[][] img2)
        {
            // The mean of row means equals the pixel mean only when all rows have the same length.
            double avg1 = img1.Average(cols => cols.Average(p => p));
            double avg2 = img2.Average(cols => cols.Average(p => p));

            return this.FindContours(new GrayImage(img1), avg1, new GrayImage(img2), avg2, config.DifferenceThreshold, config.AreaThreshold, config.BorderWidth);
        }

        /// <summary>
        /// Detects whether there is motion between <paramref name="img1">image1</paramref> and <paramref name="img2">image2</paramref> using Contours algorithm.
        /// Since sometimes there might be an offset in pixel values between the first and the second frame, average will act as a way to normalize the image.
        /// </summary>
        /// <param name="img1">First image to look for Contours with</param>
        /// <param name="avg1">Average pixel value for first image</param>
        /// <param name="img2">Second image to look for Contours with</param>
        /// <param name="avg2">Average pixel value for second image</param>
        /// <param name="differenceThreshold">Threshold to convert the frame to a Binary one</param>
        /// <param name="areaThreshold">Contours detected that are less then areaThreshold are discared</param>
        /// <param name="borderWidth">Border width</param>
        /// <returns>Difference image, thresholded image and the detected contours</returns>
        private SSIM FindContours(GrayImage img1, double avg1, GrayImage img2, double avg2, int differenceThreshold, int areaThreshold, int borderWidth)
        {
            if (img1.Width != img2.Width)
            {
                throw new System.ArgumentException("Width");
            }

            if (differenceThreshold < 0 || differenceThreshold > 255)
            {
                throw new System.ArgumentException("Difference threshold should be between 0 and 255", nameof(differenceThreshold));
            }

            if (areaThreshold < 2)
            {
                throw new System.ArgumentException("Area threshold can't be less than 2", nameof(areaThreshold));
            }

            // Subtracting each mean cancels a global brightness shift: flat frames at 100 and 110
            // both become 0.
            var modified1 = img1.Convert(p => (float)(p - avg1));
            var modified2 = img2.Convert(p => (float)(p - avg2));

            // The map is inverted: equal pixels give 255, and differences of 255 or more give 0.
            // For example, |diff| 40 gives 215.
            var ssim = modified1.Subtract(modified2).ConvertAndUnwrap(x => (byte)(255 - (byte)System.Math.Min(255, System.Math.Abs(x))));
            // Crops borderWidth pixels from every side: border 5 on a 100-wide, 80-high frame
            // leaves 90 by 70.
            var contoursResult = ssim.Skip(borderWidth).Take(img1.Height - 2 * borderWidth).Select(x => x.Skip(borderWidth).Take(img1.Width - 2 * borderWidth).ToArray()).ToArray();

            // Contours are then searched for at value 255 in the cropped map only.
            ImageService.ThresholdInvInPlace(contoursResult, differenceThreshold, 255);

            // Keeps only contours whose bounding box is strictly wider than MinDeltaX and strictly
            // taller than MinDeltaY.
            var contours = Contour.FindContours(contoursResult, 255, areaThreshold)
                .Where(contour => System.Math.Abs(contour.TopLeft.X - contour.BottomRight.X) > config.MinDeltaX &&
                                 System.Math.Abs(contour.TopLeft.Y - contour.BottomRight.Y) > config.MinDeltaY);

            // The full uncropped difference map is returned alongside the cropped thresholded one.
            return new SSIM(ssim, contoursResult, contours);
        }
    }
}
