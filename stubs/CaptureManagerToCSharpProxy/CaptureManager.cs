// Stand-in for the capture library's entry points (CaptureManager, LogManager) and its controls: it captures nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CaptureManagerToCSharpProxy.Interfaces;

namespace CaptureManagerToCSharpProxy
{
    public delegate void WriteDelegate(string aMessage);

    /// <summary>The library's log. This stand-in has nothing to log, so WriteDelegateEvent is never raised.</summary>
    public sealed class LogManager
    {
        private static readonly LogManager Instance = new LogManager();

        private LogManager()
        {
        }

#pragma warning disable CS0067 // declared for the program's handler; nothing here writes to the log
        public event WriteDelegate? WriteDelegateEvent;
#pragma warning restore CS0067

        public static LogManager getInstance()
        {
            return Instance;
        }
    }

    /// <summary>
    /// Hands out the controls and the XML collections described in Catalog. Sessions built from
    /// its nodes start and stop, but no device is opened and no file is written.
    /// </summary>
    public class CaptureManager
    {
        public CaptureManager()
        {
        }

        /// <summary>The real library loads its native DLL from dllPath; this stand-in has none to load.</summary>
        public CaptureManager(string dllPath)
        {
        }

        public Task<ISourceControlAsync> createSourceControlAsync()
        {
            return Task.FromResult<ISourceControlAsync>(new SourceControl());
        }

        public Task<IEncoderControlAsync> createEncoderControlAsync()
        {
            return Task.FromResult<IEncoderControlAsync>(new EncoderControl());
        }

        public Task<ISinkControlAsync> createSinkControlAsync()
        {
            return Task.FromResult<ISinkControlAsync>(new SinkControl());
        }

        public Task<ISessionControlAsync> createSessionControlAsync()
        {
            return Task.FromResult<ISessionControlAsync>(new SessionControl());
        }

        public Task<IStreamControlAsync> createStreamControlAsync()
        {
            return Task.FromResult<IStreamControlAsync>(new StreamControl());
        }

        public Task<string> getCollectionOfSourcesAsync()
        {
            return Task.FromResult(Catalog.SourcesXml());
        }

        public Task<string> getCollectionOfEncodersAsync()
        {
            return Task.FromResult(Catalog.EncodersXml());
        }

        public Task<string> getCollectionOfSinksAsync()
        {
            return Task.FromResult(Catalog.SinksXml());
        }
    }

    /// <summary>A source's media type is its catalogue MediaFormat; nodes are opaque objects.</summary>
    internal sealed class SourceControl : ISourceControlAsync
    {
        public Task<object?> getSourceOutputMediaTypeAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex)
        {
            return Task.FromResult<object?>(Catalog.FindSource(SymbolicLink).Format);
        }

        public Task<object?> createSourceNodeWithDownStreamConnectionAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, object DownStreamNode)
        {
            return Task.FromResult<object?>(new object());
        }
    }

    internal sealed class EncoderControl : IEncoderControlAsync
    {
        public Task<IEncoderNodeFactoryAsync?> createEncoderNodeFactoryAsync(Guid clsidEncoder)
        {
            return Task.FromResult<IEncoderNodeFactoryAsync?>(new EncoderNodeFactory());
        }

        public Task<string> getMediaTypeCollectionOfEncoderAsync(object NComPtrObject, Guid clsidEncoder)
        {
            EncoderInfo encoder = Catalog.FindEncoder(clsidEncoder);
            MediaFormat source = (MediaFormat)NComPtrObject;
            return Task.FromResult(Catalog.EncoderMediaTypesXml(encoder, source));
        }
    }

    internal sealed class EncoderNodeFactory : IEncoderNodeFactoryAsync
    {
        public Task<object?> createCompressedMediaTypeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex)
        {
            return Task.FromResult<object?>(new object());
        }

        public Task<object?> createEncoderNodeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex, object DownStreamNode)
        {
            return Task.FromResult<object?>(new object());
        }
    }

    internal sealed class SinkControl : ISinkControlAsync
    {
        public Task<IEVRSinkFactoryAsync?> createEVRSinkFactoryAsync(Guid SinkFactoryGUID)
        {
            return Task.FromResult<IEVRSinkFactoryAsync?>(new EVRSinkFactory());
        }

        public Task<IFileSinkFactoryAsync?> createFileSinkFactoryAsync(Guid ContainerTypeGUID)
        {
            return Task.FromResult<IFileSinkFactoryAsync?>(new FileSinkFactory());
        }
    }

    internal sealed class EVRSinkFactory : IEVRSinkFactoryAsync
    {
        public Task<object> createOutputNodeAsync(IntPtr WindowHandle)
        {
            return Task.FromResult(new object());
        }
    }

    internal sealed class FileSinkFactory : IFileSinkFactoryAsync
    {
        /// <summary>The file is named but never created: nothing is captured to write into it.</summary>
        public Task<List<object>> createOutputNodesAsync(List<object> CompressedMediaTypes, string FileName)
        {
            return Task.FromResult(CompressedMediaTypes.Select(mediaType => new object()).ToList());
        }
    }

    internal sealed class StreamControl : IStreamControlAsync
    {
        public Task<ISpreaderNodeFactoryAsync> createSpreaderNodeFactoryAsync()
        {
            return Task.FromResult<ISpreaderNodeFactoryAsync>(new SpreaderNodeFactory());
        }
    }

    internal sealed class SpreaderNodeFactory : ISpreaderNodeFactoryAsync
    {
        public Task<object> createSpreaderNodeAsync(List<object> DownStreamNodes)
        {
            return Task.FromResult(new object());
        }
    }

    internal sealed class SessionControl : ISessionControlAsync
    {
        public Task<ISessionAsync?> createSessionAsync(object[] SourceNodes)
        {
            return Task.FromResult<ISessionAsync?>(new Session());
        }
    }

    /// <summary>Starts and stops; with no device behind its nodes, nothing is recorded while it runs.</summary>
    internal sealed class Session : ISessionAsync
    {
        public Task<bool> startSessionAsync(long StartPosition, Guid TimeFormat)
        {
            return Task.FromResult(true);
        }

        public Task<bool> stopSessionAsync()
        {
            return Task.FromResult(true);
        }

        public Task<bool> closeSessionAsync()
        {
            return Task.FromResult(true);
        }
    }
}
