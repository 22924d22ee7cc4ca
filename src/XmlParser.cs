using System.Xml;

namespace aTubeCatcher
{
    public static class XmlParser
    {
        /// <summary>
        /// Loads an XML file (a conversion profile) into a document.
        /// Throws XmlException or IOException when the file is not readable XML.
        /// </summary>
        public static XmlDocument parseFile(string filePath)
        {
            var document = new XmlDocument();
            document.Load(filePath);
            return document;
        }
    }
}
