/*
 * Runs decoded video frames through an FFmpeg filter graph described by a filter string and raises
 * Consumed for each frame the graph produces. The graph is built once in the constructor from the
 * input format: a buffer source named in, then the parsed filters, then a buffersink named out. A
 * blank filter string makes the class a pass-through that forwards frames untouched and allocates
 * nothing. Each consumed frame is pushed into the source, and the sink is then drained until it
 * has no frame ready.
 */
using FFmpeg.AutoGen.Abstractions;
using Microsoft.Extensions.Logging;
using SoundFingerprinting.Alsavio.FFmpeg.Common;
using System;
using System.Globalization;

namespace SoundFingerprinting.Alsavio.FFmpeg.Video
{
    internal class VideoFilter : IFrameConsumer, IDisposable
    {
        /// <summary>
        /// Flag value passed to av_buffersrc_add_frame_flags so the source takes its own reference
        /// and leaves the caller's frame intact.
        /// </summary>
        private const int AvBuffersrcFlagKeepRef = 8;

        private readonly string filters;

        private readonly VideoFormat input;

        private readonly ILogger<VideoFilter> logger;

        private bool disposedValue = false;

        private unsafe AVFilterContext* sourceContext;

        private unsafe AVFilterContext* sinkContext;

        private unsafe AVFrame* filteredFrame;

        private unsafe AVFilterGraph* filterGraph;

        private unsafe AVFilterInOut* inputs;

        private unsafe AVFilterInOut* outputs;

        public event EventHandler<FrameEventArgs>? Consumed;

        private bool Passthrough { get; }

        public unsafe VideoFilter(string filters, VideoFormat input, ILoggerFactory loggerFactory)
        {
            Passthrough = string.IsNullOrWhiteSpace(filters);

            this.filters = filters;
            this.input = input;

            if (!Passthrough)
            {
                // This one output frame is reused for every frame read from the sink.
                filteredFrame = ffmpeg.av_frame_alloc();
                InitFilters(filters);
            }
            this.logger = loggerFactory.CreateLogger<VideoFilter>();
        }

        public unsafe void Consume(AVFrame* frame)
        {
            if (Passthrough)
            {
                OnFiltered(frame);
            }
            else
            {
                // One input frame can yield zero, one or several output frames, so the sink is
                // drained in a loop.
                AddFrame(frame);

                while (true)
                {
                    try
                    {
                        if (!GetFrame())
                        {
                            break;
                        }

                        OnFiltered(filteredFrame);
                    }
                    finally
                    {
                        // The frame is unreferenced after every read, including the last one that
                        // finds nothing, so it is empty before the next read and handlers must not
                        // keep the pointer.
                        ffmpeg.av_frame_unref(filteredFrame);
                    }
                }
            }
        }

        private unsafe void AddFrame(AVFrame* frame)
        {
            ffmpeg.av_buffersrc_add_frame_flags(sourceContext, frame, AvBuffersrcFlagKeepRef).ThrowExceptionIfError();
        }

        private unsafe bool GetFrame()
        {
            int result = ffmpeg.av_buffersink_get_frame(sinkContext, filteredFrame);

            // Try-again and end-of-stream both mean no frame is ready now and end the drain loop;
            // any other negative code throws.
            if (result == ffmpeg.AVERROR(ffmpeg.EAGAIN) || result == ffmpeg.AVERROR_EOF || result == ErrorExtensions.EagainUnix)
            {
                return false;
            }

            result.ThrowExceptionIfError();
            return true;
        }

