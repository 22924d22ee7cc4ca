// Stands in for the capture library's entry points (CaptureManager, LogManager) and its controls: it captures nothing.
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

    /// <summary>A source's media type as handed out by the source control.</summary>
    internal sealed record SourceMediaType(SourceDevice Source, uint StreamIndex, uint MediaTypeIndex);

    /// <summary>An encoder's output media type for a source media type.</summary>
    internal sealed record CompressedMediaType(EncoderInfo Encoder, SourceMediaType Source, uint Quality);

    /// <summary>A node of a capture graph: what it is and what it is connected to. Nothing flows through it.</summary>
    internal sealed class CaptureNode
    {
        public CaptureNode(string kind, params object?[] links)
        {
            Kind = kind;
            Links = links;
        }

        public string Kind { get; }

        public object?[] Links { get; }
    }

    /// <summary>Implements both the async and the synchronous source interfaces.</summary>
    internal sealed class SourceControl : ISourceControlAsync, ISourceControl
    {
        public Task<object?> getSourceOutputMediaTypeAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex)
        {
            return Task.FromResult<object?>(Find(SymbolicLink, StreamIndex, MediaTypeIndex));
        }

        public bool getSourceOutputMediaType(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, out object? MediaType)
        {
            MediaType = Find(SymbolicLink, StreamIndex, MediaTypeIndex);
            return MediaType != null;
        }

        public Task<object?> createSourceNodeWithDownStreamConnectionAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, object DownStreamNode)
        {
            SourceMediaType? mediaType = Find(SymbolicLink, StreamIndex, MediaTypeIndex);
            object? node = mediaType != null && DownStreamNode is CaptureNode ? new CaptureNode("source", mediaType, DownStreamNode) : null;
            return Task.FromResult(node);
        }

        /// <summary>Every source has one stream (index 0) with one media type (index 0).</summary>
        private static SourceMediaType? Find(string symbolicLink, uint streamIndex, uint mediaTypeIndex)
        {
            SourceDevice? source = Catalog.FindSource(symbolicLink);
            return source != null && streamIndex == 0 && mediaTypeIndex == 0 ? new SourceMediaType(source, streamIndex, mediaTypeIndex) : null;
        }
    }

    /// <summary>Implements both the async and the synchronous encoder interfaces.</summary>
    internal sealed class EncoderControl : IEncoderControlAsync, IEncoderControl
    {
        public Task<IEncoderNodeFactoryAsync?> createEncoderNodeFactoryAsync(Guid clsidEncoder)
        {
            EncoderInfo? encoder = Catalog.FindEncoder(clsidEncoder);
            return Task.FromResult<IEncoderNodeFactoryAsync?>(encoder != null ? new EncoderNodeFactory(encoder) : null);
        }

        public Task<string> getMediaTypeCollectionOfEncoderAsync(object NComPtrObject, Guid clsidEncoder)
        {
            getMediaTypeCollectionOfEncoder(NComPtrObject, clsidEncoder, out string collection);
            return Task.FromResult(collection);
        }

        public bool getMediaTypeCollectionOfEncoder(object NComPtrObject, Guid clsidEncoder, out string MediaTypeCollection)
        {
            EncoderInfo? encoder = Catalog.FindEncoder(clsidEncoder);
            MediaFormat? source = (NComPtrObject as SourceMediaType)?.Source.Format;
            MediaTypeCollection = Catalog.EncoderMediaTypesXml(encoder, source);
            return encoder != null && source != null && encoder.IsAudio == source.IsAudio;
        }
    }

    internal sealed class EncoderNodeFactory : IEncoderNodeFactoryAsync
    {
        private readonly EncoderInfo _encoder;

        public EncoderNodeFactory(EncoderInfo encoder)
        {
            _encoder = encoder;
        }

        public Task<object?> createCompressedMediaTypeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex)
        {
            return Task.FromResult<object?>(Compress(SourceMediaType, EncodingMode, EncodingModeValue, CompressedMediaTypeIndex));
        }

        public Task<object?> createEncoderNodeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex, object DownStreamNode)
        {
            CompressedMediaType? output = Compress(SourceMediaType, EncodingMode, EncodingModeValue, CompressedMediaTypeIndex);
            object? node = output != null && DownStreamNode is CaptureNode ? new CaptureNode("encoder", output, DownStreamNode) : null;
            return Task.FromResult(node);
        }

        /// <summary>The encoder has one mode with one output media type (index 0), and takes only its own kind of media.</summary>
        private CompressedMediaType? Compress(object sourceMediaType, Guid mode, uint quality, uint index)
        {
            if (sourceMediaType is SourceMediaType source && source.Source.Format.IsAudio == _encoder.IsAudio && mode == _encoder.Mode && index == 0)
            {
                return new CompressedMediaType(_encoder, source, quality);
            }
            return null;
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
            return Task.FromResult<IFileSinkFactoryAsync?>(ContainerTypeGUID == Catalog.Mp4Container ? new FileSinkFactory() : null);
        }
    }

    internal sealed class EVRSinkFactory : IEVRSinkFactoryAsync
    {
        public Task<object> createOutputNodeAsync(IntPtr WindowHandle)
        {
            return Task.FromResult<object>(new CaptureNode("preview", WindowHandle));
        }
    }

    internal sealed class FileSinkFactory : IFileSinkFactoryAsync
    {
        /// <summary>The file is named but never created: nothing is captured to write into it.</summary>
        public Task<List<object>> createOutputNodesAsync(List<object> CompressedMediaTypes, string FileName)
        {
            List<object> nodes = CompressedMediaTypes.OfType<CompressedMediaType>()
                .Select(mediaType => (object)new CaptureNode("file output", mediaType, FileName))
                .ToList();
            // Outputs are matched to media types by position, so all or none are made.
            return Task.FromResult(nodes.Count == CompressedMediaTypes.Count ? nodes : new List<object>());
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
            return Task.FromResult<object>(new CaptureNode("spreader", DownStreamNodes.ToArray()));
        }
    }

    internal sealed class SessionControl : ISessionControlAsync
    {
        public Task<ISessionAsync?> createSessionAsync(object[] SourceNodes)
        {
            bool valid = SourceNodes.Length > 0 && SourceNodes.All(node => node is CaptureNode { Kind: "source" });
            return Task.FromResult<ISessionAsync?>(valid ? new Session() : null);
        }
    }

    /// <summary>Starts and stops; with no device behind its nodes, nothing is recorded while it runs. A closed session no longer starts.</summary>
    internal sealed class Session : ISessionAsync
    {
        private bool _closed;

        public Task<bool> startSessionAsync(long StartPosition, Guid TimeFormat)
        {
            return Task.FromResult(!_closed);
        }

        public Task<bool> stopSessionAsync()
        {
            return Task.FromResult(!_closed);
        }

        public Task<bool> closeSessionAsync()
        {
            _closed = true;
            return Task.FromResult(true);
        }
    }
}
