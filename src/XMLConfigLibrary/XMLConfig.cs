using System.Xml.Linq;

namespace XMLConfigLibrary
{
    /// <summary>
    /// Reads a settings file whose root element holds one element per setting.
    /// </summary>
    public class XMLConfig
    {
        private readonly XElement root;

        public XMLConfig(string fileName)
        {
            root = XDocument.Load(fileName).Root;
        }

        public string GetValue(string name)
        {
            return root.Element(name).Value;
        }
    }
}
