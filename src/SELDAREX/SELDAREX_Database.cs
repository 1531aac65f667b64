/*
 * Defines the storage contract and the document model. IDatabase exposes one LINQ queryable per
 * document type plus save and batched delete, both reporting failure through CResult.ErrorMessage
 * rather than by throwing; ThrowIfError turns such a result into a CSeldarexException when a
 * caller wants an exception. Every stored type derives from CDocument and is keyed by its Guid
 * string, and documents refer to each other only through guid string fields, such as a domain's
 * CompanyGuid or an authorization's who and what guids. CMiniData is the guid-and-name pair
 * returned by admin and authorization lookups.
 */
using System.Collections.Generic;
using System.Linq;
using SELDAREX_Constants;

namespace SELDAREX_Database
{
    //===============================================================================================
    // DATABASE
    //===============================================================================================

    public interface IDatabase
    {
        /// <summary>
        /// Constrained to CDocument, so only guid-keyed types can be queried; CAdminController
        /// filters these queryables with LINQ.
        /// </summary>
        IQueryable<T> Queryable<T>() where T : CDocument;
        CResult Save<T>(T document) where T : CDocument;
        CResult Delete<T>(string[] guids, int batchSize) where T : CDocument;
    }

    public class CResult
    {
        public string ErrorMessage { get; set; }

        public void ThrowIfError()
        {
            // Null and empty messages both count as success, which is why the example can print
            // ErrorMessage ?? "added" to mean success.
            if (!string.IsNullOrEmpty(ErrorMessage)) throw new CSeldarexException(ErrorMessage);
        }
    }

    public class CMiniData
    {
        public string Guid { get; set; }
        public string Name { get; set; }
    }

    //===============================================================================================
    // DOCUMENTS
    //===============================================================================================

    public abstract class CDocument
    {
        public string Guid { get; set; }
    }

    /// <summary>
    /// One row links a "who" to a "what", each with its own EGuidType and domain guid; the example
    /// uses a group or user as the who and a directory or application as the what.
    /// </summary>
    public class CAuthorization : CDocument
    {
        public string GuidWho { get; set; }
        public EGuidType GuidWhoType { get; set; }
        public string GuidWhoDomainGuid { get; set; }
        public string GuidWhat { get; set; }
        public EGuidType GuidWhatType { get; set; }
        public string GuidWhatDomainGuid { get; set; }
    }

    public class CContact : CDocument
    {
        public bool IsUser { get; set; }
        public string PersonGuid { get; set; }
        public string Firstname { get; set; }
        public string Lastname { get; set; }
        /// <summary>
        /// Devices and DirectoryInfos start non-null, but Presences is left null, so code reading
        /// Presences has to handle null.
        /// </summary>
        public List<CDevice> Devices { get; set; } = new List<CDevice>();
        public CDirectoryInfos DirectoryInfos { get; set; } = new CDirectoryInfos();
        public List<CPresence> Presences { get; set; }
    }

    public class CDevice : CDocument
    {
    }

    public class CDirectoryInfos
    {
        public string DirectoryGuid { get; set; }
    }

    public class CPresence
    {
        public EPresenceType Type { get; set; }
    }

    public class CPersonalContact : CDocument
    {
        public string PersonGuid { get; set; }
        public List<string> ContactsListsGuids { get; set; }
    }

    public class CContactsList : CDocument
    {
        public string PublicIdentifier { get; set; }
        public string OwnerGuid { get; set; }
    }

    public class CGroup : CDocument
    {
        public string Name { get; set; }
        /// <summary>
        /// Pre-created so that the collection-initializer syntax UsersGuids = { "alice", "bob" } in
        /// CProgram adds to it; without this initializer that syntax would throw
        /// NullReferenceException.
        /// </summary>
        public List<string> UsersGuids { get; set; } = new List<string>();
    }

    public class CApplication : CDocument
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
    }

    public class CCompany : CDocument
    {
        public string Name { get; set; }
    }

    public class CDomain : CDocument
    {
        public string Name { get; set; }
        public string CompanyGuid { get; set; }
    }

    public class CPbxLink : CDocument
    {
        public string DomainGuid { get; set; }
        public EProtocol Protocol { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    public class CBotsGroup : CDocument
    {
        public string DomainGuid { get; set; }
        public string ApplicationGuid { get; set; }
        /// <summary>
        /// Unlike CGroup.UsersGuids, this list is not initialized and stays null until assigned.
        /// </summary>
        public List<string> Devices { get; set; }
    }

    public class CDirectory : CDocument
    {
        public string DomainGuid { get; set; }
        public EDirectoryType Type { get; set; }
        public EDirectoryServerType ServerType { get; set; }
    }

    public class CCollaborationServer : CDocument
    {
        public string DomainGuid { get; set; }
        public EServerType ServerType { get; set; }
    }
}
