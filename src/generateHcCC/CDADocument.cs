using System.Xml;

namespace generateHcCC
{
    /// <summary>A claim document: a copy of the template, with its count of errors.</summary>
    public class CDADocument : XmlDocument
    {
        private int _error;

        public CDADocument(XmlDocument template)
        {
            LoadXml(template.OuterXml);
        }

        public void IncrementError()
        {
            _error++;
        }

        public int GetError()
        {
            return _error;
        }
    }
}
