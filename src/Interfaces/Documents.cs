namespace SharePoint.Interfaces
{
    /// <summary>
    /// Who gets which roles on an uploaded document: a site group by GroupName when UserName is
    /// empty, otherwise the user MemberName.
    /// </summary>
    public class DocumentPermission
    {
        public string GroupName { get; set; }
        public string UserName { get; set; }
        public string MemberName { get; set; }
        public string[] RoleNames { get; set; }
    }

    /// <summary>
    /// A column value to set on an uploaded document; Type is the SharePoint field type.
    /// </summary>
    public class MetadataField
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
    }

    /// <summary>
    /// What UploadDocument does with a document that already exists.
    /// </summary>
    public enum DocumentUploadMethods
    {
        UploadNewVersion,
        ReplaceDocument
    }

    public class DocumentInfo
    {
    }
}
