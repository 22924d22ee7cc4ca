// Stands in for the capture library's control and factory interfaces (CaptureManagerToCSharpProxy.Interfaces).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CaptureManagerToCSharpProxy.Interfaces
{
    /// <summary>
    /// Finds source media types and makes source nodes. A symbolic link may carry capture options
    /// after " --options="; they are ignored. Media types and nodes are opaque objects.
    /// </summary>
    public interface ISourceControlAsync
    {
        /// <summary>The media type at MediaTypeIndex of stream StreamIndex of the source, or null when there is none.</summary>
        Task<object?> getSourceOutputMediaTypeAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex);

        /// <summary>A source node feeding DownStreamNode, or null when the source or media type does not exist.</summary>
        Task<object?> createSourceNodeWithDownStreamConnectionAsync(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, object DownStreamNode);
    }

    /// <summary>The synchronous form of getSourceOutputMediaTypeAsync.</summary>
    public interface ISourceControl
    {
        bool getSourceOutputMediaType(string SymbolicLink, uint StreamIndex, uint MediaTypeIndex, out object? MediaType);
    }

    public interface IEncoderControlAsync
    {
        /// <summary>The factory of the encoder with that CLSID, or null for an unknown CLSID.</summary>
        Task<IEncoderNodeFactoryAsync?> createEncoderNodeFactoryAsync(Guid clsidEncoder);

        /// <summary>
        /// The encoder's modes and output media types for the source media type NComPtrObject, as
        /// XML (EncoderMediaTypes/Group[@GUID]/MediaType[@Index]); no Group when the encoder does
        /// not take that kind of media.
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
        /// <summary>The compressed media type at CompressedMediaTypeIndex of mode EncodingMode, or null when there is none.</summary>
        Task<object?> createCompressedMediaTypeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex);

        /// <summary>An encoder node feeding DownStreamNode, or null when the mode or media type does not exist.</summary>
        Task<object?> createEncoderNodeAsync(object SourceMediaType, Guid EncodingMode, uint EncodingModeValue, uint CompressedMediaTypeIndex, object DownStreamNode);
    }

    public interface ISinkControlAsync
    {
        Task<IEVRSinkFactoryAsync?> createEVRSinkFactoryAsync(Guid SinkFactoryGUID);

        /// <summary>The file sink for the container with that GUID, or null for an unknown container.</summary>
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
        /// <summary>A session over the source nodes, or null when there are none or one is not a source node.</summary>
        Task<ISessionAsync?> createSessionAsync(object[] SourceNodes);
    }

    public interface ISessionAsync
    {
        Task<bool> startSessionAsync(long StartPosition, Guid TimeFormat);

        Task<bool> stopSessionAsync();

        Task<bool> closeSessionAsync();
    }
}
