// Stand-in for a SharePoint 2010 farm: each host gets its own in-memory copy of stubs/farm.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>
    /// The farms of this process, one a host, seeded from farm.xml on first use. Webs, lists,
    /// folders and files are elements; a path walks them by name, ignoring case.
    /// </summary>
    internal static class Farm
    {
        internal static readonly object Sync = new object();
        private static readonly Dictionary<string, XElement> _farms = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
        private static XElement _seed;

        internal static XElement For(string authority)
        {
            lock (Sync)
            {
                if (!_farms.TryGetValue(authority, out XElement farm))
                {
                    _seed = _seed ?? XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "farm.xml"));
                    _farms[authority] = farm = new XElement(_seed);
                }
                return farm;
            }
        }

        /// <summary>
        /// The elements from the root web down a server-relative path, as far as its segments match.
        /// </summary>
        internal static List<XElement> Walk(XElement farm, string path)
        {
            List<XElement> trail = new List<XElement> { farm.Element("Web") };
            foreach (string segment in Segments(path))
            {
                XElement next = Child(trail.Last(), segment);
                if (next == null)
                    break;
                trail.Add(next);
            }
            return trail;
        }

        /// <summary>
        /// The element at a server-relative path when it is one of the kinds named, else null.
        /// </summary>
        internal static XElement Find(XElement farm, string path, params string[] kinds)
        {
            List<XElement> trail = Walk(farm, path);
            XElement found = trail.Last();
            return (trail.Count == Segments(path).Length + 1 && kinds.Contains(found.Name.LocalName)) ? found : null;
        }

        /// <summary>
        /// The existing folder that a path names its last segment in.
        /// </summary>
        internal static XElement FolderOf(XElement farm, string path, out string name)
        {
            int last = path.LastIndexOf('/');
            name = path.Substring(last + 1);
            return Find(farm, path.Substring(0, last), "Folder", "List") ?? throw new ServerException("Folder not found: " + path);
        }

        internal static XElement Child(XElement parent, string name)
        {
            return parent.Elements().FirstOrDefault(e => string.Equals(NameOf(e), name, StringComparison.OrdinalIgnoreCase));
        }

        internal static string NameOf(XElement element)
        {
            switch (element.Name.LocalName)
            {
                case "Web":
                    return ((string)element.Attribute("Url")).TrimEnd('/').Split('/').Last();
                case "List":
                    return (string)element.Attribute("Url");
                case "Folder":
                case "File":
                    return (string)element.Attribute("Name");
            }
            return null;
        }

        internal static string PathOf(XElement element)
        {
            return element.Name == "Web" ? (string)element.Attribute("Url") : PathOf(element.Parent).TrimEnd('/') + "/" + NameOf(element);
        }

        internal static bool Flag(XElement element, string name)
        {
            return string.Equals((string)element.Attribute(name), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        internal static XElement AddFile(XElement folder, string name, byte[] content)
        {
            XElement file = new XElement("File", new XAttribute("Name", name), new XAttribute("Content", Convert.ToBase64String(content)), NewItem(folder));
            folder.Add(file);
            return file;
        }

        /// <summary>
        /// A list item with the next free ID of the folder's list.
        /// </summary>
        internal static XElement NewItem(XElement folder)
        {
            XElement list = folder.AncestorsAndSelf("List").First();
            return new XElement("Item", new XAttribute("ID", list.Descendants("Item").Select(i => (int)i.Attribute("ID")).DefaultIfEmpty().Max() + 1));
        }

        private static string[] Segments(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
