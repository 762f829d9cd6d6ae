/*
 * Typed read-only collections of columns and content types, each wrapping the array it is given; a
 * null array throws.
 */
using System.Collections.ObjectModel;

namespace SharePoint.Interfaces
{
    public class SPColumns : ReadOnlyCollection<SPColumnBase>
    {
        public SPColumns(SPColumnBase[] columns) : base(columns)
        {
        }
    }

    public class SPContentTypes : ReadOnlyCollection<SPContentTypeBase>
    {
        public SPContentTypes(SPContentTypeBase[] content_types) : base(content_types)
        {
        }
    }
}
