/*
 * Defines the shared enumerations used across the program: guid kinds, update topics, directory,
 * server, protocol and presence kinds, and an error code. It also holds a table of application
 * guids with a reverse lookup from guid to constant name, and the exception type that
 * CResult.ThrowIfError raises. The enumerations key stored documents and controller calls, while
 * the guid table ties the application records saved in the database to named constants that code
 * can refer to directly.
 */
using System;
using System.Linq;

namespace SELDAREX_Constants
{
    //===============================================================================================
    // ENUMERATIONS
    //===============================================================================================

    public enum EGuidType { eUser, eGroup, ePerson, eDevice, eEvent, eDirectory, eApplication, ePresence }

    /// <summary>
    /// Topic keys for IUpdateController; CUpdateController keeps one handler list per value, so a
    /// signal on one topic never reaches handlers subscribed to the other.
    /// </summary>
    public enum EUpdateWhat { AUTHORIZED_USERS, AUTHORIZED_SOMETHINGS }

    public enum EDirectoryServerType
    {
        eADS, eLDAPOpenLDAP, eLDAPSysCo, eLDAPGeneric, eLDAPPriority, eOPENGROUPWARE, eMicrosoftExchange,
        eOmnicontact, eOmnipresence, eCSVFile, eSQLDatabase, eMicrosoftAzureAD, eLDAPMidOffice, eGoogleAPI
    }

    public enum EDirectoryType { eUser, ePersonnalDirectory, eEmployee, eDepartment, eShared }

    public enum EServerType { eLyncServer, eSkypeOnline, eFacebookCollaboration, eGoogleHangout, eMicrosoftHosting, eS4B }

    public enum EProtocol { TCP }

    public enum EPresenceType { eCalendar }

    public enum EError { LICENCES_LIMIT_OVERFLOW }

    //===============================================================================================
    // APPLICATIONS
    //===============================================================================================

    public static class CSeldarexApplicationsGuids
    {
        /// <summary>
        /// Each value here is matched by Parse through reflection, so any public field added to
        /// this class becomes a candidate in that lookup as well.
        /// </summary>
        public const string OMK = "07603e8b-67c6-43e9-9f4b-3845bee2d680";
        public const string CAL = "a5c14867-7ae9-4a19-bf38-bc23c8b8dbe6";
        public const string STA = "0a52a26a-ab8c-4861-b7d2-1dad55a00e2c";
        public const string STE = "7c51985e-b737-4750-990a-8ea1ba1bc02c";
        public const string ALT = "2777d9f8-504e-4ca2-a478-782dc4286bda";
        public const string VIP = "58a9985b-5dec-424c-824c-169de3446e71";
        public const string VIS = "13ecdeff-32c1-47b2-bc4f-03cf830ed397";
        public const string CNV = "58861ef5-de24-469d-ab71-75b1e5b0966c";
        public const string RUL = "9cb95964-e38c-4526-8ebc-5331eff3e570";
        public const string REC = "c1141581-4c1e-4c94-9302-bf41e22e436d";
        public const string CNF = "e0be2676-79d1-40e0-a651-b5b3bb281e91";
        public const string TLK = "c89e6688-2151-4d55-a8e9-c6f8cad97e59";
        public const string SRV = "1121331e-c554-4553-9682-216c2683064e";
        public const string RCC = "36740674-021f-40df-9cc5-42ac760cc129";

        // Name of the application's constant ("OMK"), or the guid itself when it is none of them
        public static string Parse(string guid)
        {
            // GetFields() with no binding flags returns the public fields, all of which here are
            // static consts, so GetValue(null) reads them without an instance; the match is
            // OrdinalIgnoreCase, so an upper-cased OMK guid still maps to "OMK", while a null guid
            // matches no field.
            var field = typeof(CSeldarexApplicationsGuids).GetFields().FirstOrDefault(f => string.Equals((string)f.GetValue(null), guid, StringComparison.OrdinalIgnoreCase));
            // A guid that matches no constant comes back unchanged, e.g. Parse("abc") returns
            // "abc", so callers always get a printable string and cannot tell a miss from a hit by
            // nullness.
            return field == null ? guid : field.Name;
        }
    }

    //===============================================================================================
    // EXCEPTIONS
    //===============================================================================================

    public class CSeldarexException : Exception
    {
        /// <summary>
        /// Carries only a message; CResult.ThrowIfError builds it from ErrorMessage.
        /// </summary>
        public CSeldarexException(string message) : base(message)
        {
        }
    }
}
