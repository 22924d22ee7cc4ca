// Stand-in for the capture library's device, encoder and sink descriptions (the XML collections it hands out).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace CaptureManagerToCSharpProxy
{
    /// <summary>
    /// One media format, as a source offers it or an encoder puts it out. Null fields are not part
    /// of the format (video has no sample rate, audio no frame size).
    /// </summary>
    internal sealed record MediaFormat(bool IsAudio, string SubtypeName,
        int? Width = null, int? Height = null, int? FrameRate = null,
        int? SamplesPerSecond = null, int? Channels = null)
    {
        /// <summary>
        /// MediaType[@Index] with MediaTypeItem[@Name] children: MF_MT_SUBTYPE (SingleValue @Value
        /// name), MF_MT_FRAME_SIZE (ValuePart Width and Height), MF_MT_FRAME_RATE (RatioValue
        /// @Value in frames per second), MF_MT_AUDIO_SAMPLES_PER_SECOND and
        /// MF_MT_AUDIO_NUM_CHANNELS (SingleValue @Value).
        /// </summary>
        public XElement ToXml(int index)
        {
            XElement mediaType = new XElement("MediaType", new XAttribute("Index", index),
                Item("MF_MT_SUBTYPE", Single(SubtypeName)));
            if (Width.HasValue && Height.HasValue)
            {
                mediaType.Add(Item("MF_MT_FRAME_SIZE", Parts(("Width", Width.Value), ("Height", Height.Value))));
            }
            if (FrameRate.HasValue)
            {
                mediaType.Add(Item("MF_MT_FRAME_RATE", new XElement("RatioValue", new XAttribute("Value", Number(FrameRate.Value)))));
            }
            if (SamplesPerSecond.HasValue)
            {
                mediaType.Add(Item("MF_MT_AUDIO_SAMPLES_PER_SECOND", Single(Number(SamplesPerSecond.Value))));
            }
            if (Channels.HasValue)
            {
                mediaType.Add(Item("MF_MT_AUDIO_NUM_CHANNELS", Single(Number(Channels.Value))));
            }
            return mediaType;
        }

        private static XElement Item(string name, XElement value)
        {
            return new XElement("MediaTypeItem", new XAttribute("Name", name), value);
        }

        internal static XElement Single(string value)
        {
            return new XElement("SingleValue", new XAttribute("Value", value));
        }

        private static XElement Parts(params (string Title, int Value)[] parts)
        {
            return new XElement("Value.ValueParts",
                parts.Select(part => new XElement("ValuePart", new XAttribute("Title", part.Title), new XAttribute("Value", Number(part.Value)))));
        }

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A capture source with one stream that offers one media format.</summary>
    internal sealed record SourceDevice(string FriendlyName, string SymbolicLink, bool IsHardware, MediaFormat Format);

    /// <summary>An encoder with one mode; its output keeps the source's frame size, rate, sample rate and channels.</summary>
    internal sealed record EncoderInfo(string Title, Guid Clsid, bool IsAudio, Guid Mode, string ModeTitle, string OutputSubtypeName)
    {
        public MediaFormat OutputFor(MediaFormat source)
        {
            return source with { SubtypeName = OutputSubtypeName };
        }
    }

    /// <summary>
    /// What this stand-in reports: one screen, one camera and one microphone; an H.264 video and an
    /// AAC audio encoder with one mode each; a file sink with one container, MP4. It captures
    /// nothing. Major type GUIDs are the Media Foundation values; the encoder, mode and container
    /// GUIDs are this stand-in's own.
    ///
    /// The XML shapes:
    /// Sources/Source: Source.Attributes/Attribute[@Name]/SingleValue/@Value with the names
    ///   MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME, MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_HW_SOURCE
    ///   (Software for the screen, Hardware for the camera; video only), and
    ///   MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK or
    ///   MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK; then
    ///   PresentationDescriptor/StreamDescriptor[@Index, @MajorType]/MediaTypes/MediaType[@Index]
    ///   (see MediaFormat.ToXml).
    /// EncoderFactories/Group[@GUID = major type]/EncoderFactory[@Title, @CLSID].
    /// EncoderMediaTypes/Group[@Title, @GUID = mode]/MediaType[@Index] (per source media type).
    /// SinkFactories/SinkFactory[@Name]/Value.ValueParts/ValuePart[@Value = extension, @Description, @GUID = container].
    /// </summary>
    internal static class Catalog
    {
        public static readonly Guid MediaTypeVideo = new Guid("73646976-0000-0010-8000-00AA00389B71");
        public static readonly Guid MediaTypeAudio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        public static readonly Guid Mp4Container = new Guid("58022692-4262-40B2-9919-505C90699B79");

        public static readonly IReadOnlyList<SourceDevice> Sources = new[]
        {
            // The screen's size is not known to this stand-in, so its format has no frame size.
            new SourceDevice("Screen", "capture-stand-in://screen", false,
                new MediaFormat(false, "MFVideoFormat_RGB32", FrameRate: 30)),
            new SourceDevice("Camera", "capture-stand-in://camera", true,
                new MediaFormat(false, "MFVideoFormat_NV12", Width: 640, Height: 480, FrameRate: 30)),
            new SourceDevice("Microphone", "capture-stand-in://microphone", true,
                new MediaFormat(true, "MFAudioFormat_PCM", SamplesPerSecond: 48000, Channels: 2))
        };

        public static readonly IReadOnlyList<EncoderInfo> Encoders = new[]
        {
            new EncoderInfo("H.264 video encoder", new Guid("CC7EAC56-2F50-4753-8A05-FC454154BDC3"), false,
                new Guid("AD33C8B7-D825-4D05-991D-76D7DF4302DA"), "Quality", "MFVideoFormat_H264"),
            new EncoderInfo("AAC audio encoder", new Guid("5FD44C05-FAB4-4ABF-801B-9E1E913FBDC2"), true,
                new Guid("4F2A683D-D954-4E3F-A831-4FEED3871FFE"), "Quality", "MFAudioFormat_AAC")
        };

        public static string Text(Guid guid)
        {
            return guid.ToString("B").ToUpperInvariant();
        }

        /// <summary>The source with that symbolic link; capture options after " --options=" are ignored.</summary>
        public static SourceDevice FindSource(string symbolicLink)
        {
            int options = symbolicLink.IndexOf(" --options=", StringComparison.Ordinal);
            string link = options >= 0 ? symbolicLink.Substring(0, options) : symbolicLink;
            return Sources.First(source => source.SymbolicLink == link);
        }

        public static EncoderInfo FindEncoder(Guid clsid)
        {
            return Encoders.First(encoder => encoder.Clsid == clsid);
        }

        public static string SourcesXml()
        {
            XElement sources = new XElement("Sources");
            foreach (SourceDevice source in Sources)
            {
                bool audio = source.Format.IsAudio;
                XElement attributes = new XElement("Source.Attributes",
                    Attribute("MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME", source.FriendlyName));
                if (!audio)
                {
                    attributes.Add(Attribute("MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_HW_SOURCE", source.IsHardware ? "Hardware" : "Software"));
                }
                attributes.Add(Attribute(audio ? "MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_AUDCAP_SYMBOLIC_LINK" : "MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK", source.SymbolicLink));

                XElement stream = new XElement("StreamDescriptor",
                    new XAttribute("Index", 0),
                    new XAttribute("MajorType", audio ? "MFMediaType_Audio" : "MFMediaType_Video"),
                    new XElement("MediaTypes", source.Format.ToXml(0)));
                sources.Add(new XElement("Source", attributes,
                    new XElement("PresentationDescriptor", stream)));
            }
            return Document(sources);
        }

        public static string EncodersXml()
        {
            XElement factories = new XElement("EncoderFactories");
            foreach (bool audio in new[] { false, true })
            {
                factories.Add(new XElement("Group",
                    new XAttribute("GUID", Text(audio ? MediaTypeAudio : MediaTypeVideo)),
                    Encoders.Where(encoder => encoder.IsAudio == audio).Select(encoder => new XElement("EncoderFactory",
                        new XAttribute("Title", encoder.Title),
                        new XAttribute("CLSID", Text(encoder.Clsid))))));
            }
            return Document(factories);
        }

        /// <summary>The encoder's one mode with its one output media type.</summary>
        public static string EncoderMediaTypesXml(EncoderInfo encoder, MediaFormat source)
        {
            return Document(new XElement("EncoderMediaTypes",
                new XElement("Group",
                    new XAttribute("Title", encoder.ModeTitle),
                    new XAttribute("GUID", Text(encoder.Mode)),
                    encoder.OutputFor(source).ToXml(0))));
        }

        public static string SinksXml()
        {
            return Document(new XElement("SinkFactories",
                new XElement("SinkFactory",
                    new XAttribute("Name", "FileSinkFactory"),
                    new XElement("Value.ValueParts",
                        new XElement("ValuePart",
                            new XAttribute("Value", "MP4"),
                            new XAttribute("Description", "MPEG-4 file"),
                            new XAttribute("GUID", Text(Mp4Container)))))));
        }

        private static XElement Attribute(string name, string value)
        {
            return new XElement("Attribute", new XAttribute("Name", name), MediaFormat.Single(value));
        }

        private static string Document(XElement root)
        {
            return root.ToString(SaveOptions.DisableFormatting);
        }
    }
}
