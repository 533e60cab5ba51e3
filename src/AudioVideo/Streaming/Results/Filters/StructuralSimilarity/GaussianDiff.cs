/*
 * Compares two grayscale frames by blurring both with one Gaussian kernel, turning their per-pixel
 * absolute difference into a similarity map, trimming a border, thresholding that trimmed map and
 * returning the contours found in it. The public overload takes every parameter from the filter
 * configuration.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming.Results.Filters.StructuralSimilarity;

using System;
using System.Linq;

using Configuration.Frames;
using Image;

public class GaussianDiff : IFrameComparator
{
    private readonly StructuralSimilarityFilterConfiguration config;

    public GaussianDiff(StructuralSimilarityFilterConfiguration config)
    {
        this.config = config;
    }

    public SSIM FindContours(byte[][] img1, byte[][] img2)
    {
        return FindContours(new GrayImage(img1), new GrayImage(img2), config.DifferenceThreshold, config.AreaThreshold, config.KernelSize, config.Sigma, config.BorderWidth);
    }

    private static SSIM FindContours(GrayImage img1, GrayImage img2, int differenceThreshold, int areaThreshold,
        int kernelSize, double sigma, int borderWidth)
    {
        if (img1.Width != img2.Width)
        {
            throw new ArgumentException("Image widths are not equal", nameof(img1) + "," + nameof(img2));
        }

        if (differenceThreshold < 0 || differenceThreshold > 255)
        {
            throw new ArgumentException("Difference threshold should be bigger than 0 and less or equal than 255",
                nameof(differenceThreshold));
        }

        if (areaThreshold < 2)
        {
            throw new ArgumentException("Area threshold should be less than 2", nameof(areaThreshold));
        }

        var kernel = GaussianBlurKernel.Kernel2D(kernelSize, sigma);
        GrayImage blurred1 = img1.GaussianBlur(kernel);
        GrayImage blurred2 = img2.GaussianBlur(kernel);

        // Identical pixels map to 255 and larger differences map to lower values; for blurred
        // values 200 and 50 the difference 150 becomes 105.
        var matrix = blurred1.Subtract(blurred2).ConvertAndUnwrap(x => (byte)(255 - (byte)Math.Abs(x)));

        // Removing border moved to SSIM pipeline. Removes confusion about SSIM matrix.
        var trimmed = matrix
            .Skip(borderWidth)
            .Take(img1.Height - 2 * borderWidth)
            .Select(x => x.Skip(borderWidth).Take(img1.Width - 2 * borderWidth).ToArray()).ToArray();

        // Only the trimmed copy, built by ToArray, is thresholded in place and searched for
        // contours, while the untrimmed map goes to SSIM unchanged; with width 32 and borderWidth
        // 2, columns 2 to 29 are kept.
        ImageService.ThresholdInvInPlace(trimmed, differenceThreshold, 255);
        return new SSIM(matrix, trimmed, Contour.FindContours(trimmed, 255, areaThreshold));
    }
}
