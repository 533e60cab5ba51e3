/*
 * Holds shared string constants, three named as file prefixes and four as podcast tags, so callers
 * use one spelling of each key.
 */
namespace SoundFingerprinting.Alsavio.Duplicates;

public class PodcastKeys
{
    public const string SourceFilePrefix = "source";

    public const string ArchiveFilePrefix = "archive";

    public const string PreviousFilePrefix = "previous";

    public const string PodcastEpisodeTitleTag = "title";

    public const string PodcastAuthorTag = "author";

    public const string PublishedDateTag = "published_date";

    public const string PodcastTitle = "podcast_title";
}
