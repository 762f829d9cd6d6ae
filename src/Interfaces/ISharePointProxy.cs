/*
 * Declares the calls a SharePoint connector plug-in offers its host, from sign-in through browsing
 * sites, libraries, columns and content types to moving, checking and uploading documents. Many
 * calls return a bool for success and hand other results back through ref or out parameters.
 * Column, content type, file and library results come back as the abstract summary types of this
 * namespace.
 */
using PriraTor.PluginUtils.Common;
using System;
using System.Collections.Generic;

namespace SharePoint.Interfaces
{
    /// <summary>
    /// What the host calls on a SharePoint connector plug-in; Initialise runs before any other call.
    /// </summary>
    public interface ISharePointProxy
    {
        bool Initialise(ConnectionOptions connection_options, PluginSettings settings, PluginLogger logger);
        bool CreateFolders(string folder_url);
        /// <summary>
        /// The bool reports success; the local path of the downloaded file comes back through
        /// downloaded_path.
        /// </summary>
        bool DownloadDocument(string document_url, string destination_folder, ref string downloaded_path);
        bool CheckOutDocument(string document_url);
        bool UnCheckOutDocument(string document_url);
        /// <summary>
        /// On failure the reason comes back through error_message, so the caller needn't catch an
        /// exception.
        /// </summary>
        bool CheckInDocument(string document_url, string comment, out string error_message);
        bool DeleteDocument(string doclib_id, string document_url);
        string GetFileRefFromURL(string url);
        SPColumns GetColumns(string page_url);
        SPColumnBase GetColumnById(string page_url, Guid column_id);
        string GetDocumentLibraryID(string site_url, string library_root_folder);
        SPContentTypeBase GetContentType(string page_url, string content_type_id);
        SPContentTypes GetContentTypes(string page_url);
        /// <summary>
        /// Unlike the overload above, this one reports success as a bool and hands the collection
        /// back through content_types.
        /// </summary>
        bool GetContentTypes(string page_url, out SPContentTypes content_types);
        int SharePointVersion(string site_url);
        SPFileBase GetDocumentInfo(string list_id, string document_url);
        SPListBase DocumentLibraryFromURL(string url);
        SPNode[] GetSubNodes(string url, bool include_sites, bool include_files);
        /// <summary>
        /// Names and IDs come back through the two ref lists; the bool reports success.
        /// </summary>
        bool GetFieldValuesFromList(string site_url, string list_id, string field_name, ref List<string> item_names, ref List<string> item_ids);
        /// <summary>
        /// get_users and get_groups choose which kinds of entry are read back into the two ref
        /// lists.
        /// </summary>
        bool GetFieldValuesFromUserInfoList(string site_url, bool get_users, bool get_groups, string user_group, ref List<string> item_names, ref List<string> item_ids);
        bool DocumentFolderExists(string url);
        bool DocumentLibraryExists(string url);
        DocumentInfo GetDocumentMetaInfo(string documentUrl);
        bool CreateDocumentSet(string document_set_url, string content_type);
        WebUrl WebUrlFromPageUrl(string page_url);
        /// <summary>
        /// upload_method decides what happens when a document already exists at destination_uri: a
        /// new version, or a replacement.
        /// </summary>
        bool UploadDocument(string document_path, string destination_uri, string library_id, string content_type, string comments, List<MetadataField> document_fields, DocumentPermission[] document_permissions, bool abort_if_checkin_fails, DocumentUploadMethods upload_method);
        bool FormatDateTimeString(string date_time_string, out string formatted_value);
    }
}
