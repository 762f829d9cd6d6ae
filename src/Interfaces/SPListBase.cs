/*
 * Abstract summary of a document library. A subclass sets the protected fields and the properties
 * only read them back, so the host gets a library it cannot change.
 */
namespace SharePoint.Interfaces
{
    /// <summary>
    /// Library summary as the host sees it.
    /// </summary>
    public abstract class SPListBase
    {
        protected string _id;
        protected string _title;
        protected string _description;
        protected int _version;
        protected string _rootFolder;

        public string ID { get { return _id; } }
        public string Title { get { return _title; } }
        public string Description { get { return _description; } }
        public int Version { get { return _version; } }
        public string RootFolder { get { return _rootFolder; } }
    }
}
