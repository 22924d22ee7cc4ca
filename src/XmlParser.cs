using System.Xml;

namespace aTubeCatcher
{
    public static class XmlParser
    {
        /// <summary>
        /// Loads an XML file (a conversion profile) into a document. External entities and DTDs
        /// are not resolved, so a profile from elsewhere cannot make the program read other files.
        /// Throws XmlException or IOException when the file is not readable XML.
        /// </summary>
        public static XmlDocument parseFile(string filePath)
        {
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null
            };
            var document = new XmlDocument { XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(filePath, settings))
            {
                document.Load(reader);
            }
            return document;
        }
    }
}
