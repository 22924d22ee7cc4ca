/*
 * Describes one variant stream entry of a master playlist and renders it as an EXT-X-STREAM-INF
 * line followed by its URI line.
 */
namespace aTubeCatcher.DownloaderEngine.HLS
{
    public class  M3U8StreamInfo
    {
       
        public string Bandwidth { get; set; } = "";
        public string Resolution { get; set; } = "";
        public string Codecs { get; set; } = "";
        public string Audio { get; set; } = "";
        public string Subtitles { get; set; } = "";
        public string Frame_Rate { get; set; } = "";
        public string ClosedCaptions { get; set; } = "";
        public string Uri { get; set; } = ""; 
        
        public override string ToString()
        {
           // Every attribute is emitted even when empty. All properties default to "", so an unset
           // AUDIO prints AUDIO="" and an unset bandwidth prints BANDWIDTH=. Only BANDWIDTH and
           // RESOLUTION are left unquoted.
           return "#EXT-X-STREAM-INF:" +
                $"BANDWIDTH={Bandwidth}," +
                $"RESOLUTION={Resolution}," +
                $"AUDIO=\"{Audio}\"," +
                $"SUBTITLES=\"{Subtitles}\"," +
                $"FRAME-RATE=\"{Frame_Rate}\"," +
                $"CLOSED-CAPTIONS=\"{ClosedCaptions}\"," +  
                $"CODECS=\"{Codecs}\"\n" + Uri + "\n";
 
        }
    }
}
