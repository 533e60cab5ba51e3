// Stands in for the ffmpeg class of FFmpeg.AutoGen.Abstractions: the FFmpeg 5.1 functions, constants and macros in use.
// The libraries are resolved by DynamicallyLoadedBindings.Initialize().
namespace FFmpeg.AutoGen.Abstractions
{
    using System.Runtime.InteropServices;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public unsafe delegate void av_log_set_callback_callback(void* p0, int level, byte* fmt, byte* vl);

    public static unsafe partial class ffmpeg
    {
        public const int AV_LOG_QUIET = -8;
        public const int AV_LOG_PANIC = 0;
        public const int AV_LOG_FATAL = 8;
        public const int AV_LOG_ERROR = 16;
        public const int AV_LOG_WARNING = 24;
        public const int AV_LOG_INFO = 32;
        public const int AV_LOG_VERBOSE = 40;
        public const int AV_LOG_DEBUG = 48;
        public const int AV_LOG_TRACE = 56;
        public const int AV_LOG_SKIP_REPEATED = 1;
        public const int AV_DICT_IGNORE_SUFFIX = 2;
        public const int AV_PIX_FMT_FLAG_PAL = 1 << 1;
        public const int AV_PIX_FMT_FLAG_HWACCEL = 1 << 3;
        public const int SWS_BICUBIC = 4;
        public const ulong AV_CH_LAYOUT_MONO = 0x4;
        public const int AV_TIME_BASE = 1_000_000;
        public const long AV_NOPTS_VALUE = long.MinValue;
        /// <summary>
        /// Fixed at 11, the Linux errno, so AVERROR(EAGAIN) is wrong on macOS, where EAGAIN is 35;
        /// FFmpeg.AutoGen picks the value for the running platform.
        /// </summary>
        public const int EAGAIN = 11;
        public const int AVERROR_EOF = -('E' | ('O' << 8) | ('F' << 16) | (' ' << 24));

        private const string Avutil = "avutil";
        private const string Avcodec = "avcodec";
        private const string Avformat = "avformat";
        private const string Avfilter = "avfilter";
        private const string Swresample = "swresample";
        private const string Swscale = "swscale";

        public static int AVERROR(int e) => -e;

        public static void av_image_fill_max_pixsteps(ref int4 maxPixsteps, ref int4 maxPixstepComps, AVPixFmtDescriptor* pixdesc)
        {
            fixed (int4* steps = &maxPixsteps)
            fixed (int4* comps = &maxPixstepComps)
            {
                av_image_fill_max_pixsteps((int*)steps, (int*)comps, pixdesc);
            }
        }

        public static int sws_scale(SwsContext* c, byte_ptr8 srcSlice, int8 srcStride, int srcSliceY, int srcSliceH, byte_ptr8 dst, int8 dstStride) =>
            sws_scale(c, (byte**)&srcSlice, (int*)&srcStride, srcSliceY, srcSliceH, (byte**)&dst, (int*)&dstStride);

