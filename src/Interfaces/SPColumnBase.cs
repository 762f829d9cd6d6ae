/*
 * Abstract description of one column as the host sees it. A subclass fills the protected fields,
 * and the properties only read them back, so callers can't change a column.
 */
using System;
using System.Collections.Generic;

namespace SharePoint.Interfaces
{
    /// <summary>
    /// A column (field) as the host sees it; RawName is the internal name.
    /// </summary>
    public abstract class SPColumnBase
    {
        protected string type;
        protected string name;
        protected string staticName;
        protected string description;
        protected string displayName;
        protected string group;
        protected bool hidden;
        protected string format;
        protected Guid id;
        protected bool required;
        protected int maxLength;
        protected string lookupListId;
        protected string lookupListName;
        protected List<string> choices;
        protected string defaultValue;

        public string Type { get { return type; } }
        public string RawName { get { return name; } }
        public string StaticName { get { return staticName; } }
        public string Description { get { return description; } }
        public string DisplayName { get { return displayName; } }
        public string Group { get { return group; } }
        public bool Hidden { get { return hidden; } }
        public string Format { get { return format; } }
        public Guid ID { get { return id; } }
        public bool Required { get { return required; } }
        public int MaxLength { get { return maxLength; } }
        public string LookupListId { get { return lookupListId; } }
        public string LookupListName { get { return lookupListName; } }
        /// <summary>
        /// A read-only view over the subclass's list, so callers can't add or remove choices. A
        /// subclass must set choices, even to an empty list, before this is read, since AsReadOnly
        /// on a null list throws.
        /// </summary>
        public IList<string> Choices { get { return choices.AsReadOnly(); } }
        public string DefaultValue { get { return defaultValue; } }
        /// <summary>
        /// These three IDs have protected setters instead of backing fields. They read Guid.Empty
        /// until a subclass sets them, as for a column that isn't a taxonomy column.
        /// </summary>
        public Guid SspId { get; protected set; }
        public Guid TermSetId { get; protected set; }
        /// <summary>
        /// The ID of a taxonomy column's hidden note field.
        /// </summary>
        public Guid TextField { get; protected set; }
    }
}
