namespace SharePoint.Interfaces
{
    /// <summary>
    /// Site is the default, since sub-sites are listed without setting Type.
    /// </summary>
    public enum SPNodeType
    {
        Site,
        Library,
        Folder,
        File
    }

    /// <summary>
    /// One entry of a site, library or folder listing.
    /// </summary>
    public class SPNode
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string ServerRelativeURL { get; set; }
        public string URL { get; set; }
        public SPNodeType Type { get; set; }
    }
}
