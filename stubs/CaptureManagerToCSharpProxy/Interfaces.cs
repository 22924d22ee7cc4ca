// Stand-in for the capture library's control and factory interfaces (CaptureManagerToCSharpProxy.Interfaces).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaptureManagerToCSharpProxy.Interfaces
{
    /// <summary>
    /// Finds source media types and makes source nodes. A symbolic link may carry capture options
    /// after " --options="; they are ignored. Media types and nodes are opaque objects; the stand-in
    /// offers one stream with one media type per source.
    /// </summary>
    public interface ISourceControlAsync
    {
        /// <summary>The source's media type.</summary>
        Task<object?> getSourceOutputMediaTypeAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex);

        Task<object?> createSourceNodeWithDownStreamConnectionAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, object DownStreamNode);
    }

    /// <summary>The synchronous form of getSourceOutputMediaTypeAsync.</summary>
    public interface ISourceControl
    {
        bool getSourceOutputMediaType(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, out object? MediaType);
    }

    public interface IEncoderControlAsync
    {
        Task<IEncoderNodeFactoryAsync?> createEncoderNodeFactoryAsync(Guid clsidEncoder);

        /// <summary>
        /// The encoder's modes and output media types for the source media type NComPtrObject, as
        /// XML (EncoderMediaTypes/Group[@GUID]/MediaType[@Index]).
        /// </summary>
        Task<string> getMediaTypeCollectionOfEncoderAsync(object NComPtrObject, Guid clsidEncoder);
    }

    /// <summary>The synchronous form of getMediaTypeCollectionOfEncoderAsync; false when the encoder does not take that media.</summary>
    public interface IEncoderControl
    {
        bool getMediaTypeCollectionOfEncoder(object NComPtrObject, Guid clsidEncoder, out string MediaTypeCollection);
    }

    public interface IEncoderNodeFactoryAsync
    {
        Task<object?> createCompressedMediaTypeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex);

        Task<object?> createEncoderNodeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex, object DownStreamNode);
    }

    public interface ISinkControlAsync
    {
        Task<IEVRSinkFactoryAsync?> createEVRSinkFactoryAsync(Guid SinkFactoryGUID);

        Task<IFileSinkFactoryAsync?> createFileSinkFactoryAsync(Guid ContainerTypeGUID);
    }

    /// <summary>Makes preview (renderer) output nodes.</summary>
    public interface IEVRSinkFactoryAsync
    {
        Task<object> createOutputNodeAsync(IntPtr WindowHandle);
    }

    public interface IFileSinkFactoryAsync
    {
        /// <summary>One output node per compressed media type, in the same order, all writing to FileName.</summary>
        Task<List<object>> createOutputNodesAsync(List<object> CompressedMediaTypes, string FileName);
    }

    public interface IStreamControlAsync
    {
        Task<ISpreaderNodeFactoryAsync> createSpreaderNodeFactoryAsync();
    }

    /// <summary>Makes nodes that feed the same samples to several downstream nodes.</summary>
    public interface ISpreaderNodeFactoryAsync
    {
        Task<object> createSpreaderNodeAsync(List<object> DownStreamNodes);
    }

    public interface ISessionControlAsync
    {
        Task<ISessionAsync?> createSessionAsync(object[] SourceNodes);
    }

    public interface ISessionAsync
    {
        Task<bool> startSessionAsync(long StartPosition, Guid TimeFormat);

        Task<bool> stopSessionAsync();

        Task<bool> closeSessionAsync();
    }
}
