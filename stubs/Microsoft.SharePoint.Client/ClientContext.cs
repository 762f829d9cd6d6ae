// Stand-in for the SharePoint client object model's context: queued loads and changes run
// against the in-memory farm (Farm.cs) when ExecuteQuery is called. The request that a real call
// would send is built and checked for credentials, but never sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Client
{
    public enum ClientAuthenticationMode { Default }

    public class ServerException : Exception
    {
        public ServerException(string message) : base(message)
        {
        }
    }

    public class WebRequestExecutor
    {
        public HttpWebRequest WebRequest { get; internal set; }
    }

    public class WebRequestEventArgs : EventArgs
    {
        public WebRequestExecutor WebRequestExecutor { get; internal set; }
    }

    public class ClientContext : IDisposable
    {
        public ClientContext(string webFullUrl)
        {
            Url = webFullUrl;
        }

        public string Url { get; }
        public ICredentials Credentials { get; set; }
        public ClientAuthenticationMode AuthenticationMode { get; set; }
        public int RequestTimeout { get; set; } = 180000;

        public Version ServerLibraryVersion
        {
            get { return new Version((string)FarmRoot.Attribute("Version")); }
        }

        public Web Web
        {
            get { return _web = _web ?? new Web { _context = this, _find = () => Farm.Find(FarmRoot, Uri.UnescapeDataString(new Uri(Url).AbsolutePath), "Web") }; }
        }

        public void Load<T>(T clientObject) where T : ClientObject
        {
            if (clientObject == null)
                throw new ArgumentNullException(nameof(clientObject));
            _queue.Add(clientObject.Refresh);
        }

        /// <summary>
        /// The result is filled when ExecuteQuery runs.
        /// </summary>
        public IEnumerable<T> LoadQuery<T>(IQueryable<T> clientObjects) where T : ClientObject
        {
            List<T> result = new List<T>();
            _queue.Add(() => result.AddRange(clientObjects));
            return result;
        }

        /// <summary>
        /// Runs the queued loads and changes in order; the first that fails throws, and the rest
        /// are dropped.
        /// </summary>
        public virtual void ExecuteQuery()
        {
            Action[] queue = _queue.ToArray();
            _queue.Clear();
            Send(Url.TrimEnd('/') + "/_vti_bin/client.svc/ProcessQuery");
            lock (Farm.Sync)
            {
                foreach (Action action in queue)
                    action();
            }
        }

        protected virtual void OnExecutingWebRequest(WebRequestEventArgs args)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        internal XElement FarmRoot
        {
            get { return Farm.For(new Uri(Url).Authority); }
        }

        /// <summary>
        /// The login of whoever signed the last request: the FedAuth cookie's user, the
        /// credential's user, or this process's user.
        /// </summary>
        internal string User { get; private set; }

        internal void AddQuery(Action action)
        {
            _queue.Add(action);
        }

        /// <summary>
        /// Builds the request that a real call would send, lets OnExecutingWebRequest amend it,
        /// and refuses it as the server would when it carries neither credentials nor a FedAuth
        /// cookie.
        /// </summary>
        internal void Send(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Credentials = Credentials;
            request.Timeout = RequestTimeout;
            OnExecutingWebRequest(new WebRequestEventArgs { WebRequestExecutor = new WebRequestExecutor { WebRequest = request } });
            Cookie cookie = request.CookieContainer?.GetCookies(request.RequestUri)["FedAuth"];
            if (request.Credentials == null && cookie == null)
                throw new WebException("The remote server returned an error: (401) Unauthorized.", null, WebExceptionStatus.ProtocolError, null);
            string user = cookie?.Value ?? request.Credentials.GetCredential(request.RequestUri, "NTLM")?.UserName;
            User = string.IsNullOrEmpty(user) ? Environment.UserName : Uri.UnescapeDataString(user);
        }

        private readonly List<Action> _queue = new List<Action>();
        private Web _web;
    }

    /// <summary>
    /// An object on the server: found through _find when it is loaded, or when first read.
    /// </summary>
    public class ClientObject
    {
        internal ClientContext _context;
        internal Func<XElement> _find;
        private XElement _node;

        public ClientContext Context
        {
            get { return _context; }
        }

        internal XElement Node
        {
            get { return _node = _node ?? Find(); }
        }

        internal virtual void Refresh()
        {
            _node = Find();
        }

        internal XElement Find()
        {
            return _find() ?? throw new ServerException(GetType().Name + " not found");
        }

        internal T Child<T>(Func<XElement> find) where T : ClientObject, new()
        {
            return new T { _context = _context, _find = find };
        }

        internal C Many<C, T>(Func<XElement, IEnumerable<XElement>> select) where C : ClientObjectCollection<T>, new() where T : ClientObject, new()
        {
            return new C { _context = _context, _find = () => Node, _select = select };
        }

        internal string Text(string name)
        {
            return (string)Node.Attribute(name);
        }
    }

    /// <summary>
    /// The objects under a parent, queryable as LINQ; a loaded collection keeps what it loaded.
    /// </summary>
    public class ClientObjectCollection<T> : ClientObject, IQueryable<T> where T : ClientObject, new()
    {
        internal Func<XElement, IEnumerable<XElement>> _select;
        private List<T> _loaded;
        private IQueryable<T> _query;

        public int Count
        {
            get { return Items.Count; }
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public Type ElementType
        {
            get { return typeof(T); }
        }

        public Expression Expression
        {
            get { return Query.Expression; }
        }

        public IQueryProvider Provider
        {
            get { return Query.Provider; }
        }

        internal override void Refresh()
        {
            base.Refresh();
            _loaded = Current().ToList();
        }

        private List<T> Items
        {
            get { return _loaded ?? Current().ToList(); }
        }

        private IQueryable<T> Query
        {
            get { return _query = _query ?? new EnumerableQuery<T>(Current()); }
        }

        /// <summary>
        /// The objects as the farm holds them when enumerated.
        /// </summary>
        private IEnumerable<T> Current()
        {
            foreach (XElement element in _select(Find()))
                yield return Child<T>(() => element);
        }
    }

    public static class ClientObjectQueryableExtension
    {
        public static IQueryable<T> Include<T>(this IQueryable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects;
        }

        public static IQueryable<T> IncludeWithDefaultProperties<T>(this IQueryable<T> clientObjects, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            return clientObjects;
        }
    }
}
