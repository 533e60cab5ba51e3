/*
 * Crops decoded video frames in place, using the rectangle that FFmpeg's cropdetect or bbox filter
 * stored in each frame's metadata, then passes non-empty frames to Consumed subscribers. Consume
 * builds a CropRegion from the metadata and the frame's pixel format descriptor. Crop then applies
 * the region, either by setting the crop fields of hardware frames or by moving the plane data
 * pointers of software frames, so no pixels are copied.
 */
namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;

    using global::FFmpeg.AutoGen.Abstractions;

    using Microsoft.Extensions.Logging;

    using SoundFingerprinting.Configuration.Frames;
    using SoundFingerprinting.Alsavio.FFmpeg.Common;

    internal unsafe class VideoCropper : IFrameConsumer
    {
        private readonly CropDetector detector;

        private readonly ILogger<VideoCropper> logger;

        public event EventHandler<FrameEventArgs> Consumed;

        public VideoCropper(CropDetector detector, ILoggerFactory loggerFactory)
        {
            this.detector = detector;
            logger = loggerFactory.CreateLogger<VideoCropper>();
        }

        public void Consume(AVFrame* frame)
        {
            // With None the frame goes on uncropped. A missing or unparsable rectangle also leaves
            // the frame unchanged.
            switch (detector)
            {
                case CropDetector.None:
                    break;
                default:
                    var pixelFormat = ffmpeg.av_pix_fmt_desc_get((AVPixelFormat)frame->format);
                    var cropRegion = new CropRegion(ConvertMetadata(frame->metadata), detector, pixelFormat);

                    if (cropRegion.isValid)
                    {
                        Crop(frame, cropRegion, pixelFormat);
                    }

                    break;
            }

            // Frames with zero width or height are not forwarded.
            if (frame->width > 0 && frame->height > 0)
            {
                OnCropped(frame);
            }
        }

        /// <summary>
        /// Hardware frames can't have their data pointers moved, so the crop is recorded in the
        /// crop_* fields instead. Example: a height of 1080 with no prior crop, y of 140 and h of
        /// 800 give crop_top 140 and crop_bottom 1080-140-0-800 = 140.
        /// </summary>
        private static void Crop(AVFrame* frame, CropRegion region, AVPixFmtDescriptor* pixelFormat)
        {
            if ((pixelFormat->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) != 0)
            {
                frame->crop_top += (ulong)region.y;
                frame->crop_left += (ulong)region.x;
                frame->crop_bottom = (ulong)frame->height - frame->crop_top - frame->crop_bottom - (ulong)region.h;
                frame->crop_right = (ulong)frame->width - frame->crop_left - frame->crop_right - (ulong)region.w;
            }
            else
            {
                // Software frames keep the same buffers and linesizes; only width, height and the
                // plane start pointers change.
                frame->width = region.w;
                frame->height = region.h;

                // Plane 0 starts y rows down and x pixels across, where max_step[0] is the number
                // of bytes per pixel.
                frame->data[0] += region.y * frame->linesize[0];
                frame->data[0] += region.x * region.max_step[0];

                // Palette formats keep the palette in data[1], so only real chroma planes are
                // shifted.
                if ((pixelFormat->flags & ffmpeg.AV_PIX_FMT_FLAG_PAL) == 0)
                {
                    for (uint i = 1; i < 3; i++)
                    {
                        if (frame->data[i] != null)
                        {
                            // Chroma planes are subsampled. For yuv420p with x of 100 and y of
                            // 140, hsub and vsub are 1, so planes 1 and 2 move down (140>>1) = 70
                            // rows and across (100*1)>>1 = 50 bytes.
                            frame->data[i] += (region.y >> region.vsub) * frame->linesize[i];
                            frame->data[i] += (region.x * region.max_step[i]) >> region.hsub;
                        }
                    }
                }

                // The alpha plane is full resolution, so it uses the same offsets as plane 0.
                if (frame->data[3] != null)
                {
                    frame->data[3] += region.y * frame->linesize[3];
                    frame->data[3] += region.x * region.max_step[3];
                }
            }
        }
        private static IReadOnlyDictionary<string, string> ConvertMetadata(AVDictionary* metadata)
        {
            AVDictionaryEntry* entry = null;
            var result = new Dictionary<string, string>();

            while ((entry = ffmpeg.av_dict_get(metadata, string.Empty, entry, ffmpeg.AV_DICT_IGNORE_SUFFIX)) != null)
            {
                var key = Marshal.PtrToStringAnsi((IntPtr)entry->key);
                var value = Marshal.PtrToStringAnsi((IntPtr)entry->value);

                result.Add(key!, value!);
            }

            return result;
        }

        protected virtual void OnCropped(AVFrame* frame)
        {
            logger.LogDebug("Frame cropped using algorithm {CropDetector}, invoking downstream components", detector);
            Consumed?.Invoke(this, new FrameEventArgs(frame));
        }

        /// <summary>
        /// Holds the crop rectangle parsed from filter metadata, plus the per-plane step and chroma
        /// shifts that Crop needs.
        /// </summary>
        private class CropRegion
        {
            private readonly IReadOnlyDictionary<string, string> meta;

            private readonly CropDetector detector;

            public readonly bool isValid;

            public readonly int x;

            public readonly int y;

            public readonly int w;

            public readonly int h;

            public readonly int hsub;

            public readonly int vsub;

            public readonly int4 max_step;

            public CropRegion(IReadOnlyDictionary<string, string> meta, CropDetector detector, AVPixFmtDescriptor* pixelFormat)
            {
                this.meta = meta;
                this.detector = detector;

                // bbox reports the left and top edges as x1 and y1, while cropdetect reports them
                // as x and y; both use w and h.
                var xValue = GetValue(detector == CropDetector.Bbox ? "x1" : "x");
                var yValue = GetValue(detector == CropDetector.Bbox ? "y1" : "y");
                var wValue = GetValue("w");
                var hValue = GetValue("h");
                var maxStepComponents = default(int4);

                // All four values are required. Otherwise isValid stays false and the other fields
                // stay 0.
                if (new[] { xValue, yValue, wValue, hValue }.All(v => v.HasValue))
                {
                    x = xValue!.Value;
                    y = yValue!.Value;
                    w = wValue!.Value;
                    h = hValue!.Value;

                    isValid = true;

                    // Fills max_step with the largest pixel step, in bytes, for each plane.
                    ffmpeg.av_image_fill_max_pixsteps(ref max_step, ref maxStepComponents, pixelFormat);

                    if ((pixelFormat->flags & ffmpeg.AV_PIX_FMT_FLAG_HWACCEL) != 0)
                    {
                        hsub = 1;
                        vsub = 1;
                    }
                    else
                    {
                        hsub = pixelFormat->log2_chroma_w;
                        vsub = pixelFormat->log2_chroma_h;
                    }
                }
            }

            private int? GetValue(string key)
            {
                if (meta.TryGetValue(GetFullKey(key, detector), out var value) && int.TryParse(value, out var result))
                {
                    return result;
                }

                return null;
            }

            private static string GetFullKey(string key, CropDetector cropDetector)
            {
                // Any detector other than Cropdetect or Bbox throws here, and the exception
                // surfaces from Consume.
                return cropDetector switch
                {
                    CropDetector.Cropdetect => $"lavfi.cropdetect.{key}",
                    CropDetector.Bbox => $"lavfi.bbox.{key}",
                    _ => throw new NotSupportedException($"Crop detector {cropDetector} is not supported."),
                };
            }

            public override string ToString() => $"CropRegion[valid: {isValid}, x:{x}, y:{y}, w:{w}: h:{h}]";
        }
    }
}
