using System;
using System.Collections.Generic;
using System.Linq;

namespace SharePoint.Interfaces
{
    /// <summary>
    /// A content type with its columns.
    /// </summary>
    public abstract class SPContentTypeBase
    {
        protected string id;
        protected string name;
        protected string group;
        protected List<SPColumnBase> columns;

        public string ID { get { return id; } }
        public string Name { get { return name; } }
        public string Group { get { return group; } }
        public IList<SPColumnBase> Columns { get { return columns.AsReadOnly(); } }

        /// <summary>
        /// Matches the display name or the internal name, ignoring case; null when none does.
        /// </summary>
        public SPColumnBase GetColumnByName(string column_name)
        {
            return columns.FirstOrDefault(c => string.Equals(c.DisplayName, column_name, StringComparison.OrdinalIgnoreCase) || string.Equals(c.RawName, column_name, StringComparison.OrdinalIgnoreCase));
        }

        public SPColumnBase GetColumnById(Guid column_id)
        {
            return columns.FirstOrDefault(c => c.ID == column_id);
        }
    }
}
