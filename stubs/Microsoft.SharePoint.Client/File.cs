// Stand-in for the SharePoint client object model's folders, files and list items, over the
// in-memory farm (Farm.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The client library also has Invalid and Web; this stub has only File and Folder.
    /// </summary>
    public enum FileSystemObjectType { File, Folder }

    /// <summary>
    /// The client library also has MinorCheckIn and OverwriteCheckIn; this stub has only
    /// MajorCheckIn.
    /// </summary>
    public enum CheckinType { MajorCheckIn }

    public enum CheckOutType { None, Online }

    public class ListItemCreationInformation
    {
        public FileSystemObjectType UnderlyingObjectType { get; set; }
        public string LeafName { get; set; }
        public string FolderUrl { get; set; }
    }

    /// <summary>
    /// The client library's FileCreationInformation also has Overwrite, which lets
    /// FileCollection.Add replace an existing file. This stub has no Overwrite, so Add always
    /// refuses a file that exists.
    /// </summary>
    public class FileCreationInformation
    {
        public byte[] Content { get; set; }
        public string Url { get; set; }
    }

    public class FileSaveBinaryInformation
    {
        public byte[] Content { get; set; }
    }

    public class FileInformation
    {
        public Stream Stream { get; internal set; }
    }

    public class Folder : ClientObject
    {
        public string Name { get { return Farm.NameOf(Node); } }
        public string ServerRelativeUrl { get { return Farm.PathOf(Node); } }
        public ClientObjectCollection<Folder> Folders { get { return Many<ClientObjectCollection<Folder>, Folder>(folder => folder.Elements("Folder")); } }
        public FileCollection Files { get { return Many<FileCollection, File>(folder => folder.Elements("File")); } }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        /// <summary>
        /// Adds the file named by a file name, a server-relative or an absolute URL; a file that
        /// exists fails.
        /// </summary>
        public File Add(FileCreationInformation parameters)
        {
            XElement created = null;
            _context.AddQuery(() =>
            {
                string url = parameters.Url;
                string path = url.StartsWith("/") ? url : url.Contains("://") ? Uri.UnescapeDataString(new Uri(url).AbsolutePath) : Farm.PathOf(Node) + "/" + url;
                XElement folder = Farm.FolderOf(_context.FarmRoot, path, out string name);
                if (Farm.Child(folder, name) != null)
                    throw new ServerException("A file with the name " + path + " already exists.");
                created = Farm.AddFile(folder, name, parameters.Content);
            });
            return Child<File>(() => created);
        }
    }

    public class File : ClientObject
    {
        public string Name { get { return Text("Name"); } }
        public string ServerRelativeUrl { get { return Farm.PathOf(Node); } }
        public CheckOutType CheckOutType { get { return Text("CheckedOutBy") == null ? CheckOutType.None : CheckOutType.Online; } }

        /// <summary>
        /// Whoever holds the checkout; loading it fails when nobody does.
        /// </summary>
        public User CheckedOutByUser
        {
            get { return Child<User>(() => Text("CheckedOutBy") == null ? null : new XElement("User", new XAttribute("Title", Text("CheckedOutBy")))); }
        }

        public ListItem ListItemAllFields { get { return Child<ListItem>(() => Node.Element("Item")); } }

        public void CheckOut()
        {
            _context.AddQuery(() =>
            {
                if (CheckOutType != CheckOutType.None)
                    throw new ServerException("The file " + ServerRelativeUrl + " is checked out for editing by " + Text("CheckedOutBy"));
                Node.SetAttributeValue("CheckedOutBy", _context.User);
            });
        }

        public void UndoCheckOut()
        {
            _context.AddQuery(() => Node.SetAttributeValue("CheckedOutBy", CheckedOut()));
        }

        /// <summary>
        /// checkInType is ignored here, while the client library uses it to decide between a minor,
        /// major or overwrite check-in.
        /// </summary>
        public void CheckIn(string comment, CheckinType checkInType)
        {
            _context.AddQuery(() =>
            {
                Node.SetAttributeValue("CheckedOutBy", CheckedOut());
                Node.SetAttributeValue("CheckInComment", comment);
            });
        }

        public void DeleteObject()
        {
            _context.AddQuery(() => Node.Remove());
        }

        public void SaveBinary(FileSaveBinaryInformation parameters)
        {
            _context.AddQuery(() => Node.SetAttributeValue("Content", Convert.ToBase64String(parameters.Content)));
        }

        public static FileInformation OpenBinaryDirect(ClientContext context, string serverRelativeUrl)
        {
            context.Send(context.Url);
            XElement file = Farm.Find(context.FarmRoot, serverRelativeUrl, "File") ?? throw new ServerException("File not found: " + serverRelativeUrl);
            return new FileInformation { Stream = new MemoryStream(Convert.FromBase64String((string)file.Attribute("Content") ?? "")) };
        }

        /// <summary>
        /// Writes the file at once, into a folder that must exist.
        /// </summary>
        public static void SaveBinaryDirect(ClientContext context, string serverRelativeUrl, Stream stream, bool overwriteIfExists)
        {
            context.Send(context.Url);
            MemoryStream content = new MemoryStream();
            stream.CopyTo(content);
            lock (Farm.Sync)
            {
                XElement folder = Farm.FolderOf(context.FarmRoot, serverRelativeUrl, out string name);
                XElement file = Farm.Child(folder, name);
                if (file == null)
                    Farm.AddFile(folder, name, content.ToArray());
                else if (overwriteIfExists)
                    file.SetAttributeValue("Content", Convert.ToBase64String(content.ToArray()));
                else
                    throw new ServerException("A file with the name " + serverRelativeUrl + " already exists.");
            }
        }

        /// <summary>
        /// Nobody, for a file that is checked out; throws for one that isn't.
        /// </summary>
        private string CheckedOut()
        {
            if (CheckOutType == CheckOutType.None)
                throw new ServerException("The file " + ServerRelativeUrl + " is not checked out.");
            return null;
        }
    }

    /// <summary>
    /// A list item: ID, Title and its values as attributes. Values set on it apply when Update
    /// runs; one under a name that is not a field of the list fails the batch.
    /// </summary>
    public class ListItem : ClientObject
    {
        internal List _list;
        internal Func<XElement> _create;
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        /// <summary>
        /// Set only in this stub; the client library's indexer also reads a loaded field value.
        /// </summary>
        public object this[string fieldName]
        {
            set { _values[fieldName] = value; }
        }

        public Dictionary<string, object> FieldValues
        {
            get { return Node.Attributes().ToDictionary(a => a.Name.LocalName, a => (object)a.Value); }
        }

        public RoleAssignmentCollection RoleAssignments
        {
            get { return new RoleAssignmentCollection { _item = this }; }
        }

        public void Update()
        {
            Dictionary<string, object> values = new Dictionary<string, object>(_values);
            _values.Clear();
            _context.AddQuery(() =>
            {
                XElement list = _create != null ? _list.Node : Node.Ancestors("List").First();
                foreach (string name in values.Keys)
                {
                    if (name != "Title" && name != "ContentTypeId" && !list.Elements("Field").Any(f => (string)f.Attribute("Name") == name))
                        throw new ServerException("Column '" + name + "' does not exist. It may have been deleted by another user.");
                }
                if (_create != null)
                {
                    _create();
                    _create = null;
                }
                foreach (var value in values)
                    Node.SetAttributeValue(value.Key, value.Value is string[] parts ? string.Join(";", parts) : value.Value.ToString());
            });
        }

        /// <summary>
        /// Without copying, the item keeps no role assignments until new ones are added.
        /// </summary>
        public void BreakRoleInheritance(bool copyRoleAssignments, bool clearSubscopes)
        {
            // clearSubscopes is ignored in this stub.
            _context.AddQuery(() =>
            {
                if (!copyRoleAssignments)
                    Node.Elements("RoleAssignment").Remove();
            });
        }
    }

    public class ListItemCollection : ClientObjectCollection<ListItem>
    {
    }

    /// <summary>
    /// Records each principal with the names of its bound role definitions.
    /// </summary>
    public class RoleAssignmentCollection
    {
        internal ListItem _item;

        public void Add(Principal principal, RoleDefinitionBindingCollection roleBindings)
        {
            _item._context.AddQuery(() => _item.Node.Add(new XElement("RoleAssignment", new XAttribute("Principal", principal.Title), new XAttribute("Roles", string.Join(";", roleBindings.Select(r => r.Name))))));
        }
    }
}