        private unsafe void InitFilters(string filters)
        {
            // The source arguments are formatted with invariant culture, and the pixel format is
            // passed as its numeric enum value, e.g.
            // video_size=1280x720:pix_fmt=0:time_base=1/25:pixel_aspect=1/1.
            var args = string.Format(CultureInfo.InvariantCulture, "video_size={0}x{1}:pix_fmt={2}:time_base={3}/{4}:pixel_aspect={5}/{6}",
                input.Width,
                input.Height,
                (int)input.PixelFormat,
                input.TimeBase.num,
                input.TimeBase.den,
                input.SampleAspectRatio.num,
                input.SampleAspectRatio.den);

            filterGraph = ffmpeg.avfilter_graph_alloc();
            if (filterGraph == null)
            {
                throw new FFmpegException("Failed to allocate filtergraph for \"" + filters + "\"");
            }

            var buffer = ffmpeg.avfilter_get_by_name("buffer");
            fixed (AVFilterContext** sourceContext = &this.sourceContext)
            {
                ffmpeg.avfilter_graph_create_filter(sourceContext, buffer, "in", args, null, filterGraph).ThrowExceptionIfError();
            }

            var buffersink = ffmpeg.avfilter_get_by_name("buffersink");
            fixed (AVFilterContext** sinkContext = &this.sinkContext)
            {
                ffmpeg.avfilter_graph_create_filter(sinkContext, buffersink, "out", null, null, filterGraph).ThrowExceptionIfError();
            }

            // Named from the filter string's point of view: the open input labelled out feeds the
            // sink, and the open output labelled in comes from the source, so a string like
            // scale=640:360 is linked between them.
            inputs = CreateInOut("out", this.sinkContext);
            if (inputs == null)
            {
                throw new FFmpegException("Failed to allocate inputs for filter graph \"" + filters + "\"");
            }

            outputs = CreateInOut("in", this.sourceContext);
            if (outputs == null)
            {
                throw new FFmpegException("Failed to allocate outputs for filter graph \"" + filters + "\"");
            }

            fixed (AVFilterInOut** inOutInputs = &inputs)
            fixed (AVFilterInOut** inOutOutputs = &outputs)
            {
                // Parsing joins the filter string between source and sink and rewrites inputs and
                // outputs to the entries left unlinked.
                ffmpeg.avfilter_graph_parse_ptr(filterGraph, filters, inOutInputs, inOutOutputs, null).ThrowExceptionIfError();
            }

            // Checks the links and negotiates formats; this must follow parsing, and frames can be
            // added only after it succeeds.
            ffmpeg.avfilter_graph_config(filterGraph, null).ThrowExceptionIfError();
        }

        private static unsafe AVFilterInOut* CreateInOut(string name, AVFilterContext* ctx)
        {
            AVFilterInOut* value = ffmpeg.avfilter_inout_alloc();
            if (value != null)
            {
                value->name = ffmpeg.av_strdup(name);
                value->filter_ctx = ctx;
                value->pad_idx = 0;
                value->next = null;
            }

            return value;
        }

        protected virtual unsafe void OnFiltered(AVFrame* frame)
        {
            logger.LogDebug("{Filters} frame processed invoking downstream components", filters);
            Consumed?.Invoke(this, new FrameEventArgs(frame));
        }

        protected virtual unsafe void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Frees the native objects whether or not it is called from Dispose; in
                // pass-through mode all of these pointers are null.
                fixed (AVFrame** frame = &filteredFrame)
                {
                    ffmpeg.av_frame_free(frame);
                }

                fixed (AVFilterInOut** outInOut = &outputs)
                {
                    ffmpeg.avfilter_inout_free(outInOut);
                }

                fixed (AVFilterInOut** inInOut = &inputs)
                {
                    ffmpeg.avfilter_inout_free(inInOut);
                }

                fixed (AVFilterContext** sinkCtx = &this.sinkContext)
                {
                    ffmpeg.avfilter_free(*sinkCtx);
                }

                fixed (AVFilterContext** sourceCtx = &this.sourceContext)
                {
                    ffmpeg.avfilter_free(*sourceCtx);
                }

                fixed (AVFilterGraph** filterGraph = &this.filterGraph)
                {
                    ffmpeg.avfilter_graph_free(filterGraph);
                }

                disposedValue = true;
            }
        }

        ~VideoFilter()
        {
            Dispose(disposing: false);
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
