// Stand-in for the SharePoint client object model's webs, lists, fields, content types, users,
// groups and role definitions, over the in-memory farm (Farm.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum BaseType { GenericList, DocumentLibrary }

    public class SubwebQuery
    {
    }

    public class CamlQuery
    {
        /// <summary>
        /// Unlike the client library, whose all-items query carries a recursive view, this query is
        /// empty.
        /// </summary>
        public static CamlQuery CreateAllItemsQuery()
        {
            return new CamlQuery();
        }
    }

    public class Web : ClientObject
    {
        public Guid Id { get { return new Guid(Text("Id")); } }
        public string Title { get { return Text("Title"); } }
        public string ServerRelativeUrl { get { return Text("Url"); } }

        public ListCollection Lists { get { return Many<ListCollection, List>(web => web.Elements("List")); } }

        /// <summary>
        /// The fields of this web and of the webs above it.
        /// </summary>
        public FieldCollection AvailableFields { get { return Many<FieldCollection, Field>(web => web.AncestorsAndSelf("Web").SelectMany(w => w.Elements("Field"))); } }

        public ContentTypeCollection AvailableContentTypes { get { return Many<ContentTypeCollection, ContentType>(web => web.AncestorsAndSelf("Web").SelectMany(w => w.Elements("ContentType"))); } }

        public ClientObjectCollection<Group> SiteGroups { get { return Many<ClientObjectCollection<Group>, Group>(web => RootOf(web).Elements("Group")); } }

        public ClientObjectCollection<RoleDefinition> RoleDefinitions { get { return Many<ClientObjectCollection<RoleDefinition>, RoleDefinition>(web => RootOf(web).Elements("RoleDefinition")); } }

        /// <summary>
        /// The query is ignored and every child web is returned. SharePoint returns only the
        /// subwebs the current user may open.
        /// </summary>
        public WebCollection GetSubwebsForCurrentUser(SubwebQuery query)
        {
            return Many<WebCollection, Web>(web => web.Elements("Web"));
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return Child<Folder>(() => Farm.Find(_context.FarmRoot, serverRelativeUrl, "Folder", "List"));
        }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return Child<File>(() => Farm.Find(_context.FarmRoot, serverRelativeUrl, "File"));
        }

        /// <summary>
        /// The site user with that login or name, ignoring case.
        /// </summary>
        public User EnsureUser(string logonName)
        {
            // This only finds users already in the site. SharePoint's EnsureUser adds a login it
            // can resolve to the site's users.
            return Child<User>(() => RootOf(Node).Descendants("User").FirstOrDefault(u => new[] { (string)u.Attribute("LoginName"), (string)u.Attribute("Title") }.Contains(logonName, StringComparer.OrdinalIgnoreCase)));
        }

        /// <summary>
        /// The URL of the deepest web whose path begins the page's path, in the page URL's scheme
        /// and host.
        /// </summary>
        public static Uri WebUrlFromPageUrlDirect(ClientContext context, Uri pageFullUrl)
        {
            context.Send(context.Url);
            XElement web = Farm.Walk(context.FarmRoot, Uri.UnescapeDataString(pageFullUrl.AbsolutePath)).Last(e => e.Name == "Web");
            return new Uri(pageFullUrl.GetLeftPart(UriPartial.Authority) + Farm.PathOf(web));
        }

        private static XElement RootOf(XElement web)
        {
            return web.AncestorsAndSelf("Web").Last();
        }
    }

    public class WebCollection : ClientObjectCollection<Web>
    {
    }

    public class List : ClientObject
    {
        public Guid Id { get { return new Guid(Text("Id")); } }
        public string Title { get { return Text("Title"); } }
        public string Description { get { return Text("Description"); } }
        public BaseType BaseType { get { return (BaseType)Enum.Parse(typeof(BaseType), Text("BaseType")); } }
        public bool Hidden { get { return Farm.Flag(Node, "Hidden"); } }
        public bool IsApplicationList { get { return Farm.Flag(Node, "IsApplicationList"); } }
        public bool IsCatalog { get { return Farm.Flag(Node, "IsCatalog"); } }

        /// <summary>
        /// The list element is its own root folder.
        /// </summary>
        public Folder RootFolder { get { return Child<Folder>(() => Node); } }

        public FieldCollection Fields { get { return Many<FieldCollection, Field>(list => list.Elements("Field")); } }
        public ContentTypeCollection ContentTypes { get { return Many<ContentTypeCollection, ContentType>(list => list.Elements("ContentType")); } }

        /// <summary>
        /// Every item of the list, folders and files included, at any depth.
        /// </summary>
        public ListItemCollection GetItems(CamlQuery query)
        {
            // The query is ignored here, whereas SharePoint applies the query's view and returns
            // only the rows it selects.
            return Many<ListItemCollection, ListItem>(list => list.Descendants("Item"));
        }

        /// <summary>
        /// A new folder (the only kind of item this stand-in creates), made with its values when
        /// the item's Update runs; a name already in the folder fails.
        /// </summary>
        public ListItem AddItem(ListItemCreationInformation parameters)
        {
            XElement created = null;
            ListItem item = Child<ListItem>(() => created);
            item._list = this;
            item._create = () =>
            {
                XElement folder = Farm.Find(_context.FarmRoot, parameters.FolderUrl, "Folder", "List") ?? throw new ServerException("Folder not found: " + parameters.FolderUrl);
                string name = parameters.LeafName.TrimStart('/');
                if (Farm.Child(folder, name) != null)
                    throw new ServerException("A file or folder with the name " + name + " already exists.");
                created = Farm.NewItem(folder);
                folder.Add(new XElement("Folder", new XAttribute("Name", name), created));
                return created;
            };
            return item;
        }
    }

    public class ListCollection : ClientObjectCollection<List>
    {
        public List GetById(Guid id)
        {
            return Child<List>(() => _select(Node).FirstOrDefault(l => new Guid((string)l.Attribute("Id")) == id));
        }
    }

    /// <summary>
    /// A field, whose element is its schema XML.
    /// </summary>
    public class Field : ClientObject
    {
        public bool Hidden { get { return Farm.Flag(Node, "Hidden"); } }
        public string SchemaXml { get { return Node.ToString(SaveOptions.DisableFormatting); } }
    }

    public class FieldCollection : ClientObjectCollection<Field>
    {
        public Field GetById(Guid id)
        {
            return Child<Field>(() => _select(Node).FirstOrDefault(f => new Guid((string)f.Attribute("ID")) == id));
        }
    }

    /// <summary>
    /// A content type, whose element is its schema XML.
    /// </summary>
    public class ContentType : ClientObject
    {
        public string Id { get { return Text("ID"); } }
        public string Name { get { return Text("Name"); } }
        public bool Hidden { get { return Farm.Flag(Node, "Hidden"); } }
        public string SchemaXml { get { return Node.ToString(SaveOptions.DisableFormatting); } }
    }

    public class ContentTypeCollection : ClientObjectCollection<ContentType>
    {
        public ContentType GetById(string contentTypeId)
        {
            return Child<ContentType>(() => _select(Node).FirstOrDefault(c => string.Equals((string)c.Attribute("ID"), contentTypeId, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class Principal : ClientObject
    {
        public int Id { get { return int.Parse(Text("Id")); } }
        public string Title { get { return Text("Title"); } }
    }

    public class User : Principal
    {
    }

    public class Group : Principal
    {
        public ClientObjectCollection<User> Users { get { return Many<ClientObjectCollection<User>, User>(group => group.Elements("User")); } }
    }

    public class RoleDefinition : ClientObject
    {
        public string Name { get { return Text("Name"); } }
    }

    public class RoleDefinitionBindingCollection : List<RoleDefinition>
    {
        public RoleDefinitionBindingCollection(ClientContext context)
        {
        }
    }
}
