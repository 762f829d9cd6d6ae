/*
 * Performs document, folder, column, content type, user and workflow operations against SharePoint
 * through the client object model, plus the workflow SOAP service for listing and starting
 * workflows. Almost every operation opens its own context with GetClientContext, which resolves
 * the given URL into a WebUrl (site URL, list root folder and FileUrl) and reconnects on the site
 * when the site path is deeper than the configured host's. FileUrl is relative to the web: it is
 * joined to Web.ServerRelativeUrl to address files and folders, and the context is disposed when
 * the operation ends. Initialise has to run first, because context creation and logging read the
 * options, settings and logger it stores. UploadDocument chains lookup, optional delete, upload,
 * check-out, permissions, metadata and check-in, and deletes a newly uploaded file when a later
 * step fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using PriraTor.PluginUtils.Common;
using Microsoft.SharePoint.Client;
using Group=Microsoft.SharePoint.Client.Group;
using SharePoint.Interfaces;

namespace SharePoint.Connectors.SP2010
{
	public partial class ServicesProxy_Class : ISharePointProxy
	{
		//Web Service URL's
		private const string DOCUMENT_WORKSPACE_WEB_SERVICE = "/_vti_bin/dws.asmx";
		private const string LISTS_WEB_SERVICE = "/_vti_bin/lists.asmx";
		private const string SITE_DATA_WEB_SERVICE = "/_vti_bin/sitedata.asmx";
		private const string WEBS_WEB_SERVICE = "/_vti_bin/webs.asmx";
		private const string COPY_WEB_SERVICE = "/_vti_bin/copy.asmx";
		private const string DWS_SUCCESS = "<Result/>"; 
		private const string DWS_ERR_ALREADY_EXISTS = "<Error ID=\"13\">AlreadyExists</Error>";
		private const string DWS_ERR_NO_ACCESS = "<Error ID=\"3\">NoAccess</Error>";
		private const int MAX_RECEIVED_MESSAGE_SIZE = 1000000;
		/// <summary>
		/// These three fields are set only by Initialise. CreateClientContext reads
		/// _connectionOptions and most members log through _logger, so calling an operation before
		/// Initialise fails with a null reference.
		/// </summary>
		private PluginSettings _settings;
		private PluginLogger _logger;
		private ConnectionOptions _connectionOptions;

		/// <summary>
		/// Adds one folder as a list item of document_library. folder_path is web-relative, e.g.
		/// 'Docs/A/B': the parent 'Docs/A' is joined to the web path, so web '/sites/x' gives
		/// '/sites/x/Docs/A', and that folder is loaded; the leaf 'B' becomes the item's name and
		/// Title. When content_type is given, the item gets that ContentTypeId. Any failure,
		/// including a missing parent, is rethrown as SharePointProxyException without the inner
		/// exception.
		/// </summary>
		private void CreateFolderItem(ClientContext client_context, List document_library, string folder_path, ContentType content_type)
		{
			try
			{
				folder_path=System.Web.HttpUtility.UrlDecode(folder_path).Trim(new char[]{'/'}); //Remove leading/trailing '/'
				// A path with no '/' makes LastIndexOf return -1, so Substring throws and the
				// caller gets 'Unable to create folder'. The path therefore has to contain at
				// least the library segment plus the new folder.
				string doclib_path=folder_path.Substring(0,folder_path.LastIndexOf('/')); //Extract the bit before the last '/' 
				doclib_path=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, doclib_path); //Join to web ServerRelativeURL to make doclib_path a ServerRelativeURL 
				doclib_path=doclib_path.Trim(new char[]{'/'}); //Remove leading/trailing '/'
				// The parent is loaded first because FolderUrl below needs that folder's
				// server-relative URL as the server reports it.
				Folder doclib_folder=client_context.Web.GetFolderByServerRelativeUrl("/"+doclib_path); 
				client_context.Load(doclib_folder);
				client_context.ExecuteQuery();
				ListItemCreationInformation new_folder_info=new ListItemCreationInformation();
				new_folder_info.UnderlyingObjectType=FileSystemObjectType.Folder;
				new_folder_info.LeafName= "/" + ExtractFileName(folder_path); //Prepend "/" to help with future processing
				// FolderUrl places the new item inside the parent folder rather than at the
				// library root.
				new_folder_info.FolderUrl=doclib_folder.ServerRelativeUrl;
				ListItem folder_item=document_library.AddItem(new_folder_info);
				folder_item["Title"]=ExtractFileName(folder_path);
				if (content_type!=null)
					folder_item["ContentTypeId"]=content_type.Id;
				folder_item.Update();
				client_context.ExecuteQuery();
			}
			catch(Exception)
			{
				throw new SharePointProxyException("Unable to create folder");
			}
		}

		/// <summary>
		/// Asks the server, through Web.WebUrlFromPageUrlDirect, for the URL of the web that
		/// contains the page, and builds a WebUrl from it and the page URI. Any failure is wrapped
		/// with the page URL so the caller can see which address failed.
		/// </summary>
		private WebUrl WebUrlFromPageUrl(ClientContext client_context, Uri page_uri)
		{
			try
			{
				WebUrl weburl=new WebUrl(Web.WebUrlFromPageUrlDirect(client_context, page_uri), page_uri, _logger);
				return weburl;
			}
			catch(Exception ex)
			{
				throw new SharePointProxyException("Could not get web URL",page_uri.ToString(),ex);
			}
		}

		/// <summary>
		/// Returns a context whose Web has already been loaded, so callers can read
		/// Web.ServerRelativeUrl and Title at once; the caller owns it and must dispose it. The
		/// host context resolves the web first. If the host path is '' and the site path is
		/// 'sites/hr', the site path is longer, so the host context is disposed and a new one is
		/// opened on the site. Its Web is then that site and not the root. On failure the open
		/// context is disposed and a SharePointProxyException is raised.
		/// </summary>
		public ClientContext GetClientContext(string page_url, out WebUrl weburl)
		{
			ClientContext client_context=null;
			try
			{
				Uri host_uri=new Uri(_connectionOptions.Host);
				client_context=CreateClientContext(host_uri.ToString());

				weburl=WebUrlFromPageUrl(client_context, new Uri(page_url));

				string host_path=host_uri.GetComponents(UriComponents.Path,UriFormat.SafeUnescaped);
				// Only the lengths of the two paths are compared. A site path that is equal to or
				// shorter than the host path keeps the host context.
				if(weburl.SiteUri.GetComponents(UriComponents.Path,UriFormat.SafeUnescaped).NonNull().Length>host_path.NonNull().Length)
				{
					// Only do this if the path is longer than the Connection String Host Path
					client_context.Dispose();
					client_context=CreateClientContext(weburl.SiteUrl);
				}

				client_context.Load<Web>(client_context.Web);
				client_context.ExecuteQuery();
				return client_context;
			}
			catch(Exception ex)
			{
				client_context?.Dispose();
				throw new SharePointProxyException("Error getting ClientContext", ex);
			}
		}

		/// <summary>
		/// Chooses the context class from the connection options. With claims authentication, an
		/// authority ending in 'sharepoint.com' (any case), such as 'tenant.sharepoint.com', gets
		/// SPOnlineClientContext with the stored cookies, and any other authority gets
		/// ClaimsClientContext. Without claims, a plain ClientContext is built with network
		/// credentials from SPHelper. No request is sent here.
		/// </summary>
		private ClientContext CreateClientContext(string web_full_url)
		{
			ClientContext client_context=null;
			if (_connectionOptions.UseClaimsAuthentication)
			{
				Uri web_uri=new Uri(web_full_url);
				if (web_uri.Authority.EndsWith("sharepoint.com",StringComparison.CurrentCultureIgnoreCase))
				{
					_logger.LogInfoDetail("Creating SPOnlineClientContext");
					client_context= new SPOnlineClientContext(web_full_url, _connectionOptions.ClaimsAuthenticationCookies);
					client_context.AuthenticationMode =ClientAuthenticationMode.Default;
				}
				else
				{
					_logger.LogInfoDetail("Creating ClaimClientContext");
					client_context = new ClaimsClientContext(web_full_url, _settings, _logger);
					client_context.AuthenticationMode = ClientAuthenticationMode.Default;
				}
			}
			else
			{
				_logger.LogInfoDetail("Creating ClientContext");
				client_context = new ClientContext(web_full_url);
				client_context.AuthenticationMode=ClientAuthenticationMode.Default;
				client_context.Credentials = SPHelper.CreateNetworkCredential(_connectionOptions, _logger);
			}
			return client_context;
		}

		//Extract the file name from a full file name
		public string ExtractFileName(string fullFileName)
		{
			// 'Docs/A/report.docx' gives 'report.docx'. A string with no '/' is returned whole,
			// and a string ending in '/' gives an empty string.
			int lastindex=fullFileName.LastIndexOf('/');
			if (lastindex>-1)
				return fullFileName.Substring(lastindex+1);
			else
				return fullFileName;
		}

		//Split the URL from its last folder 
		public static string[] SplitLastFolderFromURL(string url)
		{
			// '/sites/x/Docs/a.txt' gives ['/sites/x/Docs', 'a.txt'], and '/a' gives ['', 'a'].
			// With no '/' the array is empty, so a caller that indexes [0] throws
			// IndexOutOfRangeException.
			int lastindex=url.LastIndexOf('/');
			if (lastindex>-1)
			{
				string return_url=url.Substring(0, lastindex);
				string return_folder=url.Substring(lastindex+1, url.Length-lastindex-1);
				return new string[]{return_url, return_folder};
			}
			return new string[]{};
		}

		//Update document security
		private bool UpdateDocumentSecurity(SPFileBase file_info, DocumentPermission[] document_permissions)
		{
			// Replaces the document's inherited permissions with exactly the assignments given.
			// BreakRoleInheritance(false,false) copies no parent assignments, so afterwards only
			// the roles added in the loop apply. Site groups and role definitions are fetched
			// once, then matched for each permission ignoring case. Any exception, such as an
			// unknown role name, is logged and turns the result into false.
			bool result=true;

			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(file_info.URL,out weburl))
				{
					// file_info.URL is resolved again through GetClientContext, so the file is
					// addressed from a context opened on its own site.
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					ListItem document_item=document.ListItemAllFields;
					client_context.Load<Microsoft.SharePoint.Client.File>(document);
					client_context.Load<ListItem>(document_item);
					client_context.ExecuteQuery();
					_logger.LogInfoNormal("Removing inherited permissions from document");
					document_item.BreakRoleInheritance(false,false);
					_logger.LogInfoNormal(string.Format("Getting groups and role definitions for web: {0}",client_context.Web.Title));
					// Title and Name are included so the loop can compare them on the loaded
					// collections without further requests.
					IEnumerable<Group> groups=client_context.LoadQuery(client_context.Web.SiteGroups.Include(site=>site.Title));
					IEnumerable<RoleDefinition> folder_role=client_context.LoadQuery(client_context.Web.RoleDefinitions.Include(role=>role.Name));
					client_context.ExecuteQuery();
					foreach(DocumentPermission permission in document_permissions)
					{
						Principal prin=null;
						// A site group is used only when GroupName is set and UserName is empty.
						// Every other entry goes through EnsureUser with MemberName, which
						// resolves the login and adds it to the site's users if it is not there
						// yet.
						if (!string.IsNullOrEmpty(permission.GroupName) && string.IsNullOrEmpty(permission.UserName))
						{
							_logger.LogInfoNormal(string.Format("Getting site group by name: {0}",permission.GroupName));
							prin=groups.FirstOrDefault(g=>g.Title.ToLower()==permission.GroupName.ToLower());
						}
						else
						{
							//Ensure the member is a valid user
							_logger.LogInfoNormal(string.Format("Getting user by login name: {0}",permission.MemberName));
							prin=client_context.Web.EnsureUser(permission.MemberName);
						}
						// Each principal is loaded in its own round trip, so a login that cannot
						// be resolved fails here, before its role bindings are built.
						client_context.Load(prin);
						client_context.ExecuteQuery();
						//Assign Roles
						RoleDefinitionBindingCollection role_bindings=new RoleDefinitionBindingCollection(client_context);
						foreach(string role_name in permission.RoleNames)
						{
							_logger.LogInfoNormal(string.Format("Getting role definition by name: {0}",role_name));
							// Role names are matched ignoring case. One unknown name ends the
							// whole update with false, and the assignments already sent stay in
							// place.
							RoleDefinition read_role=folder_role.FirstOrDefault(r=>r.Name.ToLower()==role_name.ToLower());
							if (read_role==null)
								throw new Exception(string.Format("Role definition does not exist: {0}",role_name));
							_logger.LogInfoDetail("Adding role definition binding");
							role_bindings.Add(read_role);
						}
						// This Add is sent with the next ExecuteQuery, which is either the
						// following principal's load or the final update below.
						document_item.RoleAssignments.Add(prin, role_bindings);
					}
					_logger.LogInfoNormal("Updating permissions on list item");
					document_item.Update();
					client_context.ExecuteQuery();
					result=true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogException(ex);
				result=false;
			}
			return result;
		}


		#region SharePoint.Interfaces.ISharePointProxy Implementation
		//Interface
		private ISharePointProxy Interface
		{
			// Returns this instance typed as the interface, so the explicit implementations can
			// call one another, e.g. Interface.GetDocumentInfo. They are not reachable by name
			// through the class alone.
			get
			{
				return this;
			}
		}

		/// <summary>
		/// Stores the dependencies the other members read. Nothing is checked and the method
		/// returns true in every case.
		/// </summary>
		bool ISharePointProxy.Initialise(ConnectionOptions connection_options, PluginSettings settings, PluginLogger logger)
		{
			_settings=settings;
			_logger=logger;
			_connectionOptions=connection_options;
			return true;
		}

		/// <summary>
		/// Creates the missing folders along folder_url, one level at a time. With FileUrl
		/// 'Docs/A/B', the library 'Docs' must already exist, or false is returned. 'Docs/A' is
		/// then probed and created if absent, then 'Docs/A/B', so each parent exists before its
		/// child is added. Only the library lookup is caught: a folder that cannot be created
		/// throws SharePointProxyException to the caller.
		/// </summary>
		bool ISharePointProxy.CreateFolders(string folder_url)
		{
			WebUrl weburl=null;
			using(ClientContext client_context=GetClientContext(folder_url,out weburl))
			{
				char[] trim_characters=new char[]{'/'};
				// '' or '/' trims to empty, which means the URL names the web itself and no
				// library.
				if (weburl.FileUrl.TrimEnd(trim_characters)=="")
				{
					_logger.LogWarnSevere("ISharePointProxy.CreateFolders: Document library not specified");
					return false; //Exception: Document library not specified
				}
				string[] doclib_structure=weburl.FileUrl.Trim(trim_characters).Split(trim_characters);
				//Make sure the document library exists
				List document_library=null;
				try
				{
					document_library=GetListFromWebByRootFolder(client_context, doclib_structure[0]);
					client_context.Load(document_library);
					client_context.ExecuteQuery();
				}
				catch(Exception exlist)
				{
					_logger.LogWarnSevere("ISharePointProxy.CreateFolders: "+exlist.Message);
					return false; //Exception: Document library not found
				}
				//Traverse into the folders
				string sub_folder_url=doclib_structure[0];
				for(int i=1;i<doclib_structure.Length;i++)
				{
					sub_folder_url=sub_folder_url+"/"+doclib_structure[i];
					//Check if folder exists
					bool folder_exists=false;
					// A folder counts as existing only if it loads. Any exception, not just a
					// missing folder, leads to an attempt to create it.
					try
					{
						string web_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl,sub_folder_url);
						web_url=web_url.Trim(trim_characters);
						Folder sp_folder=client_context.Web.GetFolderByServerRelativeUrl("/"+web_url);
						client_context.Load(sp_folder);
						client_context.ExecuteQuery();
						folder_exists=true;
					}
					catch(Exception)
					{
						//do nothing
					}
					//Create folder
					if (!folder_exists)
						CreateFolderItem(client_context,document_library,sub_folder_url,null);
				}
			}
			return true;
		}

		/// <summary>
		/// Saves the file to destination_folder under the last segment of document_url and
		/// overwrites any local file of that name (FileMode.Create). OpenBinaryDirect fetches the
		/// content with its own HTTP request outside the batched query. downloaded_path is assigned
		/// before the transfer starts, so a false return can still leave it set.
		/// </summary>
		bool ISharePointProxy.DownloadDocument(string document_url, string destination_folder, ref string downloaded_path)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url,out weburl))
				{
					string server_relative_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					server_relative_url="/"+server_relative_url.Trim(new char[]{'/'});
					downloaded_path=Path.Combine(destination_folder, ExtractFileName(document_url));
					FileInformation sp_file = Microsoft.SharePoint.Client.File.OpenBinaryDirect(client_context, server_relative_url);
		            using (sp_file.Stream)
		            using (var sp_filestream = new FileStream(downloaded_path,FileMode.Create))
		            {
		            	// Read can return fewer than 1024 bytes. Only bytes_read bytes are
		            	// written, and a return of 0 marks the end of the stream.
		            	bool is_reading=true;
		                while (is_reading)
		                {
		                	const int buffer_size=1024;
		                    var data = new byte[buffer_size];
		                    int bytes_read = sp_file.Stream.Read(data,0,data.Length);
		                    is_reading=(bytes_read>0);
		                    if (is_reading)
		                    	sp_filestream.Write(data, 0, bytes_read);
		                }
		                sp_file.Stream.Close();
                        sp_file.Stream.Dispose();

                        sp_filestream.Close();
                        sp_filestream.Dispose();
		            }
		            return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.DownloadDocument: "+ex.Message);
				return false;
			}
		}

		bool ISharePointProxy.CheckOutDocument(string document_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url,out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					client_context.Load(document);
					client_context.ExecuteQuery(); //needed to load the path
					document.CheckOut();
					client_context.ExecuteQuery();
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.CheckOutDocument: "+ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Discards the current check-out with UndoCheckOut. Paths and error handling follow
		/// CheckOutDocument.
		/// </summary>
		bool ISharePointProxy.UnCheckOutDocument(string document_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url,out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					client_context.Load(document);
					client_context.ExecuteQuery(); //needed to load the path
					document.UndoCheckOut();
					client_context.ExecuteQuery();
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.UnCheckOutDocument: "+ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Checks the file in as a major version with the given comment. Unlike the other file
		/// operations, it passes the exception text back in error_message, which stays empty on
		/// success. UploadNewVersion and UploadNewDocument show that text to the user.
		/// </summary>
		bool ISharePointProxy.CheckInDocument(string document_url, string comment, out string error_message)
		{
			bool result=false;
			error_message="";
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url,out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					client_context.Load(document);
					client_context.ExecuteQuery(); //needed to load the path
					document.CheckIn(comment,CheckinType.MajorCheckIn);
					client_context.ExecuteQuery();
					result=true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.CheckInDocument: "+ex.Message);
				error_message=ex.Message;
				result=false;
			}
			return result;
		}

		/// <summary>
		/// Deletes the file at document_url with DeleteObject. Because the file is loaded first, a
		/// missing file fails the call, which is logged and returns false. UploadDocument and
		/// UploadNewDocument call this to replace a document or to roll back an upload.
		/// </summary>
		bool ISharePointProxy.DeleteDocument(string doclib_id, string document_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url,out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					client_context.Load(document);
					client_context.ExecuteQuery(); //needed to load the path
					document.DeleteObject();
					client_context.ExecuteQuery();
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.DeleteDocument: "+ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Decodes the URL, then returns its path without contacting the server. A URL whose path
		/// is '/sites/x/Docs/a%20b.docx' gives '/sites/x/Docs/a b.docx', and a '+' also becomes a
		/// space through UrlDecode. A string that is not an absolute URL throws UriFormatException.
		/// </summary>
		string ISharePointProxy.GetFileRefFromURL(string url)
		{
			Uri source_uri=new Uri(HttpUtility.UrlDecode(url));
			return source_uri.LocalPath;
		}

		/// <summary>
		/// Returns the non-hidden columns of the list the URL names. When no list root folder was
		/// resolved, it returns the web's AvailableFields instead, which include columns inherited
		/// from parent webs. Only SchemaXml is requested, and each schema is parsed into an
		/// SPColumn. Any failure, including malformed schema XML, is logged and returns null.
		/// </summary>
		SPColumns ISharePointProxy.GetColumns(string page_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(page_url,out weburl))
				{
					List<SPColumnBase> columns=new List<SPColumnBase>();
					IEnumerable<Field> fields=null;
					if (string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						//Get Site Columns
						_logger.LogInfoDetail("Getting site columns");
						// Hidden columns are filtered on the server, so they never reach the
						// parsing loop.
						fields=client_context.LoadQuery(client_context.Web.AvailableFields.Where(x=>!x.Hidden).Include(x=>x.SchemaXml));
						client_context.ExecuteQuery();
					}
					else
					{
						//Get List / Doc Lib Columns
						_logger.LogInfoDetail("Getting list columns");
						List list=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder);
						fields=client_context.LoadQuery(list.Fields.Where(x=>!x.Hidden).Include(x=>x.SchemaXml));
						client_context.ExecuteQuery();
					}
					foreach(Microsoft.SharePoint.Client.Field field in fields)
					{
						XElement field_xml=XElement.Parse(field.SchemaXml);
						SPColumnBase column=new SPColumn(field_xml,_logger);
						columns.Add(column);
					}
					return new SPColumns(columns.ToArray());
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.GetColumns: "+ex.Message);
				return null;
			}
		}

		/// <summary>
		/// Looks the id up in the list when the URL names a library, and otherwise among the web's
		/// available fields. GetById defers the lookup, so an unknown id only fails at
		/// ExecuteQuery; the exception is logged and null is returned.
		/// </summary>
		SPColumnBase ISharePointProxy.GetColumnById(string page_url, Guid column_id)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(page_url,out weburl))
				{
					Field field=null;
					if (string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						//Get Site Columns
						_logger.LogInfoDetail("Getting site column: {0}", column_id);
						field=client_context.Web.AvailableFields.GetById(column_id);
					}
					else
					{
						//Get List / Doc Lib Columns
						_logger.LogInfoDetail("Getting list column: {0}",column_id);
						field=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder).Fields.GetById(column_id);
					}
					client_context.Load(field);
					client_context.ExecuteQuery();
					_logger.LogInfoDetail("Found column by id: "+column_id.ToString());
					return new SPColumn(XElement.Parse(field.SchemaXml),_logger);
				}
			}
			catch(Exception ex)
			{
				_logger.LogException(ex);
				return null;
			}
		}

		/// <summary>
		/// library_root_folder is relative to the web, e.g. 'Shared Documents'. The list's GUID is
		/// returned as a string, or an empty string on any failure.
		/// </summary>
		string ISharePointProxy.GetDocumentLibraryID(string site_url, string library_root_folder)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(site_url, out weburl))
				{
					List list=GetListFromWebByRootFolder(client_context, library_root_folder);
					client_context.Load(list);
					client_context.ExecuteQuery();
					return list.Id.ToString();
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnNormal("ISharePointProxy.GetDocumentLibraryID: "+ex.Message);
			}
			return "";
		}

		/// <summary>
		/// Uses the same choice between site and list as GetColumnById. Failures are thrown as
		/// SharePointProxyException carrying page_url instead of returning null.
		/// </summary>
		SPContentTypeBase ISharePointProxy.GetContentType(string page_url, string content_type_id)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(page_url,out weburl))
				{
					Microsoft.SharePoint.Client.ContentType content_type=null;
					if (string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						//Get from site
						_logger.LogInfoDetail("Getting site content type: {0}", content_type_id);
						content_type=client_context.Web.AvailableContentTypes.GetById(content_type_id);
					}
					else
					{
						//Get from doc library
						_logger.LogInfoDetail("Getting list content type: {0}",content_type_id);
						content_type=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder).ContentTypes.GetById(content_type_id);
					}
					client_context.Load(content_type);
					client_context.ExecuteQuery();
					return new SPContentType(XElement.Parse(content_type.SchemaXml),_logger);
				}
			}
			catch(Exception ex)
			{
				throw new SharePointProxyException("Could not get content type",page_url,ex);
			}
		}

		/// <summary>
		/// Returns the non-hidden content types of the list, or of the web when no list is named,
		/// each parsed from its SchemaXml. Failures throw; the overload with an out parameter wraps
		/// this one and turns the exception into false.
		/// </summary>
		SPContentTypes ISharePointProxy.GetContentTypes(string page_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(page_url,out weburl))
				{
					List<SPContentTypeBase> content_types=new List<SPContentTypeBase>();
					IEnumerable<Microsoft.SharePoint.Client.ContentType> types=null;
					if (string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						//Get from site
						_logger.LogInfoDetail("Getting site content types");
						types=client_context.LoadQuery(client_context.Web.AvailableContentTypes.Where(x=>!x.Hidden).Include(x=>x.SchemaXml));
						client_context.ExecuteQuery();
					}
					else
					{
						//Get from doc library
						_logger.LogInfoDetail("Getting list content types");
						List list=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder);
						types=client_context.LoadQuery(list.ContentTypes.Where(x=>!x.Hidden).Include(x=>x.SchemaXml));
						client_context.ExecuteQuery();
					}
					foreach(var content_type in types)
					{
						XElement content_type_xml=XElement.Parse(content_type.SchemaXml);
						SPContentTypeBase result=new SPContentType(content_type_xml,_logger);
						content_types.Add(result);
					}
					return new SPContentTypes(content_types.ToArray());
				}
			}
			catch(Exception ex)
			{
				throw new SharePointProxyException("Could not get content types",page_url,ex);
			}
		}

		/// <summary>
		/// Returns the major part of ServerLibraryVersion, which the client fills from a server
		/// response; GetClientContext has already run ExecuteQuery. Any failure gives 0.
		/// </summary>
		int ISharePointProxy.SharePointVersion(string site_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(site_url,out weburl))
				{
					return client_context.Web.Context.ServerLibraryVersion.Major;
				}
			}
			catch(Exception)
			{
				return 0;
			}
		}

		/// <summary>
		/// Calls the throwing overload through Interface and catches only SharePointProxyException,
		/// which is the type that overload throws. On that path content_types stays null and the
		/// result is false.
		/// </summary>
		bool ISharePointProxy.GetContentTypes(string page_url, out SPContentTypes content_types)
		{
			bool result=false;
			content_types=null;
			try
			{
				content_types=Interface.GetContentTypes(page_url);
				result=true;
			}
			catch(SharePointProxyException ex)
			{
				_logger.LogWarnSevere("GetContentTypes: Could not get content types for '{0}'. {1}", page_url, ex.Message);
				result=false;
			}
			return result;
		}

		/// <summary>
		/// Loads the file, then loads CheckedOutByUser in a second round trip. If that second load
		/// fails, the error is swallowed and the SPFile is built from the file alone. Any other
		/// failure returns null, and UploadDocument treats null as 'no document at this URI'.
		/// </summary>
		SPFileBase ISharePointProxy.GetDocumentInfo(string list_id, string document_url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(document_url, out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					client_context.Load(document);
					client_context.ExecuteQuery(); //needed to load the path
					try
					{
						client_context.Load(document.CheckedOutByUser);
						client_context.ExecuteQuery();
					}
					catch(Exception)
					{
						//do nothing - document not checked out
					}
					return new SPFile(document_url, list_id, document);
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.GetDocumentInfo: "+ex.Message);
				return null;
			}
		}



		/// <summary>
		/// Returns null both when the URL resolves to no list root folder and on failure.
		/// RootFolder is loaded together with the list, so the SPList is built from a list whose
		/// root folder has been fetched.
		/// </summary>
		SPListBase ISharePointProxy.DocumentLibraryFromURL(string url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(url,out weburl))
				{
					SPList list=null;
					if (!string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						List sp_list=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder);
						client_context.Load(sp_list);
						client_context.Load(sp_list.RootFolder);
						client_context.ExecuteQuery();
						list=new SPList(sp_list);
					}
					return list;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.DocumentLibraryFromURL: "+ex.Message);
				return null;
			}
		}

		/// <summary>
		/// An empty FileUrl means the URL is the web itself. The web's visible document libraries
		/// are returned, followed by its sub-sites when include_sites is set. Otherwise the URL is
		/// a folder: its sub-folders are returned, plus its files when include_files is set.
		/// include_sites therefore has no effect below the web level.
		/// </summary>
		SPNode[] ISharePointProxy.GetSubNodes(string url, bool include_sites, bool include_files)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(url,out weburl))
				{
					List<SPNode> results=new List<SPNode>();
					bool is_host_url=string.IsNullOrEmpty(weburl.FileUrl);
					if (is_host_url)
					{
						//Get the Document Libraries
						SPNode[] libraries=GetLibraries(client_context);
						results.AddRange(libraries);
					}
					if ((is_host_url) && (include_sites))
					{
						//Subwebs / sites - get for host site only
						SPNode[] sub_sites=GetSubSites(client_context);
						results.AddRange(sub_sites);
					}
					if (!is_host_url)
					{
						//get sub folders - not host URL
						SPNode[] sub_folders=GetSubFolders(client_context, weburl, include_files);
						results.AddRange(sub_folders);
					}
					return results.ToArray();
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.GetSubFolders: "+ex.Message);
				return null;
			}
		}

		/// <summary>
		/// For each item from CreateAllItemsQuery, which includes items inside folders, appends the
		/// value of field_name and the item's ID to the caller's lists, so the two lists stay
		/// aligned by index. A missing field key or a null value throws and returns false. Entries
		/// added before that point remain in the lists.
		/// </summary>
		bool ISharePointProxy.GetFieldValuesFromList(string site_url, string list_id, string field_name, ref List<string> item_names, ref List<string> item_ids)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(site_url,out weburl))
				{
					// list_id must be a GUID string. Any other value throws in the Guid
					// constructor and the call returns false.
					List list=client_context.Web.Lists.GetById(new Guid(list_id));
					client_context.Load(list);
					client_context.ExecuteQuery();
					Microsoft.SharePoint.Client.CamlQuery cq=Microsoft.SharePoint.Client.CamlQuery.CreateAllItemsQuery();
					
					ListItemCollection items=list.GetItems(cq);
					client_context.Load(items);
					client_context.ExecuteQuery();
					foreach(var item in items)
					{
						item_names.Add(item.FieldValues[field_name].ToString());
						item_ids.Add(item.FieldValues["ID"].ToString());
					}
				}
				return true;
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.GetFieldValuesFromList: "+ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Fills the caller's name and id lists in one of four modes, checked in this order: groups
		/// and their users, groups only, users of the named group, or else the users of every site
		/// group. Except in the named-group mode, an id already in item_ids is skipped, so repeat
		/// calls and users in several groups add no duplicates. Failures, including an unknown
		/// group name, return false.
		/// </summary>
		bool ISharePointProxy.GetFieldValuesFromUserInfoList(string site_url, bool get_users, bool get_groups, string user_group, ref List<string> item_names, ref List<string> item_ids)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(site_url,out weburl))
				{
					if (get_users && get_groups)
					{
						client_context.Load(client_context.Web.SiteGroups);
						client_context.ExecuteQuery();
						foreach(var group in client_context.Web.SiteGroups)
						{
							if (!item_ids.Contains(group.Id.ToString()))
							{
								item_names.Add(group.Title);
								item_ids.Add(group.Id.ToString());
							}
							// Each group's users need their own load, so this mode sends one
							// request per group.
							client_context.Load(group.Users);
							client_context.ExecuteQuery();
							foreach(var user in group.Users)
							{
								if (!item_ids.Contains(user.Id.ToString()))
								{
									item_names.Add(user.Title);
									item_ids.Add(user.Id.ToString());
								}
							}
						}
						return true;
					}
					if (get_groups)
					{
						client_context.Load(client_context.Web.SiteGroups);
						client_context.ExecuteQuery();
						foreach (var group in client_context.Web.SiteGroups)
						{
							if (!item_ids.Contains(group.Id.ToString()))
							{
								item_names.Add(group.Title);
								item_ids.Add(group.Id.ToString());
							}
						}
						return true;
					}
					if (get_users && string.IsNullOrEmpty(user_group)==false)
					{
						// The group is filtered by Title on the server. The first match is taken,
						// and no match raises 'Group could not be found', which the catch turns
						// into false.
						IEnumerable<Group> query=client_context.LoadQuery(client_context.Web.SiteGroups.Where(c => c.Title == user_group));
						client_context.ExecuteQuery();

						Group group=query.FirstOrDefault();
						if (group != null)
						{
							client_context.Load(group.Users);
							client_context.ExecuteQuery();
							foreach(var user in group.Users)
							{
								item_names.Add(user.Title);
								item_ids.Add(user.Id.ToString());
							}
							return true;
						}
						else
							throw new SharePointProxyException("Group could not be found");
					}
					
					client_context.Load(client_context.Web.SiteGroups);
					client_context.ExecuteQuery();
					foreach(var group in client_context.Web.SiteGroups)
					{
						client_context.Load(group.Users);
						client_context.ExecuteQuery();
						foreach(var user in group.Users)
						{
							if (!item_ids.Contains(user.Id.ToString()))
							{
								item_names.Add(user.Title);
								item_ids.Add(user.Id.ToString());
							}
						}
					}
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.GetFieldValuesFromUserInfoList: "+ex.Message);
			}
			return false;
		}

		/// <summary>
		/// Returns true when the folder at the URL loads. Any error, not just a missing folder,
		/// gives false and a severe warning.
		/// </summary>
		bool ISharePointProxy.DocumentFolderExists(string url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(url,out weburl))
				{
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Folder document_folder=client_context.Web.GetFolderByServerRelativeUrl("/"+doc_url);
					client_context.Load(document_folder);
					client_context.ExecuteQuery(); //needed to load the path
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.DocumentFolderExists: "+ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Returns false without any lookup when the URL resolves to no list root folder. Otherwise
		/// it returns true only if a visible document library with that root folder is found.
		/// </summary>
		bool ISharePointProxy.DocumentLibraryExists(string url)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(url,out weburl))
				{
					bool result=false;
					if (!string.IsNullOrEmpty(weburl.ListRootFolder))
					{
						List list=GetListFromWebByRootFolder(client_context, weburl.ListRootFolder);
						client_context.Load(list);
						client_context.ExecuteQuery();
						result=true;
					}
					return result;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.DocumentFolderExists: "+ex.Message);
				return false;
			}
		}

		DocumentInfo ISharePointProxy.GetDocumentMetaInfo(string documentUrl)
		{
			try
			{
				// The library is resolved first so its ID can be passed to GetDocumentInfo. A URL
				// outside any library leaves list_info null, so reading its ID throws and the
				// caller gets a SharePointProxyException.
				SPListBase list_info=Interface.DocumentLibraryFromURL(documentUrl);
				Interface.GetDocumentInfo(list_info.ID, documentUrl); //get most recent doc using above list ID
				DocumentInfo res=new DocumentInfo();
				return res;
			}
			catch(Exception ex)
			{
				throw new SharePointProxyException("SetDocumentMetaInfo failed",documentUrl,ex);
			}
		}

		/// <summary>
		/// Finds the library content type whose Name equals content_type exactly, then creates a
		/// folder item at FileUrl with that content type's id. Errors are thrown instead of
		/// returned as false: a missing type raises SharePointProxyException, and so does a failed
		/// creation.
		/// </summary>
		bool ISharePointProxy.CreateDocumentSet(string document_set_url, string content_type)
		{
			WebUrl webUrl=null;
			using(ClientContext client_context=GetClientContext(document_set_url,out webUrl))
			{
				List doc_library=GetListFromWebByRootFolder(client_context, webUrl.ListRootFolder);
				client_context.Load(doc_library);
				client_context.ExecuteQuery();
				IEnumerable<ContentType> content_types=client_context.LoadQuery(doc_library.ContentTypes.Where(c=>c.Name==content_type));
				client_context.ExecuteQuery();
				ContentType set_type=content_types.FirstOrDefault();
				if (set_type==null)
					throw new SharePointProxyException("Content Type could not be found");
				CreateFolderItem(client_context,doc_library,webUrl.FileUrl,set_type);
			}
			return true;
		}

		/// <summary>
		/// Resolves against the configured host only, without the reconnect to the site that
		/// GetClientContext performs. Any failure is wrapped in a plain Exception.
		/// </summary>
		WebUrl ISharePointProxy.WebUrlFromPageUrl(string page_url)
		{
			try
			{
				string host_url=new Uri(_connectionOptions.Host).ToString();
				using(ClientContext client_context=CreateClientContext(host_url))
				{
					return WebUrlFromPageUrl(client_context, new Uri(page_url));
				}
			}
			catch (Exception ex)
			{
				throw new Exception("Unable to get WebUrl",ex);
			}
		}
		#endregion



		#region SharePoint.Interfaces.ISharePointProxy.UploadDocument


		/// <summary>
		/// When GetDocumentInfo finds a document and upload_method is ReplaceDocument, that
		/// document is deleted and the file goes through UploadNewDocument. When it finds one under
		/// any other method, UploadNewVersion overwrites it. When it finds none, UploadNewDocument
		/// adds the file. A failed delete stops processing and returns false.
		/// </summary>
		bool ISharePointProxy.UploadDocument(string document_path, string destination_uri, string library_id, string content_type, string comments, List<MetadataField> document_fields, DocumentPermission[] document_permissions, bool abort_if_checkin_fails, DocumentUploadMethods upload_method)
		{
			bool result=true;
			bool continue_processing=true;
			// GetDocumentInfo returns null on any failure, not only when nothing exists at the
			// URI. A lookup error is therefore handled as a new document, whose upload then fails
			// rather than overwrite the document that exists.
			SPFileBase document_info=Interface.GetDocumentInfo(library_id, destination_uri);
			bool update_document_info=document_info!=null;
			//Now replace the actual file
			if ((update_document_info) && (upload_method == DocumentUploadMethods.ReplaceDocument))
			{
				// Deleting first turns a replace into a plain new upload, so content type,
				// metadata and permissions are applied again rather than kept from the old file.
				if (Interface.DeleteDocument(library_id, destination_uri))
				{
					_logger.LogInfoNormal("Original document removed successfully");
					update_document_info=false; //we've deleted the old file so we have to do a fresh upload
				}
				else
				{
					_logger.LogUserErrorMessage("Unable to delete original document at '{0}'. Aborting Replace Document.", destination_uri);
					continue_processing=false;
					result=false;
				}
			}
			if (continue_processing)
			{
				if (update_document_info)
				{
					_logger.LogInfoDetail("Document detected at Uri. Using UploadNewVersion");
					result=UploadNewVersion(document_info, document_path, library_id, comments, abort_if_checkin_fails);
				}
				else
				{
					_logger.LogInfoDetail("Folder detected at Uri. Using UploadNewDocument");
					result=UploadNewDocument(document_path, destination_uri, library_id, content_type, document_fields, document_permissions, abort_if_checkin_fails);
				}
			}

			return result;
		}



		/// <summary>
		/// Writes the local file to the document at destination_uri and returns false on any error,
		/// also when the document exists and overwrite_if_exists is false.
		/// The file stream is closed in finally whether or not the upload succeeds.
		/// </summary>
		private bool UploadFile(string file_path, string destination_uri, string library_id, bool overwrite_if_exists)
		{
			bool result=false;
			Stream fileStream=null;
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(destination_uri,out weburl))
				{
					string destination_filename=ExtractFileName(weburl.FileUrl);
					string server_relative_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					server_relative_url.Replace(destination_filename,"");
					_logger.LogInfoNormal("Opening file stream");
					// The stream is opened before the authentication branch because its Length
					// decides the timeout, and the SaveBinaryDirect branch uploads from it.
					fileStream=System.IO.File.OpenRead(file_path);
					_logger.LogInfoNormal("StreamLength = "+fileStream.Length.ToString());
					//Large file
					const int large_file_size=20*1024*1024; //20M
					if (fileStream.Length>large_file_size)
					{
						_logger.LogInfoNormal("Large file size detected. Setting RequestTimeout to 10 mins");
						client_context.RequestTimeout=(int)TimeSpan.FromMinutes(10).TotalMilliseconds;
					}
					if (_connectionOptions.UseClaimsAuthentication)
					{
						//Claims Authentication method
						//Workaround:  AuthenticationMode Default does not work for On-Premise. We cannot call SaveBinaryDirect using claims authentication
						//For SPO, we also need to call List.RootFolder.Files.Add because SaveBinaryDirect gives us 401 errors
						List document_library=client_context.Web.Lists.GetById(new Guid(library_id));
						client_context.Load(document_library);
						client_context.ExecuteQuery();
						// A match decides between overwriting the existing file with SaveBinary
						// and adding a new one. The query looks in the folder that holds the file.
						var file_exists=client_context.LoadQuery(client_context.Web.GetFolderByServerRelativeUrl(SplitLastFolderFromURL(server_relative_url)[0]).Files.Where(f=>f.ServerRelativeUrl==server_relative_url));
						client_context.ExecuteQuery();
						// SaveBinary is used only when overwriting is allowed and the folder query
						// found the file. In every other case the else branch adds a new file.
						if ((overwrite_if_exists) && (file_exists.Count()>0))
						{
							_logger.LogInfoNormal("Using FileSaveBinaryInformation");
							FileSaveBinaryInformation saveBinaryInfo = new FileSaveBinaryInformation();
							// SaveBinary sends the whole file as bytes read again from disk. In
							// this branch the open fileStream only supplies its Length.
							saveBinaryInfo.Content = System.IO.File.ReadAllBytes(file_path);
							Microsoft.SharePoint.Client.File document=file_exists.First();
							document.SaveBinary(saveBinaryInfo);
							client_context.Load(document);
							client_context.ExecuteQuery();
						}
						else
						{
							_logger.LogInfoNormal("Using FileCreationInformation");
							// Overwrite is left at its default of false on
							// FileCreationInformation. If a file already exists at the URL, the
							// add therefore fails and UploadFile returns false, so an existing
							// document is not replaced.
							FileCreationInformation newFile = new FileCreationInformation();
							newFile.Content = System.IO.File.ReadAllBytes(file_path);
							newFile.Url = destination_uri;
							Microsoft.SharePoint.Client.File uploadFile = document_library.RootFolder.Files.Add(newFile);
							client_context.Load(uploadFile);
							client_context.ExecuteQuery();
						}
					}
					else
					{
						//AuthenticationMode Default
						_logger.LogInfoNormal("Executing SaveBinaryDirect");
						// overwrite_if_exists decides whether an existing file at that path is
						// overwritten. The stream is read from its current position, which is
						// still the start here.
						Microsoft.SharePoint.Client.File.SaveBinaryDirect(client_context, server_relative_url, fileStream, overwrite_if_exists);
						_logger.LogInfoNormal("Completed SaveBinaryDirect");
					}
					result=true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.UploadFile: "+ex.Message);
				result=false;
			}
			finally
			{
				if (fileStream!=null)
				{
					_logger.LogInfoNormal("Closing file stream");
					fileStream.Close();
				}
			}
			return result;
		}



		/// <summary>
		/// Sets the content type and then each supplied field on the document's list item, and
		/// sends every change in the single ExecuteQuery at the end. The content type is matched by
		/// exact Name among the web's available content types, and its parsed schema is kept for
		/// the taxonomy handling below. A name with no match aborts with false before any change is
		/// sent.
		/// </summary>
		private bool UpdateDocumentMetadata(SPFileBase file_info, string content_type_name, List<MetadataField> document_fields)
		{
			try
			{
				WebUrl weburl=null;
				using(ClientContext client_context=GetClientContext(file_info.URL,out weburl))
				{	
					string doc_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
					doc_url=doc_url.Trim(new char[]{'/'});
					Microsoft.SharePoint.Client.File document=client_context.Web.GetFileByServerRelativeUrl("/"+doc_url);
					ListItem document_item=document.ListItemAllFields;
					client_context.Load(document);
					client_context.Load(document_item);
					client_context.ExecuteQuery();
					SPContentTypeBase sp_content_type=null;
					// An empty content_type_name leaves the item's content type unchanged and
					// leaves sp_content_type null, which turns off the hidden-field lookup for
					// taxonomy values.
					if (!string.IsNullOrEmpty(content_type_name))
					{
						var content_types=client_context.LoadQuery(client_context.Web.AvailableContentTypes.Where(c => c.Name==content_type_name).Include(c=>c.SchemaXml));
						client_context.ExecuteQuery();

						if (content_types.Count()>0)
						{
							sp_content_type=new SPContentType(XElement.Parse(content_types.First().SchemaXml),_logger);
							document_item["ContentTypeId"]=sp_content_type.ID;
							document_item.Update();
						}
						else
						{
							throw new System.Exception("ContentType could not be found");
						}
					}
					//Column Names may contain illegal characters and must be encoded
					//Encoding here in order to make this work for .NET and JavaScript implementations
					foreach(MetadataField doc_field in document_fields)
					{
						string encoded_name=SPHelper.EncodeColumnName(doc_field.Name);
						object value=doc_field.Value;
						//Custom processing for taxonomy
						if ((!string.IsNullOrEmpty(doc_field.Value)) && ((doc_field.Type=="TaxonomyFieldType") || (doc_field.Type=="TaxonomyFieldTypeMulti")))
						{
							// The hidden text field is found through the content type schema. When
							// no content type name was passed, a taxonomy value sets only the
							// visible field.
							if (sp_content_type != null)
							{
								//Get the hidden text field first - user assigned value will overwrite this value
								_logger.LogInfoNormal("Searching for taxonomy field info");
								SPColumnBase taxonomy_field=sp_content_type.GetColumnByName(doc_field.Name);
								if (taxonomy_field!=null)
								{
									_logger.LogInfoNormal("Searching for taxonomy hidden text field");
									SPColumnBase text_field=sp_content_type.GetColumnById(taxonomy_field.TextField);
									if (text_field!=null)
									{
										_logger.LogInfoNormal("Setting hidden text field: "+text_field.DisplayName);
										// Every '-1;' is removed before the value is written to
										// the companion text field, so '-1;#Sales' becomes
										// '#Sales'.
										document_item[text_field.RawName]=value.ToString().Replace("-1;","");
									}
								}
							}

							//Type "TaxonomyFieldTypeMulti" requires specific treatment where we need to send array() else set_item() will throw exception
							if (doc_field.Type == "TaxonomyFieldTypeMulti" && !string.IsNullOrEmpty(doc_field.Value))
							{
								//The client will always send a semi-colon delimited list of "<value id>;#<value name>;"
								//Because a value can contain a semi-colon (e.g. subgroup (category)), we must instead split only occurrences where a ';' is not followed by a '#'
								_logger.LogInfoDetail("Splitting TaxonomyTypeFieldMulti values");
								// With 'a;#x;b;#y', only the ';' before 'b' is a split point,
								// giving ['a;#x', 'b;#y']. A trailing ';' adds a final empty
								// element. The string array then replaces the plain string as the
								// value written below.
								value=Regex.Split(doc_field.Value, ";(?!#)");
							}
						}
						// Each supplied field is written, including fields whose value is empty.
						document_item[encoded_name]=value;
					}
					document_item.Update();
					client_context.ExecuteQuery();
					return true;
				}
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("ISharePointProxy.UpdateDocumentMetadata: "+ex.Message);
				return false;
			}
		}



		/// <summary>
		/// Checks the document out if it is not already, overwrites it with UploadFile, then checks
		/// it in as a major version with comments. A failed check-out is logged but the upload
		/// still runs; the call then returns false and skips check-in. A failed check-in fails the
		/// call only when abort_if_checkin_fails is set. Nothing is rolled back here.
		/// </summary>
		private bool UploadNewVersion(SPFileBase document_info, string file_path, string library_id, string comments, bool abort_if_checkin_fails)
		{
			bool result=true;

			if (!document_info.IsCheckedOut)
			{
				_logger.LogInfoNormal("ISharePointProxy.UploadNewVersion: Checking out document");
				result=Interface.CheckOutDocument(document_info.URL);
				if (!result)
				{
					//Oops
					_logger.LogWarnNormal("Unable to checkout document: "+document_info.URL);
					_logger.LogUserErrorMessage("Unable to checkout document: "+document_info.URL);
				}
			}
			_logger.LogInfoNormal("ISharePointProxy.UploadNewVersion: Uploading file");
			// true lets the upload replace the existing content, which the check-in below then
			// records as a major version.
			if (!UploadFile(file_path, document_info.URL, library_id, true))
			{
				_logger.LogWarnNormal("Unable to upload file: "+document_info.URL);
				_logger.LogUserErrorMessage("Unable to upload file: "+document_info.URL);
				result=false;
			}
			if (result)
			{
				//Check In Document
				_logger.LogInfoNormal("ISharePointProxy.UploadNewVersion: Checking in document");
				string error_message="";
				// error_message carries the exception text from CheckInDocument into the message
				// shown to the user.
				if ((!Interface.CheckInDocument(document_info.URL, comments, out error_message)) && (abort_if_checkin_fails))
				{
					_logger.LogUserErrorMessage("Unable to checkin document - "+error_message);
					result=false;
				}
			}
			return result;
		}



		/// <summary>
		/// Runs upload, info lookup, check-out (unless the file is already checked out),
		/// permissions (only when some are given), metadata and check-in as a chain; each step runs
		/// only while result is still true. doc_uploaded marks that the file reached the server, so
		/// a failure in any later step deletes it. A failed upload leaves doc_uploaded false and
		/// deletes nothing.
		/// </summary>
		private bool UploadNewDocument(string file_path, string destination_uri, string library_id, string content_type, List<MetadataField> document_fields, DocumentPermission[] document_permissions, bool abort_if_checkin_fails)
		{
			bool result=true;
			bool doc_uploaded=false;
			SPFileBase document_info=null;
			bool doc_already_checkedout=false;
			_logger.LogInfoNormal("ISharePointProxy.UploadNewDocument: Uploading file");
			// false makes an existing file at destination_uri fail the upload instead of being
			// replaced.
			if (!UploadFile(file_path, destination_uri, library_id, false))
			{
				_logger.LogWarnNormal("Unable to upload file: "+destination_uri);
				_logger.LogUserErrorMessage("Unable to upload file: "+destination_uri);
				result=false;
			}
			if (result) {
				_logger.LogInfoNormal("ISharePointProxy.UploadNewDocument: Getting document info");
				document_info=Interface.GetDocumentInfo(library_id, destination_uri);
				if (document_info!=null)
				{
					// If the new file comes back already checked out, the check-out step is
					// skipped. The same flag still triggers the final check-in.
					doc_already_checkedout=document_info.IsCheckedOut;
					result=true;
				}
				else
				{
					_logger.LogWarnNormal("Unable to get document info: "+destination_uri);
					_logger.LogUserErrorMessage("Unable to get document info: "+destination_uri);
					doc_uploaded=true; //We need to delete the document if we had already uploaded
					result=false;
				}
			}
			if ((result) && (!doc_already_checkedout))
			{
				_logger.LogInfoNormal("ISharePointProxy.UploadNewDocument: Checking out document");
				result=Interface.CheckOutDocument(destination_uri);
				// After a successful check-out this flag also means 'check in at the end'.
				doc_already_checkedout=result;
				if (!result)
				{
					//Oops
					_logger.LogWarnNormal("Unable to checkout document: "+destination_uri);
					_logger.LogUserErrorMessage("Unable to checkout document: "+destination_uri);
					doc_uploaded=true; //We need to delete the document if we had already uploaded
				}
			}
			//Update Permissions
			if ((result) && (document_permissions!=null && document_permissions.Length>0))
			{
				_logger.LogInfoNormal("Updating document security");
				// document_info is not null here, because result can still be true at this point
				// only if the info lookup succeeded.
				result=UpdateDocumentSecurity(document_info, document_permissions);
				if (!result)
				{
					_logger.LogWarnNormal("Unable to update document permissions: "+destination_uri);
					_logger.LogUserErrorMessage("Unable to update document permissions: "+destination_uri);
					doc_uploaded=true; //We need to delete the document if we had already uploaded
				}
			}
			if (result)
			{
				_logger.LogInfoNormal("ISharePointProxy.UploadNewDocument: Updating document metadata");
				result=UpdateDocumentMetadata(document_info, content_type, document_fields);
				if (!result)
				{
					_logger.LogWarnNormal("Unable to update document metadata: "+destination_uri);
					_logger.LogUserErrorMessage("Unable to update document metadata: "+destination_uri);
					doc_uploaded=true; //We need to delete the document if we had already uploaded
				}
			}
			//Check In Document
			if ((result) && (doc_already_checkedout))
			{
				_logger.LogInfoNormal("ISharePointProxy.UploadNewDocument: Checking in document");
				string error_message="";
				// New documents are checked in with an empty comment. A failure is ignored unless
				// abort_if_checkin_fails is set, and in that case the file is deleted.
				if ((!Interface.CheckInDocument(destination_uri, "", out error_message)) && (abort_if_checkin_fails))
				{
					_logger.LogUserErrorMessage("Unable to checkin document - "+error_message);
					doc_uploaded=true; //We need to delete the document if we had already uploaded
					result=false;
				}
			}
			if ((!result) && (doc_uploaded))
			{
				_logger.LogWarnSevere("Deleting uploaded document due to previous error.");
				// The result of the delete is not checked. The method returns false either way.
				Interface.DeleteDocument(library_id, destination_uri);
			}
			return result;
		}
        #endregion
        


        #region SharePoint.Connectors.SP2010.Workflow.Workflow

        /// <summary>
        /// Builds the SOAP client for the site's workflow.asmx and gives it both network
        /// credentials and the claims cookies. The URL comes from the resolved site, not from the
        /// page.
        /// </summary>
        private Connectors.SP2010.Workflow.Workflow CreateWorkflowService(WebUrl weburl)
		{
			return new Connectors.SP2010.Workflow.Workflow
			{
				PreAuthenticate = true,
				Credentials = SPHelper.CreateNetworkCredential(_connectionOptions, _logger),
				CookieContainer = _connectionOptions.ClaimsAuthenticationCookies,
				Url = weburl.SiteUrl + "/_vti_bin/workflow.asmx"
			};
		}

		/// <summary>
		/// GetClientContext is called only to resolve the URL into site and library parts; the
		/// templates come from the SOAP service. The first FileUrl segment names the library, so
		/// site '/sites/x' with 'Docs/A/a.docx' queries '/sites/x/Docs/'. Templates are returned in
		/// the order of the response. Any failure is logged and the method returns the templates
		/// collected so far, possibly none.
		/// </summary>
		public WorkflowTemplate[] GetLibraryWorkflowTemplates(string url)
		{
			WorkflowTemplate[] workflow_templates = new WorkflowTemplate[] { };
			try
			{
				WebUrl weburl = null;
				using (GetClientContext(url,out weburl))
				{
					var web_service = CreateWorkflowService(weburl);
					var library_url = weburl.FileUrl.Split(new char[] { '/' })[0];
					var site_url = SPHelper.UrlJoin(weburl.SiteUrl, library_url);
					site_url = site_url.TrimEnd(new char[] { '/' }) + "/";
					_logger.LogInfoNormal("Getting workflow templates for item: " + site_url);
					XmlNode templates = web_service.GetTemplatesForItem(site_url);
					_logger.LogInfoDetail("Parsing template XmlNode to XElement");
					// Element names are built with the response's default namespace, because
					// unqualified names would not match namespaced elements.
					var template_element = XElement.Parse(templates.OuterXml);
					XNamespace ns = template_element.GetDefaultNamespace();
					var workflow_templates_name = XName.Get("WorkflowTemplates", ns.NamespaceName);
					var workflow_templates_element = template_element.Element(workflow_templates_name);
					foreach (var workflow_template_element in workflow_templates_element.Elements())
					{
						WorkflowTemplate template = new WorkflowTemplate();
						template.Name = workflow_template_element.Attribute("Name").Value;
						template.Description = workflow_template_element.Attribute("Description").Value;
						var workflow_template_id_set_name = XName.Get("WorkflowTemplateIdSet", ns.NamespaceName);
						var workflow_template_id_set_element = workflow_template_element.Element(workflow_template_id_set_name);
						template.TemplateId = new Guid(workflow_template_id_set_element.Attribute("TemplateId").Value);
						template.BaseId = new Guid(workflow_template_id_set_element.Attribute("BaseId").Value);
						// The array grows by one for each template, and every resize copies the
						// entries already collected.
						Array.Resize(ref workflow_templates,workflow_templates.Length+1);
						workflow_templates[workflow_templates.GetUpperBound(0)] = template;
					}
				}
			}
			catch (Exception ex)
			{
				_logger.LogException(ex);
			}
			return workflow_templates;
		}

		/// <summary>
		/// Finds the template whose Name matches template_name ignoring case among those offered
		/// for the document; if several match, the last one wins. Its AssociationData text is
		/// parsed into an AssociationData element and passed to StartWorkflow. The method returns
		/// false when no name matches or on any error.
		/// </summary>
		public bool StartWorkflow(string document_url, string template_name)
		{
			try
			{
				WebUrl webUrl = null;
				using (GetClientContext(document_url, out webUrl))
				{
					var web_service = CreateWorkflowService(webUrl);
					_logger.LogInfoNormal("Getting workflow templates for item: " + document_url);
					XmlNode templates = web_service.GetTemplatesForItem(document_url);
					_logger.LogInfoDetail("Parsing template XmlNode to XElement");
					var template_element = XElement.Parse(templates.OuterXml);
					XNamespace ns = template_element.GetDefaultNamespace();
					var workflow_templates_name = XName.Get("WorkflowTemplates", ns.NamespaceName);
					var workflow_templates_element = template_element.Element(workflow_templates_name);

					// Guid.Empty stands for 'no template found' once the loop ends.
					Guid template_id = Guid.Empty;
					string association_data = null;

					foreach (var workflow_template_element in workflow_templates_element.Elements())
					{
						if (string.Compare(workflow_template_element.Attribute("Name").Value, template_name, true) == 0)
						{
							var workflow_template_id_set_name = XName.Get("WorkflowTemplateIdSet", ns.NamespaceName);
							var workflow_template_id_set_element = workflow_template_element.Element(workflow_template_id_set_name);
							template_id = new Guid(workflow_template_id_set_element.Attribute("TemplateId").Value);

							var association_data_name = XName.Get("AssociationData", ns.NamespaceName);
							var association_data_value_element = workflow_template_element.Element(association_data_name);
							association_data = association_data_value_element.Value;
						}
					}
					if (template_id == Guid.Empty)
					{
						_logger.LogWarnSevere("Unable to find specified template name");
						return false;
					}
					var association_data_node = new XmlDocument().CreateNode(XmlNodeType.Element, "AssociationData", "");
					// InnerXml parses the stored text as markup, so text that is not well-formed
					// XML throws and the call returns false.
					association_data_node.InnerXml = association_data;
					_logger.LogInfoNormal(string.Format("Starting workflow '{0}' on document {1}", template_name, document_url));
					web_service.StartWorkflow(document_url, template_id, association_data_node);
				}
				return true;
			}
			catch (Exception ex)
			{
				_logger.LogException(ex);
				return false;
			}
		}

		#endregion
		


		#region SharePoint.Interfaces.ISharePointProxy.FormatDateTimeString

		/// <summary>
		/// Parses with the current culture and writes the value back in the sortable 's' pattern. A
		/// value ending in 'Z' is converted to local time first, and a value without an offset
		/// keeps its clock time. The 's' output carries no zone suffix. Text that cannot be parsed
		/// returns false with formatted_value null.
		/// </summary>
		bool ISharePointProxy.FormatDateTimeString(string date_time_string, out string formatted_value)
		{
			bool result=false;
			formatted_value=null;
			try
			{
				//SharePoint 2003 Date Format: "2003-06-15T14:32:11Z"
				//SharePoint 2010 Date Format: "2011-08-03T23:30:29"
				DateTime result_date=DateTime.Parse(date_time_string);
				formatted_value=result_date.ToString("s");
				result=true;
			}
			catch(Exception ex)
			{
				_logger.LogWarnSevere("FormatDateTimeValue Ex: "+ex.Message);
				result=false;
			}
			return result;
		}

		#endregion



		#region Helpers

		//Return all sub-sites
		private SPNode[] GetSubSites(ClientContext client_context)
		{
			try
			{
				WebCollection sites=client_context.Web.GetSubwebsForCurrentUser(new SubwebQuery());
				client_context.Load(sites);
				client_context.ExecuteQuery();
				int site_count=(sites!=null)? sites.Count : 0;
				SPNode[] sp_sites=new SPNode[site_count];
				for(int i=0;i<site_count;i++)
				{
					sp_sites[i]=new SPNode();
					sp_sites[i].ID=sites[i].Id.ToString();
					sp_sites[i].Name=sites[i].Title;
					sp_sites[i].ServerRelativeURL=sites[i].ServerRelativeUrl;
					sp_sites[i].URL=GetNodeURL(client_context, sp_sites[i].ServerRelativeURL);
				}
				return sp_sites;
			}
			catch(Exception ex)
			{
				_logger.LogWarnNormal("ISharePointProxy.GetSubSites: "+ex.Message);
				return null;
			}
		}

		//Return all libraries
		private SPNode[] GetLibraries(ClientContext client_context)
		{
			try
			{
				List<SPNode> libraries=new List<SPNode>();
				IEnumerable<List> lists=client_context.LoadQuery(client_context.Web.Lists.Where(list => list.BaseType==BaseType.DocumentLibrary && !list.IsApplicationList && !list.IsCatalog && !list.Hidden).IncludeWithDefaultProperties(item=>item.RootFolder));
				client_context.ExecuteQuery();
				foreach(var list in lists)
				{
					var library=new SPNode();
					library.ID=list.Id.ToString();
					library.Name=list.Title;
					library.ServerRelativeURL=list.RootFolder.ServerRelativeUrl;
					library.URL=GetNodeURL(client_context, library.ServerRelativeURL);
					library.Type=SPNodeType.Library;
					libraries.Add(library);
				}
				return libraries.ToArray();
			}
			catch(Exception ex)
			{
				_logger.LogException(ex);
				return null;
			}
		}

		//Return the sub-folders, and the files when asked, of the folder at weburl.FileUrl
		private SPNode[] GetSubFolders(ClientContext client_context, WebUrl weburl, bool include_files)
		{
			try
			{
				string folder_url=SPHelper.UrlJoin(client_context.Web.ServerRelativeUrl, weburl.FileUrl);
				// The leading '/' is added again after trimming, so the path is server-relative
				// whatever slashes UrlJoin left at either end.
				Folder folder=client_context.Web.GetFolderByServerRelativeUrl("/"+folder_url.Trim(new char[]{'/'}));
				client_context.Load(folder.Folders);
				if (include_files)
					client_context.Load(folder.Files);
				client_context.ExecuteQuery();
				List<SPNode> nodes=new List<SPNode>();
				foreach(Folder sub_folder in folder.Folders)
					nodes.Add(new SPNode{Name=sub_folder.Name, ServerRelativeURL=sub_folder.ServerRelativeUrl, URL=GetNodeURL(client_context, sub_folder.ServerRelativeUrl), Type=SPNodeType.Folder});
				if (include_files)
				{
					foreach(Microsoft.SharePoint.Client.File file in folder.Files)
						nodes.Add(new SPNode{Name=file.Name, ServerRelativeURL=file.ServerRelativeUrl, URL=GetNodeURL(client_context, file.ServerRelativeUrl), Type=SPNodeType.File});
				}
				return nodes.ToArray();
			}
			catch(Exception ex)
			{
				_logger.LogWarnNormal("ISharePointProxy.GetSubFolders: "+ex.Message);
				return null;
			}
		}

		//Get List / DocLibrary from the Web
		private List GetListFromWebByRootFolder(ClientContext client_context, string root_folder_url)
		{
			try
			{
				string web_url=client_context.Web.ServerRelativeUrl.TrimEnd(new char[]{'/'});
				string list_server_relative_url=web_url+"/"+root_folder_url.Trim(new char[]{'/'});
				var lists=client_context.LoadQuery(client_context.Web.Lists.Where(list => list.BaseType==BaseType.DocumentLibrary && !list.IsApplicationList && !list.IsCatalog && !list.Hidden).IncludeWithDefaultProperties(item=>item.RootFolder));
				client_context.ExecuteQuery();
				_logger.LogInfoNormal("Searching for list: {0}", list_server_relative_url);
				return lists.First(list => list.RootFolder.ServerRelativeUrl.Equals(list_server_relative_url, StringComparison.CurrentCultureIgnoreCase));
			}
			catch (Exception ex)
			{
				throw new Exception(string.Format("Unable to find list with root folder: {0}", root_folder_url),ex);
			}
		}

		//Get just the URL up to the server name
		private string GetServiceHostUri()
		{
			try
			{
				var uri=new Uri(_connectionOptions.Host.TrimEnd(new char[]{'/'}));
				string result=uri.AbsoluteUri;
				return result.Substring(0,result.Length-uri.PathAndQuery.Length);
			}
			catch(Exception ex)
			{
				_logger.LogWarnNormal("GetServiceHostUri Ex: "+ex.Message);
			}
			return _connectionOptions.Host;
		}

		//Get the full URL including the server for this node
		private string GetNodeURL(ClientContext client_context, string relative_path)
		{
			//Return root path and file path
			return SPHelper.UrlJoin(GetServiceHostUri(),relative_path);
		}
		#endregion
	}
}
