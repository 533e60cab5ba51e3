// Stands in for the structs and enums of FFmpeg.AutoGen.Abstractions, only the fields in use, at the offsets of FFmpeg 5.1 (64-bit).
namespace FFmpeg.AutoGen.Abstractions
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Each enum here declares only a few members, whereas the FFmpeg.AutoGen enums list every
    /// value FFmpeg defines.
    /// </summary>
    public enum AVMediaType { AVMEDIA_TYPE_VIDEO = 0, AVMEDIA_TYPE_AUDIO = 1 }

    public enum AVCodecID { AV_CODEC_ID_MP3 = 0x15001 }

    public enum AVPixelFormat { AV_PIX_FMT_NONE = -1, AV_PIX_FMT_GRAYF32BE = 183, AV_PIX_FMT_GRAYF32LE = 184 }

    public enum AVSampleFormat { AV_SAMPLE_FMT_NONE = -1, AV_SAMPLE_FMT_FLT = 3, AV_SAMPLE_FMT_FLTP = 8 }

    public enum AVRounding { AV_ROUND_ZERO = 0, AV_ROUND_UP = 3 }

    public enum SwrEngine { SWR_ENGINE_SWR = 0, SWR_ENGINE_SOXR = 1 }

    public struct AVAudioFifo { }

    public struct AVDictionary { }

    public struct AVFilter { }

    public struct AVFilterContext { }

    public struct AVFilterGraph { }

    public struct SwrContext { }

    public struct SwsContext { }

    public struct AVRational
    {
        public int num;
        public int den;
    }

    public unsafe struct AVIOInterruptCB
    {
        /// <summary>
        /// Here callback is a bare pointer, whereas FFmpeg.AutoGen types it as a function-pointer
        /// wrapper struct.
        /// </summary>
        public void* callback;
        public void* opaque;
    }

    public unsafe struct AVDictionaryEntry
    {
        public byte* key;
        public byte* value;
    }

    /// <summary>
    /// Only nb_channels is declared, whereas the FFmpeg.AutoGen struct also has the order, u and
    /// opaque fields.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    public unsafe struct AVChannelLayout
    {
        [FieldOffset(4)] public int nb_channels;
    }

    public unsafe struct byte_ptr8
    {
        private fixed long p[8];

        public byte* this[uint i]
        {
            get => (byte*)p[i];
            set => p[i] = (long)value;
        }
    }

    public unsafe struct int8
    {
        private fixed int v[8];

        public int this[uint i]
        {
            get => v[i];
            set => v[i] = value;
        }
    }

    public unsafe struct int4
    {
        private fixed int v[4];

        public int this[uint i]
        {
            get => v[i];
            set => v[i] = value;
        }
    }

    /// <summary>
    /// Like the other explicit-layout structs here, this struct exposes only the listed fields,
    /// whereas FFmpeg.AutoGen declares every field in sequence.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFrame
    {
        [FieldOffset(0)] public byte_ptr8 data;
        [FieldOffset(64)] public int8 linesize;
        [FieldOffset(96)] public byte** extended_data;
        [FieldOffset(104)] public int width;
        [FieldOffset(108)] public int height;
        [FieldOffset(112)] public int nb_samples;
        [FieldOffset(116)] public int format;
        [FieldOffset(136)] public long pts;
        [FieldOffset(208)] public int sample_rate;
        [FieldOffset(344)] public long best_effort_timestamp;
        [FieldOffset(368)] public AVDictionary* metadata;
        [FieldOffset(408)] public ulong crop_top;
        [FieldOffset(416)] public ulong crop_bottom;
        [FieldOffset(424)] public ulong crop_left;
        [FieldOffset(432)] public ulong crop_right;
        [FieldOffset(448)] public AVChannelLayout ch_layout;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVCodecContext
    {
        [FieldOffset(56)] public long bit_rate;
        [FieldOffset(116)] public int width;
        [FieldOffset(120)] public int height;
        [FieldOffset(136)] public AVPixelFormat pix_fmt;
        [FieldOffset(216)] public AVRational sample_aspect_ratio;
        [FieldOffset(352)] public int sample_rate;
        [FieldOffset(356)] public int channels;
        [FieldOffset(360)] public AVSampleFormat sample_fmt;
        [FieldOffset(364)] public int frame_size;
        [FieldOffset(384)] public ulong channel_layout;
        [FieldOffset(724)] public AVRational pkt_timebase;
        [FieldOffset(920)] public AVChannelLayout ch_layout;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVCodec
    {
        [FieldOffset(48)] public int* supported_samplerates;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVCodecParameters
    {
        [FieldOffset(0)] public AVMediaType codec_type;
        [FieldOffset(4)] public AVCodecID codec_id;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVStream
    {
        [FieldOffset(0)] public int index;
        [FieldOffset(16)] public AVRational time_base;
        [FieldOffset(208)] public AVCodecParameters* codecpar;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVFormatContext
    {
        [FieldOffset(44)] public uint nb_streams;
        [FieldOffset(48)] public AVStream** streams;
        [FieldOffset(72)] public long duration;
        [FieldOffset(176)] public AVDictionary* metadata;
        [FieldOffset(200)] public AVIOInterruptCB interrupt_callback;
    }

    [StructLayout(LayoutKind.Explicit)]
    public unsafe struct AVPacket
    {
        [FieldOffset(8)] public long pts;
        [FieldOffset(16)] public long dts;
        [FieldOffset(24)] public byte* data;
        [FieldOffset(32)] public int size;
        [FieldOffset(36)] public int stream_index;
    }

    public unsafe struct AVFilterInOut
    {
        public byte* name;
        public AVFilterContext* filter_ctx;
        public int pad_idx;
        public AVFilterInOut* next;
    }

    [StructLayout(LayoutKind.Explicit)]
    public struct AVPixFmtDescriptor
    {
        [FieldOffset(9)] public byte log2_chroma_w;
        [FieldOffset(10)] public byte log2_chroma_h;
        [FieldOffset(16)] public ulong flags;
    }
}