        [DllImport(Avutil)] private static extern void av_image_fill_max_pixsteps(int* maxPixsteps, int* maxPixstepComps, AVPixFmtDescriptor* pixdesc);
        [DllImport(Avutil)] public static extern void av_log_set_callback(av_log_set_callback_callback callback);
        [DllImport(Avutil)] public static extern void av_log_set_level(int level);
        [DllImport(Avutil)] public static extern void av_log_format_line(void* ptr, int level, byte* fmt, byte* vl, byte* line, int lineSize, int* printPrefix);
        [DllImport(Avutil)] public static extern int av_strerror(int errnum, byte* errbuf, ulong errbufSize);
        [DllImport(Avutil)] public static extern byte* av_strdup([MarshalAs(UnmanagedType.LPUTF8Str)] string s);
        [DllImport(Avutil)] public static extern void av_freep(void* ptr);
        [DllImport(Avutil)] public static extern AVDictionaryEntry* av_dict_get(AVDictionary* m, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, AVDictionaryEntry* prev, int flags);
        [DllImport(Avutil)] public static extern int av_opt_set_int(void* obj, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, long val, int searchFlags);
        [DllImport(Avutil)] public static extern long av_rescale_rnd(long a, long b, long c, AVRounding rnd);
        [DllImport(Avutil)] public static extern AVFrame* av_frame_alloc();
        [DllImport(Avutil)] public static extern void av_frame_free(AVFrame** frame);
        [DllImport(Avutil)] public static extern void av_frame_unref(AVFrame* frame);
        [DllImport(Avutil)] public static extern int av_frame_get_buffer(AVFrame* frame, int align);
        [DllImport(Avutil)] public static extern int av_frame_make_writable(AVFrame* frame);
        [DllImport(Avutil)] public static extern int av_frame_copy_props(AVFrame* dst, AVFrame* src);
        [DllImport(Avutil)] public static extern AVPixFmtDescriptor* av_pix_fmt_desc_get(AVPixelFormat pixFmt);
        [DllImport(Avutil)] public static extern int av_channel_layout_from_mask(AVChannelLayout* channelLayout, ulong mask);
        [DllImport(Avutil)] public static extern int av_channel_layout_copy(AVChannelLayout* dst, AVChannelLayout* src);
        [DllImport(Avutil)] public static extern int av_channel_layout_describe(AVChannelLayout* channelLayout, byte* buf, ulong bufSize);
        [DllImport(Avutil)] public static extern long av_get_default_channel_layout(int nbChannels);
        [DllImport(Avutil)] public static extern int av_samples_alloc_array_and_samples(byte*** audioData, int* linesize, int nbChannels, int nbSamples, AVSampleFormat sampleFmt, int align);
        [DllImport(Avutil)] public static extern AVAudioFifo* av_audio_fifo_alloc(AVSampleFormat sampleFmt, int channels, int nbSamples);
        [DllImport(Avutil)] public static extern void av_audio_fifo_free(AVAudioFifo* af);
        [DllImport(Avutil)] public static extern int av_audio_fifo_size(AVAudioFifo* af);
        [DllImport(Avutil)] public static extern int av_audio_fifo_realloc(AVAudioFifo* af, int nbSamples);
        [DllImport(Avutil)] public static extern int av_audio_fifo_write(AVAudioFifo* af, void** data, int nbSamples);
        [DllImport(Avutil)] public static extern int av_audio_fifo_read(AVAudioFifo* af, void** data, int nbSamples);

        [DllImport(Avcodec)] public static extern AVCodec* avcodec_find_decoder(AVCodecID id);
        [DllImport(Avcodec)] public static extern AVCodec* avcodec_find_encoder(AVCodecID id);
        [DllImport(Avcodec)] public static extern AVCodecContext* avcodec_alloc_context3(AVCodec* codec);
        [DllImport(Avcodec)] public static extern void avcodec_free_context(AVCodecContext** avctx);
        [DllImport(Avcodec)] public static extern int avcodec_parameters_to_context(AVCodecContext* codec, AVCodecParameters* par);
        [DllImport(Avcodec)] public static extern int avcodec_open2(AVCodecContext* avctx, AVCodec* codec, AVDictionary** options);
        [DllImport(Avcodec)] public static extern int avcodec_send_packet(AVCodecContext* avctx, AVPacket* avpkt);
        [DllImport(Avcodec)] public static extern int avcodec_receive_frame(AVCodecContext* avctx, AVFrame* frame);
        [DllImport(Avcodec)] public static extern int avcodec_send_frame(AVCodecContext* avctx, AVFrame* frame);
        [DllImport(Avcodec)] public static extern int avcodec_receive_packet(AVCodecContext* avctx, AVPacket* avpkt);
        [DllImport(Avcodec)] public static extern AVPacket* av_packet_alloc();
        [DllImport(Avcodec)] public static extern void av_packet_free(AVPacket** pkt);
        [DllImport(Avcodec)] public static extern void av_packet_unref(AVPacket* pkt);

