namespace generateHcCC
{
    /// <summary>Holds the section types that CCCsv2XmlHandler's section list is typed with.</summary>
    public class CHSectionInfo
    {
        public enum SectionType
        {
        }
    }
}
