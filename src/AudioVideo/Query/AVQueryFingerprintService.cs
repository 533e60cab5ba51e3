/*
 * Routes a query of hashed fingerprints to the audio or the video query service according to the
 * media type on the hashes. The audio or video section of the configuration goes with the matching
 * service, and both paths share the same model service. The public constructor uses one shared
 * QueryFingerprintService instance for both roles, while the private one can take separate
 * services.
 */
namespace SoundFingerprinting.Alsavio.AudioVideo.Query
{
    using System;

    using SoundFingerprinting.Configuration;
    using SoundFingerprinting.Data;
    using SoundFingerprinting.Query;

    public class AVQueryFingerprintService : IAVQueryFingerprintService
    {
        private readonly IModelService modelService;

        private readonly IQueryFingerprintService audioQueryFingerprintService;

        private readonly IQueryFingerprintService videoQueryFingerprintService;

        private readonly AVQueryConfiguration config;

        /// <summary>
        /// Both the audio and the video role get the same QueryFingerprintService.Instance, so they
        /// differ only by the configuration section passed at query time.
        /// </summary>
        public AVQueryFingerprintService(IModelService modelService, AVQueryConfiguration config)
            : this(modelService, QueryFingerprintService.Instance, QueryFingerprintService.Instance, config)
        {
        }

        private AVQueryFingerprintService(
            IModelService modelService,
            IQueryFingerprintService audioQueryFingerprintService,
            IQueryFingerprintService videoQueryFingerprintService,
            AVQueryConfiguration config)
        {
            this.modelService = modelService;
            this.audioQueryFingerprintService = audioQueryFingerprintService;
            this.videoQueryFingerprintService = videoQueryFingerprintService;
            this.config = config;
        }

        public QueryResult Query(Hashes fingerprints)
        {
            // Only Audio and Video are handled; any other media type, including combined
            // AudioVideo, throws NotSupportedException.
            return fingerprints.MediaType switch
            {
                MediaType.Audio => this.audioQueryFingerprintService.Query(fingerprints, this.config.Audio, this.modelService),
                MediaType.Video => this.videoQueryFingerprintService.Query(fingerprints, this.config.Video, this.modelService),
                _ => throw new NotSupportedException($"Media type {fingerprints.MediaType} is not supported.")
            };
        }
    }
}
