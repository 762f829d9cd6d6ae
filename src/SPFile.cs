using Microsoft.SharePoint.Client;
using SharePoint.Interfaces;

namespace SharePoint.Connectors.SP2010
{
    /// <summary>
    /// Document summary taken from a loaded client-model file.
    /// </summary>
    internal class SPFile : SPFileBase
    {
        public SPFile(string url, string list_id, File document)
        {
            _url = url;
            _listId = list_id;
            _isCheckedOut = document.CheckOutType != CheckOutType.None;
        }
    }
}
