/*
 * Console demonstration of the whole setup. It first fills CContext with a database, the data
 * settings and the four controllers, then saves one company, one domain, two users, a group
 * holding both users, an employee directory and an application record. It then grants the group
 * access to the directory and Alice access to the application, and prints the users of the
 * directory, Bob's directories and the licences report. The order matters: the controllers read
 * CContext and the stored documents, so both must be in place before any authorization call is
 * made.
 */
using System;
using System.IO;
using SELDAREX_Constants;
using SELDAREX_Context;
using SELDAREX_Database;
using Stubs;

namespace SolraTo.Example
{
    public class CProgram
    {
        public static void Main()
        {
            //===============================================================================================
            // THE HOST SERVER'S PART
            //===============================================================================================

            CContext.Database = new CDatabase();
            // Only the path is set here; this code does not create the folder.
            CContext.DataPath = Path.Combine(Path.GetTempPath(), "SolraTo.Example");
            CContext.DataURL = "http://localhost/data";
            CContext.Variant = "Example";
            CContext.Controllers.Update = new CUpdateController();
            CContext.Controllers.Admin = new CAdminController();
            CContext.Controllers.Security = new CSecurityController();
            // All four slots are filled before use because CContext.Controllers starts with them
            // null.
            CContext.Controllers.Authorizations = new CAuthorizationsController();

            CContext.Database.Save(new CCompany { Guid = "company", Name = "Acme" });
            CContext.Database.Save(new CDomain { Guid = "domain", Name = "acme.example", CompanyGuid = "company" });
            CContext.Database.Save(new CContact { Guid = "alice", IsUser = true, PersonGuid = "person-alice", Firstname = "Alice", Lastname = "Martin" });
            CContext.Database.Save(new CContact { Guid = "bob", IsUser = true, PersonGuid = "person-bob", Firstname = "Bob", Lastname = "Durand" });
            // The collection initializer appends to the list CGroup already creates, giving Sales
            // the two members alice and bob.
            CContext.Database.Save(new CGroup { Guid = "sales", Name = "Sales", UsersGuids = { "alice", "bob" } });
            CContext.Database.Save(new CDirectory { Guid = "directory", DomainGuid = "domain", Type = EDirectoryType.eEmployee, ServerType = EDirectoryServerType.eADS });
            // The application's Guid is the OMK constant, so the authorization below that names
            // CSeldarexApplicationsGuids.OMK points at this record, and Parse maps that guid back
            // to "OMK".
            CContext.Database.Save(new CApplication { Guid = CSeldarexApplicationsGuids.OMK, Name = "Omnikey", ShortName = "OMK" });

            //===============================================================================================
            // THE AUTHORIZATIONS CONTROLLER
            //===============================================================================================

            var authorizations = CContext.Controllers.Authorizations;
            // Bob gets no authorization row of his own; the only row linking him to the directory
            // is this one for the sales group, which lists him as a member.
            CResult result = authorizations.AddAuthorizations(new[] { new CAuthorization {
                GuidWho = "sales", GuidWhoType = EGuidType.eGroup, GuidWhoDomainGuid = "domain",
                GuidWhat = "directory", GuidWhatType = EGuidType.eDirectory, GuidWhatDomainGuid = "domain" } });
            // A null ErrorMessage means success, so "added" is printed; otherwise the failure text
            // is printed instead.
            Console.WriteLine("Sales on the directory: " + (result.ErrorMessage ?? "added"));

            result = authorizations.AddAuthorizations(new[] { new CAuthorization {
                GuidWho = "alice", GuidWhoType = EGuidType.eUser, GuidWhoDomainGuid = "domain",
                GuidWhat = CSeldarexApplicationsGuids.OMK, GuidWhatType = EGuidType.eApplication, GuidWhatDomainGuid = "domain" } });
            Console.WriteLine("Alice on OMK: " + (result.ErrorMessage ?? "added"));

            // string.Join over an empty array yields an empty string, so no authorized users
            // leaves nothing after the colon.
            Console.WriteLine("Users of the directory: " + string.Join(", ", authorizations.GetAuthorizedUsersGuidsBySomething("directory", EGuidType.eDirectory)));
            Console.WriteLine("Directories of Bob: " + string.Join(", ", authorizations.GetAuthorizedSomethingsGuidsByUser("bob", EGuidType.eDirectory)));
            Console.WriteLine("Licences report: " + authorizations.GenerateLicencesReport());
        }
    }
}
