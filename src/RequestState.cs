/*
 * Bundles one web request with its response and response stream, a read buffer of 1 MiB (1048576
 * bytes) allocated per instance, and a builder for text gathered from the response.
 */
using System.Net;
using System.Text;
using System.IO;

namespace aTubeCatcher
{
    public class RequestState
    {
        // This class stores the State of the request.
        const int BUFFER_SIZE = 1048576;
        public StringBuilder requestData;
        public byte[] bufferRead;
        public WebRequest request;
        public WebResponse response;
        public Stream responseStream;
        public RequestState()
        {
            bufferRead = new byte[BUFFER_SIZE];
            requestData = new StringBuilder("");
            request = null;
            responseStream = null;
        }
    }
}
