// Stands in for the SoundFingerprinting core library: grey image operations used to compare video frames (SoundFingerprinting.Image).
namespace SoundFingerprinting.Image
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;

    public class GrayImage
    {
        private readonly float[][] pixels;

        public GrayImage(byte[][] image) : this(image.Select(row => row.Select(p => (float)p).ToArray()).ToArray())
        {
        }

        public GrayImage(float[][] image)
        {
            this.pixels = image;
        }

        public int Height => this.pixels.Length;

        public int Width => this.pixels.Length == 0 ? 0 : this.pixels[0].Length;

        public float this[int row, int col] => this.pixels[row][col];

        public GrayImage Convert(Func<float, float> convert) => new GrayImage(this.pixels.Select(row => row.Select(convert).ToArray()).ToArray());

        public byte[][] ConvertAndUnwrap(Func<float, byte> convert) => this.pixels.Select(row => row.Select(convert).ToArray()).ToArray();

        public GrayImage Subtract(GrayImage other) => this.Combine(other, (a, b) => a - b);

        public GrayImage Multiply(GrayImage other) => this.Combine(other, (a, b) => a * b);

        /// <summary>Convolves with the kernel, replicating the border pixels.</summary>
        public GrayImage GaussianBlur(double[,] kernel)
        {
            int half = kernel.GetLength(0) / 2;
            var result = new float[this.Height][];
            for (int r = 0; r < this.Height; ++r)
            {
                result[r] = new float[this.Width];
                for (int c = 0; c < this.Width; ++c)
                {
                    double sum = 0;
                    for (int i = -half; i <= half; ++i)
                    {
                        for (int j = -half; j <= half; ++j)
                        {
                            int rr = Math.Clamp(r + i, 0, this.Height - 1), cc = Math.Clamp(c + j, 0, this.Width - 1);
                            sum += kernel[i + half, j + half] * this.pixels[rr][cc];
                        }
                    }

                    result[r][c] = (float)sum;
                }
            }

            return new GrayImage(result);
        }

        private GrayImage Combine(GrayImage other, Func<float, float, float> combine)
        {
            if (this.Width != other.Width || this.Height != other.Height)
            {
                throw new ArgumentException("Images should have the same size", nameof(other));
            }

            return new GrayImage(this.pixels.Select((row, r) => row.Select((p, c) => combine(p, other.pixels[r][c])).ToArray()).ToArray());
        }
    }

    public static class GaussianBlurKernel
    {
        /// <summary>Normalized size x size Gaussian kernel (size odd).</summary>
        public static double[,] Kernel2D(int size, double sigma)
        {
            var kernel = new double[size, size];
            int half = size / 2;
            double sum = 0;
            for (int i = 0; i < size; ++i)
            {
                for (int j = 0; j < size; ++j)
                {
                    int x = i - half, y = j - half;
                    kernel[i, j] = Math.Exp(-(x * x + y * y) / (2 * sigma * sigma));
                    sum += kernel[i, j];
                }
            }

            for (int i = 0; i < size; ++i)
            {
                for (int j = 0; j < size; ++j)
                {
                    kernel[i, j] /= sum;
                }
            }

            return kernel;
        }
    }

    public static class ImageService
    {
        /// <summary>Pixels above the threshold become 0, the others maxValue.</summary>
        public static void ThresholdInvInPlace(byte[][] image, int threshold, int maxValue)
        {
            foreach (var row in image)
            {
                for (int c = 0; c < row.Length; ++c)
                {
                    row[c] = row[c] > threshold ? (byte)0 : (byte)maxValue;
                }
            }
        }
    }

    /// <summary>A connected region (8-neighbourhood) of pixels of one colour.</summary>
    public class Contour
    {
        public Contour(Point topLeft, Point bottomRight, int area)
        {
            this.TopLeft = topLeft;
            this.BottomRight = bottomRight;
            this.Area = area;
        }

        public Point TopLeft { get; }

        public Point BottomRight { get; }

        public int Area { get; }

        public static IEnumerable<Contour> FindContours(byte[][] image, int color, int areaThreshold)
        {
            int height = image.Length, width = height == 0 ? 0 : image[0].Length;
            var seen = new bool[height, width];
            var contours = new List<Contour>();
            for (int r = 0; r < height; ++r)
            {
                for (int c = 0; c < width; ++c)
                {
                    if (seen[r, c] || image[r][c] != color)
                    {
                        continue;
                    }

                    int minX = c, maxX = c, minY = r, maxY = r, area = 0;
                    var stack = new Stack<(int, int)>();
                    stack.Push((r, c));
                    seen[r, c] = true;
                    while (stack.Count > 0)
                    {
                        var (y, x) = stack.Pop();
                        area++;
                        (minX, maxX, minY, maxY) = (Math.Min(minX, x), Math.Max(maxX, x), Math.Min(minY, y), Math.Max(maxY, y));
                        for (int dy = -1; dy <= 1; ++dy)
                        {
                            for (int dx = -1; dx <= 1; ++dx)
                            {
                                int ny = y + dy, nx = x + dx;
                                if (ny >= 0 && ny < height && nx >= 0 && nx < width && !seen[ny, nx] && image[ny][nx] == color)
                                {
                                    seen[ny, nx] = true;
                                    stack.Push((ny, nx));
                                }
                            }
                        }
                    }

                    if (area >= areaThreshold)
                    {
                        contours.Add(new Contour(new Point(minX, minY), new Point(maxX, maxY), area));
                    }
                }
            }

            return contours;
        }
    }

    public class SSIM
    {
        public SSIM(byte[][] ssim, byte[][] thresholded, IEnumerable<Contour> contours)
        {
            this.Ssim = ssim;
            this.Thresholded = thresholded;
            this.Contours = contours.ToList();
        }

        public byte[][] Ssim { get; }

        public byte[][] Thresholded { get; }

        public IEnumerable<Contour> Contours { get; }
    }

    /// <summary>Structural similarity index (Wang et al.) computed with a Gaussian window, scaled to 0..255 per pixel.</summary>
    public class StructuralSimilarityAlgorithm
    {
        private const double C1 = 6.5025, C2 = 58.5225;

        public SSIM FindContours(GrayImage img1, GrayImage img2, int differenceThreshold, int areaThreshold, int kernelSize, double sigma, int borderWidth)
        {
            var kernel = GaussianBlurKernel.Kernel2D(kernelSize, sigma);
            var mu1 = img1.GaussianBlur(kernel);
            var mu2 = img2.GaussianBlur(kernel);
            var sigma1 = img1.Multiply(img1).GaussianBlur(kernel).Subtract(mu1.Multiply(mu1));
            var sigma2 = img2.Multiply(img2).GaussianBlur(kernel).Subtract(mu2.Multiply(mu2));
            var sigma12 = img1.Multiply(img2).GaussianBlur(kernel).Subtract(mu1.Multiply(mu2));
            var ssim = new byte[img1.Height][];
            for (int r = 0; r < img1.Height; ++r)
            {
                ssim[r] = new byte[img1.Width];
                for (int c = 0; c < img1.Width; ++c)
                {
                    double m1 = mu1[r, c], m2 = mu2[r, c];
                    double index = ((2 * m1 * m2 + C1) * (2 * sigma12[r, c] + C2)) / ((m1 * m1 + m2 * m2 + C1) * (sigma1[r, c] + sigma2[r, c] + C2));
                    ssim[r][c] = (byte)Math.Clamp(index * 255, 0, 255);
                }
            }

            var trimmed = ssim.Skip(borderWidth).Take(img1.Height - 2 * borderWidth)
                              .Select(row => row.Skip(borderWidth).Take(img1.Width - 2 * borderWidth).ToArray()).ToArray();
            ImageService.ThresholdInvInPlace(trimmed, differenceThreshold, 255);
            return new SSIM(ssim, trimmed, Contour.FindContours(trimmed, 255, areaThreshold));
        }
    }
}
