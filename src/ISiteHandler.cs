using System.Collections.Generic;
using System.Threading.Tasks;

namespace aTubeCatcher
{
    /// <summary>
    /// A link extractor: turns a page or media URL into the media items found there.
    /// </summary>
    internal interface ISiteHandler
    {
        Task<List<MediaInfo>> extractVideoAsync(string url, bool disablePlaylist = false, string defaultSearch = "");
    }
}
