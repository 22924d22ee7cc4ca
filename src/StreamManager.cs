using System.IO;

namespace aTubeCatcher
{
    /// <summary>
    /// Hands out the in-memory streams that image and process-output code writes into.
    /// </summary>
    public static class StreamManager
    {
        /// <summary>
        /// A new, empty, growable stream owned by the caller.
        /// </summary>
        public static MemoryStream GetStream()
        {
            return new MemoryStream();
        }
    }
}
