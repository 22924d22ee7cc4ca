/*
 * Declares two empty types: an internal class and a WebClient subclass adding nothing.
 */
using System.Net;

namespace aTubeCatcher
{
    internal class NetworkClasses
    {
    }

    class myWebClient : WebClient
    {
    }
}