        [DllImport(Avformat)] public static extern AVFormatContext* avformat_alloc_context();
        [DllImport(Avformat)] public static extern int avformat_open_input(AVFormatContext** ps, [MarshalAs(UnmanagedType.LPUTF8Str)] string url, void* fmt, AVDictionary** options);
        [DllImport(Avformat)] public static extern int avformat_find_stream_info(AVFormatContext* ic, AVDictionary** options);
        [DllImport(Avformat)] public static extern int av_read_frame(AVFormatContext* s, AVPacket* pkt);
        [DllImport(Avformat)] public static extern void avformat_close_input(AVFormatContext** s);

        [DllImport(Avfilter)] public static extern AVFilter* avfilter_get_by_name([MarshalAs(UnmanagedType.LPUTF8Str)] string name);
        [DllImport(Avfilter)] public static extern AVFilterGraph* avfilter_graph_alloc();
        [DllImport(Avfilter)] public static extern void avfilter_graph_free(AVFilterGraph** graph);
        [DllImport(Avfilter)] public static extern void avfilter_free(AVFilterContext* filter);
        [DllImport(Avfilter)] public static extern int avfilter_graph_create_filter(AVFilterContext** filtCtx, AVFilter* filt, [MarshalAs(UnmanagedType.LPUTF8Str)] string name, [MarshalAs(UnmanagedType.LPUTF8Str)] string args, void* opaque, AVFilterGraph* graphCtx);
        [DllImport(Avfilter)] public static extern int avfilter_graph_parse_ptr(AVFilterGraph* graph, [MarshalAs(UnmanagedType.LPUTF8Str)] string filters, AVFilterInOut** inputs, AVFilterInOut** outputs, void* logCtx);
        [DllImport(Avfilter)] public static extern int avfilter_graph_config(AVFilterGraph* graphctx, void* logCtx);
        [DllImport(Avfilter)] public static extern AVFilterInOut* avfilter_inout_alloc();
        [DllImport(Avfilter)] public static extern void avfilter_inout_free(AVFilterInOut** inout);
        [DllImport(Avfilter)] public static extern int av_buffersrc_add_frame_flags(AVFilterContext* buffersrc, AVFrame* frame, int flags);
        [DllImport(Avfilter)] public static extern int av_buffersink_get_frame(AVFilterContext* ctx, AVFrame* frame);

        [DllImport(Swresample)] public static extern int swr_alloc_set_opts2(SwrContext** ps, AVChannelLayout* outChLayout, AVSampleFormat outSampleFmt, int outSampleRate, AVChannelLayout* inChLayout, AVSampleFormat inSampleFmt, int inSampleRate, int logOffset, void* logCtx);
        [DllImport(Swresample)] public static extern int swr_init(SwrContext* s);
        [DllImport(Swresample)] public static extern void swr_free(SwrContext** s);
        [DllImport(Swresample)] public static extern long swr_get_delay(SwrContext* s, long @base);
        [DllImport(Swresample)] public static extern int swr_convert(SwrContext* s, byte** @out, int outCount, byte** @in, int inCount);

        [DllImport(Swscale)] public static extern SwsContext* sws_getCachedContext(SwsContext* context, int srcW, int srcH, AVPixelFormat srcFormat, int dstW, int dstH, AVPixelFormat dstFormat, int flags, void* srcFilter, void* dstFilter, double* param);
        [DllImport(Swscale)] private static extern int sws_scale(SwsContext* c, byte** srcSlice, int* srcStride, int srcSliceY, int srcSliceH, byte** dst, int* dstStride);
        [DllImport(Swscale)] public static extern void sws_freeContext(SwsContext* swsContext);
    }
}
