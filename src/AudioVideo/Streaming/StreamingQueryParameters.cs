/*
 * Holds one streaming query request, with its file path, stream id, capture time and media type.
 * All four are fixed at construction and can be rendered as a single text line.
 */
using SoundFingerprinting.Data;
using SoundFingerprinting.Alsavio.AudioVideo.Streaming.Station;

namespace SoundFingerprinting.Alsavio.AudioVideo.Streaming
{
    public class StreamingQueryParameters
    {
        /// <summary>
        /// Arguments are stored as given; none is checked for null or emptiness.
        /// </summary>
        public StreamingQueryParameters(string path, System.DateTime captureTime, string streamId, MediaType mediaType)
        {
            StreamId = streamId;
            CaptureTime = captureTime;
            Path = path;
            MediaType = mediaType;
        }

        public string Path { get; }

        public string StreamId { get; }

        public System.DateTime CaptureTime { get; }
        
        public MediaType MediaType { get; }
        
        public override string ToString()
        {
            return $"{nameof(StreamingQueryParameters)}[{nameof(StreamId)}: {StreamId}, {nameof(CaptureTime)}: {CaptureTime}, {nameof(Path)}: {Path}]{nameof(MediaType)}: {MediaType}]";
        }
    }
}
