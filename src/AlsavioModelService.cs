/*
 * Implements the model service and the match registry on top of a cluster of remote servers. Every
 * public operation wraps its arguments in a payload and sends it with an operation code through
 * the private RequestReply. When a reply comes back null, most operations return an empty value
 * instead. The constructor builds the chain that carries each request: a request packer, a client
 * protocol, a TCP client factory, a connection pool and a server selection strategy. It then asks
 * the cluster for its details and feeds the returned addresses back into that selection, so a
 * socket or IO failure at that point makes construction throw. Dispose releases the connection
 * pool.
 */
namespace SoundFingerprinting.Alsavio
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Sockets;
    using System.Threading;

    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;

    using SoundFingerprinting.Alsavio.Api;
    using SoundFingerprinting.Alsavio.AudioVideo.Query;
    using SoundFingerprinting.Alsavio.Converters;
    using SoundFingerprinting.Alsavio.OriginalPoints;
    using SoundFingerprinting.Alsavio.Payloads;
    using SoundFingerprinting.Alsavio.Protocol;
    using SoundFingerprinting.Alsavio.Protocol.Security;
    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.DAO;
    using SoundFingerprinting.DAO.Data;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.LCS;

    using AVQueryMatch = SoundFingerprinting.Alsavio.Api.AVQueryMatch;
    using TrackInfo = SoundFingerprinting.Data.TrackInfo;

    /// <summary>
    ///  Model service that keeps tracks, hashes and query matches on Alsavio servers.
    /// </summary>
    public class AlsavioModelService : IAlsavioModelService, IOriginalPointsReader
    {
        /// <summary>
        /// Passed to the TCP client factory as the number of connection attempts.
        /// </summary>
        private const int ConnectionAttempts = 2;

        /// <summary>
        /// Value given to the cluster details payload that the constructor sends.
        /// </summary>
        private const int ClusterDetailsSinceSeconds = 60;

        /// <summary>
        /// Passed to the TCP client factory as its receive and send timeout.
        /// </summary>
        private static readonly TimeSpan ReceiveSendTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Shared with the server selection strategy; this instance owns it and releases it in
        /// Dispose.
        /// </summary>
        private readonly ClientConnectionPool connectionPool;

        /// <summary>
        /// Every request goes through its SafeRequestReply, which picks the server for that
        /// request.
        /// </summary>
        private readonly AlsavioServerSelectionStrategy serverSelection;

        /// <summary>
        ///  Initializes a new instance of the <see cref="AlsavioModelService"/> class and reads the cluster details from the servers.
        /// </summary>
        /// <param name="servers">Addresses of the Alsavio servers.</param>
        /// <param name="credentials">Credentials to sign requests with (none sends them unsigned).</param>
        /// <param name="compressionMethod">Compression of requests and replies.</param>
        /// <param name="loggerFactory">Logger factory.</param>
        public AlsavioModelService(IEnumerable<AlsavioServerAddress> servers, Credentials credentials = null, CompressionMethod compressionMethod = CompressionMethod.None, ILoggerFactory loggerFactory = null)
        {
            loggerFactory ??= NullLoggerFactory.Instance;
            // Without credentials requests are packed unsigned; with them a SigningRequestPacker
            // signs each request. Both packers use the same compression method.
            IRequestPacker requestPacker = credentials == null ? new RequestPacker(compressionMethod) : new SigningRequestPacker(credentials, compressionMethod);
            var protocol = new ClientProtocol(requestPacker, new ReplyUnpacker(loggerFactory));
            var tcpClientFactory = new TcpClientFactory(ConnectionAttempts, ReceiveSendTimeout, loggerFactory, CancellationToken.None);
            this.connectionPool = new ClientConnectionPool(tcpClientFactory, protocol, loggerFactory);
            // A new GUID for each instance is passed as the identifier of the selection strategy.
            this.serverSelection = new AlsavioServerSelectionStrategy(Guid.NewGuid().ToString(), servers, this.connectionPool);
            // This request already travels through the selection built on the constructor's server
            // list. A null reply becomes an empty array before the selection is updated.
            var cluster = this.RequestReply<AlsavioClusterDetailsPayload, AlsavioServerAddress[]>(new AlsavioClusterDetailsPayload(ClusterDetailsSinceSeconds), OperationCode.ClusterDetails);
            this.serverSelection.UpdateAlsavioServerSelection(cluster ?? Array.Empty<AlsavioServerAddress>());
        }

        /// <summary>
        /// Each read of the property sends a new Info request; a null reply yields an empty
        /// sequence.
        /// </summary>
        public IEnumerable<ModelServiceInfo> Info => this.RequestReply<string, ModelServiceInfo[]>(string.Empty, OperationCode.Info) ?? Array.Empty<ModelServiceInfo>();

        public void Insert(TrackInfo trackInfo, AVHashes avHashes)
        {
            // Sends one insert for each non-empty media type, so a track with both audio and video
            // costs two requests. If neither is non-empty, DefaultIfEmpty still sends exactly one
            // request, using audio if present, else video, else empty hashes of the track's media
            // type. Example: empty audio and null video give a single insert carrying the empty
            // audio hashes.
            var hashes = new[] { avHashes.Audio, avHashes.Video }.Where(h => h is { IsEmpty: false }).DefaultIfEmpty(avHashes.Audio ?? avHashes.Video ?? Hashes.GetEmpty(trackInfo.MediaType));
            foreach (var mediaHashes in hashes)
            {
                // The bool reply is not checked.
                this.RequestReply<InsertPayload, bool>(new InsertPayload(trackInfo, mediaHashes), OperationCode.Insert);
            }
        }

        public void UpdateTrack(TrackInfo trackInfo) => this.RequestReply<TrackInfo, bool>(trackInfo, OperationCode.UpdateTrack);

        public void DeleteTrack(string trackId) => this.RequestReply<string, bool>(trackId, OperationCode.DeleteTrack);

        public TrackInfo ReadTrackById(string trackId) => this.RequestReply<string, TrackInfo>(trackId, OperationCode.ReadTrackById);

        public IEnumerable<string> GetTrackIds() => this.RequestReply<string, string[]>(string.Empty, OperationCode.GetTrackIds) ?? Array.Empty<string>();

        /// <summary>
        /// A null reply is replaced by AVHashes.Empty.
        /// </summary>
        public AVHashes ReadHashesByTrackId(string trackId) => this.RequestReply<string, AVHashes>(trackId, OperationCode.ReadHashesByTrackId) ?? AVHashes.Empty;

        public IEnumerable<SubFingerprintData> Query(Hashes hashes, QueryConfiguration config)
        {
            // Only the hash bins are sent, each wrapped in a HashWrapper, together with the vote
            // threshold, both meta filters and the media type.
            var payload = new BatchedQueryPayload(hashes.Select(h => new HashWrapper(h.HashBins)).ToList(), config.ThresholdVotes, config.YesMetaFieldsFilter, config.NoMetaFieldsFilter, hashes.MediaType);
            return this.RequestReply<BatchedQueryPayload, SubFingerprintData[]>(payload, OperationCode.Query) ?? Array.Empty<SubFingerprintData>();
        }

        public Candidates QueryEfficiently(Hashes hashes, QueryConfiguration config)
        {
            // Unlike Query, this sends the whole Hashes object plus the path reconstruction
            // strategy; a null reply becomes an empty Candidates.
            var payload = new QueryEfficientlyPayload(hashes, config.ThresholdVotes, config.YesMetaFieldsFilter, config.NoMetaFieldsFilter, config.QueryPathReconstructionStrategy);
            return this.RequestReply<QueryEfficientlyPayload, Candidates>(payload, OperationCode.QueryEfficiently) ?? new Candidates();
        }

        public IEnumerable<TrackData> ReadTracksByReferences(IEnumerable<IModelReference> references) =>
            this.RequestReply<IModelReference[], TrackData[]>(references.ToArray(), OperationCode.ReadTracksByReferences) ?? Array.Empty<TrackData>();

        public void RegisterMatches(IEnumerable<AVQueryMatch> queryMatches, IDictionary<string, string> meta) =>
            this.RequestReply<InsertQueryMatchesPayload, bool>(new InsertQueryMatchesPayload(queryMatches.ToList(), meta), OperationCode.RegisterQueryMatches);

        /// <summary>
        /// Converts core matches to the API shape, passing the current UTC time to
        /// CoreToApi.ToAvQueryMatch, then delegates to the other overload.
        /// </summary>
        public void RegisterMatches(IEnumerable<SoundFingerprinting.Query.AVQueryMatch> queryMatches, IDictionary<string, string> meta) =>
            this.RegisterMatches(queryMatches.Select(m => CoreToApi.ToAvQueryMatch(m, m.Track, DateTime.UtcNow)), meta);

        public AVQueryMatches GetMatches(MatchesQueryParams queryParams)
        {
            // protobuf-net writes nothing for an empty list, so an empty page arrives without results, facets or cursor
            var reply = this.RequestReply<GetMatchesPayload, AVQueryMatches>(new GetMatchesPayload(queryParams), OperationCode.GetMatches) ?? AVQueryMatches.Empty;
            // Rebuilds the page so that results, facets and cursor are never null: missing ones
            // become empty sequences or a cursor over an empty string. TotalCount passes through
            // unchanged.
            return new AVQueryMatches(reply.Results ?? Enumerable.Empty<AVQueryMatch>(), reply.TotalCount, reply.Facets ?? Enumerable.Empty<Facet>(), reply.Cursor ?? new Cursor(string.Empty));
        }

        /// <summary>
        /// Unlike the other calls there is no null fallback; the int reply is returned as is.
        /// </summary>
        public int DeleteMatches(DeleteMatchesQueryParams queryParams) => this.RequestReply<DeleteMatchesPayload, int>(new DeleteMatchesPayload(queryParams), OperationCode.DeleteMatches);

        public IEnumerable<OriginalPoint> ReadOriginalPoints(string trackId, MediaType mediaType, IEnumerable<uint> sequenceNumbers) =>
            this.RequestReply<ReadOriginalPointsPayload, OriginalPoint[]>(new ReadOriginalPointsPayload(trackId, mediaType, sequenceNumbers.ToList()), OperationCode.ReadOriginalPoints) ?? Array.Empty<OriginalPoint>();

        public void Dispose()
        {
            this.connectionPool.Dispose();
        }

        /// <summary>
        /// The single path for every request. SocketException and IOException are rethrown as
        /// SoundFingerprintingAlsavioException, with the operation name and the inner exception;
        /// any other exception propagates unchanged.
        /// </summary>
        private TReply RequestReply<TRequest, TReply>(TRequest payload, OperationCode operation)
        {
            try
            {
                return this.serverSelection.SafeRequestReply<TRequest, TReply>(payload, operation);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                throw new SoundFingerprintingAlsavioException($"{operation} request failed: {e.Message}", e);
            }
        }
    }
}
