/*
 * Copies id, title, description and root folder name from a client-side List into SPListBase
 * fields, with the version fixed at 1.
 */
using SharePoint.Interfaces;
using Microsoft.SharePoint.Client;

namespace SharePoint.Connectors.SP2010
{
    internal class SPList : SPListBase
    {
        public SPList(List list_node)
        {
            _id = list_node.Id.ToString();
            _title = list_node.Title;
            _description = list_node.Description;
            _version = 1;
            _rootFolder = list_node.RootFolder.Name;
        }
    }
}
