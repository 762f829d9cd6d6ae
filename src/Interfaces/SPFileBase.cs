namespace SharePoint.Interfaces
{
    /// <summary>
    /// A document's URL, library and checkout state.
    /// </summary>
    public abstract class SPFileBase
    {
        protected string _url;
        protected string _listId;
        protected bool _isCheckedOut;

        public string URL { get { return _url; } }
        public string ListID { get { return _listId; } }
        public bool IsCheckedOut { get { return _isCheckedOut; } }
    }
}
