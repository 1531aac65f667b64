/*
 * Tests CAuthorizationsController against the in-memory CDatabase and the stub controllers, all
 * wired into the static CContext. xUnit runs the constructor before each test, so every test
 * starts from a fresh context. That context holds a new database, a random temporary data folder,
 * the "Test" variant and new controllers, and it is seeded with two users, one non-user contact
 * and two groups. The helpers build authorizations in domain "d1" by default, and can save them
 * straight to the database without going through the controller. Each test then checks one side of
 * the controller: lookups in both directions, caching, presence filtering, application and
 * call-log checks, adding and removing, and the licences report file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SELDAREX_Constants;
using SELDAREX_Context;
using SELDAREX_Database;
using SolraTo;
using Stubs;
using Xunit;

// CContext is static: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolraTo.Tests
{
    /// <summary>
    /// Each test sets up its own authorizations and extra documents on top of the constructor's
    /// seed, then asserts on the controller's answers.
    /// </summary>
    public class CAuthorizationsControllerTests
    {
        /// <summary>
        /// The same instance is registered as CContext.Controllers.Authorizations, so the tests
        /// call the controller that the rest of the context sees.
        /// </summary>
        private CAuthorizationsController _controller;

        public CAuthorizationsControllerTests()
        {
            // A new database per test keeps documents saved by an earlier test out of this one,
            // since CContext is static and outlives test instances.
            CContext.Database = new CDatabase();
            // A random folder under the temp path keeps each run's report files apart;
            // GenerateLicencesReport writes into its LicencesReports subfolder.
            CContext.DataPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The report test expects the returned link to start with this URL followed by
            // "/LicencesReports/".
            CContext.DataURL = "http://localhost/data";
            // The variant shows up as the third column of each licences report row.
            CContext.Variant = "Test";
            CContext.Controllers.Update = new CUpdateController();
            CContext.Controllers.Admin = new CAdminController();
            // This stub refuses every addition to an application, which is what makes
            // AddAuthorizations fail with LICENCES_LIMIT_OVERFLOW in the adding test.
            CContext.Controllers.Security = new CSecurityController();
            CContext.Controllers.Authorizations = _controller = new CAuthorizationsController();

            // Ann Lee's first and last names are what the mini data test expects back as "Ann
            // Lee".
            CContext.Database.Save(new CContact { Guid = "u1", IsUser = true, PersonGuid = "p1", Firstname = "Ann", Lastname = "Lee" });
            // u2's own directory "dirOwn" comes back among u2's directories even though no
            // authorization names it, and device "dev2" is shared with contact c3.
            CContext.Database.Save(new CContact { Guid = "u2", IsUser = true, PersonGuid = "p2", DirectoryInfos = { DirectoryGuid = "dirOwn" }, Devices = { new CDevice { Guid = "dev2" } } });
            // c3 is not a user, so although it also holds dev2, the device lookup returns only u2.
            CContext.Database.Save(new CContact { Guid = "c3", PersonGuid = "p3", Devices = { new CDevice { Guid = "dev2" } } });
            // g1 holds u2 and g2 holds u1; the group-based expectations below follow from these
            // memberships.
            CContext.Database.Save(new CGroup { Guid = "g1", Name = "Sales", UsersGuids = { "u2" } });
            CContext.Database.Save(new CGroup { Guid = "g2", Name = "Support", UsersGuids = { "u1" } });
        }

        //===============================================================================================
        // HELPERS
        //===============================================================================================

        private static CAuthorization authorization(string who, EGuidType whoType, string what, EGuidType whatType, string domain = "d1")
        {
            // The same domain is used for both the who side and the what side, so a single
            // argument moves the whole authorization into another domain.
            return new CAuthorization { GuidWho = who, GuidWhoType = whoType, GuidWhoDomainGuid = domain, GuidWhat = what, GuidWhatType = whatType, GuidWhatDomainGuid = domain };
        }

        private static CAuthorization authorize(string who, EGuidType whoType, string what, EGuidType whatType, string domain = "d1")
        {
            // This saves directly to the database and bypasses AddAuthorizations, so the
            // controller's caches are not told; the cache test relies on that to see stale
            // answers.
            CAuthorization saved = authorization(who, whoType, what, whatType, domain);
            CContext.Database.Save(saved);
            return saved;
        }

        private static string[] sorted(IEnumerable<string> guids)
        {
            // Sorting makes the assertions independent of the order in which the controller or the
            // database returns guids.
            return guids.OrderBy(g => g).ToArray();
        }

        private static string[] storedGuids()
        {
            // Save gives each authorization a new Guid when it has none, so these are the
            // generated keys of every stored authorization.
            return sorted(CContext.Database.Queryable<CAuthorization>().Select(a => a.Guid));
        }

        //===============================================================================================
        // USERS OF SOMETHING
        //===============================================================================================

        [Fact]
        public void UsersOfSomething_DirectThroughGroupOwnersOfDeviceAndEventSubscribers()
        {
            // dir1 reaches u1 directly and reaches u2 through g1, so the expected result is u1 and
            // u2.
            authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            authorize("g1", EGuidType.eGroup, "dir1", EGuidType.eDirectory);
            // Person p3, who is contact c3, subscribes to list1 by Guid and to list2 by its public
            // identifier "pub2". The owners of those lists, u2 and u1, are therefore expected with
            // c3 itself as event subscribers of c3.
            CContext.Database.Save(new CPersonalContact { PersonGuid = "p3", ContactsListsGuids = new List<string> { "list1", "pub2" } });
            CContext.Database.Save(new CContactsList { Guid = "list1", OwnerGuid = "u2" });
            CContext.Database.Save(new CContactsList { Guid = "list2", PublicIdentifier = "pub2", OwnerGuid = "u1" });

            Assert.Equal(new[] { "u1", "u2" }, sorted(_controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory)));
            Assert.Equal(new[] { "u2" }, _controller.GetAuthorizedUsersGuidsBySomething("dev2", EGuidType.eDevice));
            Assert.Equal(new[] { "c3", "u1", "u2" }, sorted(_controller.GetAuthorizedUsersGuidsBySomething("c3", EGuidType.eEvent)));
        }

        [Fact]
        public void UsersOfSomethingInDomain_LeavesOtherDomainsOut()
        {
            authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            authorize("u2", EGuidType.eUser, "dir1", EGuidType.eDirectory, "d2");

            // The domain comes first in this overload; u2's authorization lives in d2, so only u1
            // remains for d1.
            Assert.Equal(new[] { "u1" }, _controller.GetAuthorizedUsersGuidsBySomething("d1", "dir1", EGuidType.eDirectory));
        }

        [Fact]
        public void UsersOfPerson_AreGroupAuthorizationsCrossedWithEventSubscribers()
        {
            // An ePerson authorization whose target is group g1 covers g1's members, here u2.
            authorize("u1", EGuidType.eUser, "g1", EGuidType.ePerson);
            authorize("u3", EGuidType.eUser, "g1", EGuidType.ePerson);
            CContext.Database.Save(new CPersonalContact { PersonGuid = "p2", ContactsListsGuids = new List<string> { "list1" } });
            CContext.Database.Save(new CContactsList { Guid = "list1", OwnerGuid = "u1" });

            // u1 and u3 both hold the group authorization, but only u1 owns a list that p2
            // subscribes to, so u3 drops out and u2 counts for itself.
            Assert.Equal(new[] { "u1", "u2" }, sorted(_controller.GetAuthorizedUsersGuidsBySomething("u2", EGuidType.ePerson)));
            // Neither authorization is in d2, so only u2 itself is left.
            Assert.Equal(new[] { "u2" }, _controller.GetAuthorizedUsersGuidsBySomething("d2", "u2", EGuidType.ePerson));
        }

        //===============================================================================================
        // SOMETHINGS OF USER
        //===============================================================================================

        [Fact]
        public void SomethingsOfUser_ThroughUserAndGroups()
        {
            authorize("u2", EGuidType.eUser, "app1", EGuidType.eApplication);
            authorize("g1", EGuidType.eGroup, "app2", EGuidType.eApplication);
            authorize("g2", EGuidType.eGroup, "app3", EGuidType.eApplication);
            authorize("g1", EGuidType.eGroup, "dir1", EGuidType.eDirectory);
            authorize("u1", EGuidType.eUser, "g1", EGuidType.ePerson);

            // u2 gets app1 directly and app2 through g1; app3 is given only to g2, which u2 is not
            // in.
            Assert.Equal(new[] { "app1", "app2" }, sorted(_controller.GetAuthorizedSomethingsGuidsByUser("u2", EGuidType.eApplication)));
            Assert.Equal(new[] { "dir1", "dirOwn" }, sorted(_controller.GetAuthorizedSomethingsGuidsByUser("u2", EGuidType.eDirectory)));
            // u1's authorization on group g1 expands to its member u2, and u1 is counted for
            // itself.
            Assert.Equal(new[] { "u1", "u2" }, sorted(_controller.GetAuthorizedSomethingsGuidsByUser("u1", EGuidType.ePerson)));
        }

        //===============================================================================================
        // CACHES
        //===============================================================================================

        [Fact]
        public void Caches_KeepAnswersUntilCleared()
        {
            authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            Assert.Equal(new[] { "u1" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
            Assert.Empty(_controller.GetAuthorizedUsersGuidsBySomething("dir2", EGuidType.eDirectory));
            CAuthorization second = authorize("u2", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            authorize("u2", EGuidType.eUser, "dir2", EGuidType.eDirectory);
            // The two authorizations saved in between bypass the controller, so the cached answer
            // for dir1 still holds only u1.
            Assert.Equal(new[] { "u1" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
            _controller.ClearAuthorizedUsersCache(EGuidType.eDirectory, "dir1");
            Assert.Equal(new[] { "u1", "u2" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
            Assert.Empty(_controller.GetAuthorizedUsersGuidsBySomething("dir2", EGuidType.eDirectory));
            // Deleting from the database directly leaves the cached dir1 answer holding u2 until
            // the array form of the clear is called.
            CContext.Database.Delete<CAuthorization>(new[] { second.Guid }, 1);
            Assert.Equal(new[] { "u1", "u2" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
            _controller.ClearAuthorizedUsersCache(EGuidType.eDirectory, new[] { "dir1" });
            Assert.Equal(new[] { "u1" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));

            Assert.Equal(new[] { "dir1" }, _controller.GetAuthorizedSomethingsGuidsByUser("u1", EGuidType.eDirectory));
            authorize("u1", EGuidType.eUser, "dir2", EGuidType.eDirectory);
            // The user-side cache still answers dir1 after dir2 was saved, while passing false on
            // the next line reads past the cache.
            Assert.Equal(new[] { "dir1" }, _controller.GetAuthorizedSomethingsGuidsByUser("u1", EGuidType.eDirectory));
            Assert.Equal(new[] { "dir1", "dir2" }, sorted(_controller.GetAuthorizedSomethingsGuidsByUser("u1", EGuidType.eDirectory, false)));
            authorize("u1", EGuidType.eUser, "dir3", EGuidType.eDirectory);
            // ClearAuthorizationsCache empties the user-side cache, so dir3 appears together with
            // dir1 and dir2.
            _controller.ClearAuthorizationsCache();
            Assert.Equal(new[] { "dir1", "dir2", "dir3" }, sorted(_controller.GetAuthorizedSomethingsGuidsByUser("u1", EGuidType.eDirectory)));
        }

        //===============================================================================================
        // PRESENCES, APPLICATIONS, CALL LOGS AND MINI DATA
        //===============================================================================================

        [Fact]
        public void DropUnauthorizedPresences_RemovesCalendarsOfContactsNotSeen()
        {
            // u1 sees person g1, which covers u2 but not c3, so only c3's calendar presence is
            // expected to be removed.
            authorize("u1", EGuidType.eUser, "g1", EGuidType.ePerson);
            CContact[] contacts = new[] { "u2", "c3" }.Select(guid => new CContact { Guid = guid, Presences = new List<CPresence> { new CPresence { Type = EPresenceType.eCalendar } } }).ToArray();

            Assert.True(_controller.DropUnauthorizedPresences("u1", contacts));
            Assert.Single(contacts[0].Presences);
            Assert.Empty(contacts[1].Presences);
        }

        [Fact]
        public void IsUserAuthorizedToApplication_ThroughGroup()
        {
            authorize("g1", EGuidType.eGroup, "app1", EGuidType.eApplication);

            // u2 is reached through g1; u1 is only in g2, which holds no authorization on app1.
            Assert.True(_controller.IsUserAuthorizedToApplication("app1", "u2"));
            Assert.False(_controller.IsUserAuthorizedToApplication("app1", "u1"));
        }

        [Fact]
        public void IsUserAuthorizedToCallLog_OnlyForUserWithPresenceAuthorization()
        {
            authorize("u1", EGuidType.eUser, "u2", EGuidType.ePresence);
            authorize("u1", EGuidType.eUser, "c3", EGuidType.ePresence);

            // The check takes a person guid: p2 belongs to u2, which u1 has a presence
            // authorization on. u1 also has one on c3, yet p3 is expected to be refused, and u2,
            // holding no presence authorization at all, is refused for p1.
            Assert.True(_controller.IsUserAuthorizedToCallLog("u1", "p2"));
            Assert.False(_controller.IsUserAuthorizedToCallLog("u1", "p3"));
            Assert.False(_controller.IsUserAuthorizedToCallLog("u2", "p1"));
        }

        [Fact]
        public void GetAuthorizedMiniDataBySomething_NamesUsersAndGroupsOfDomain()
        {
            authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            authorize("g1", EGuidType.eGroup, "dir1", EGuidType.eDirectory);
            authorize("u2", EGuidType.eUser, "dir1", EGuidType.eDirectory, "d2");

            // u2's authorization is in d2 and is left out; the user is named by first and last
            // name, the group by its name, and the order of the result is asserted as returned.
            CMiniData[] miniData = _controller.GetAuthorizedMiniDataBySomething(EGuidType.eDirectory, "dir1", new[] { EGuidType.eUser, EGuidType.eGroup }, "d1");
            Assert.Equal(new[] { "Ann Lee", "Sales" }, miniData.Select(m => m.Name));
        }

        //===============================================================================================
        // ADDING AND REMOVING
        //===============================================================================================

        [Fact]
        public void AddAuthorizations_RefusedOverLicencesAndStoredOnce()
        {
            // One entry in the batch targets the OMK application, which the security stub refuses;
            // the whole batch is then rejected, and even the plain directory authorization is not
            // stored.
            CResult refused = _controller.AddAuthorizations(new[] {
                authorization("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory),
                authorization("u1", EGuidType.eUser, CSeldarexApplicationsGuids.OMK, EGuidType.eApplication) });
            Assert.Equal(EError.LICENCES_LIMIT_OVERFLOW.ToString(), refused.ErrorMessage);
            Assert.Empty(storedGuids());

            // This call caches an empty answer for dir1 before the successful add.
            Assert.Empty(_controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
            // The same authorization appears twice in the batch and is expected to be stored once.
            CResult added = _controller.AddAuthorizations(new[] {
                authorization("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory),
                authorization("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory) });
            Assert.Null(added.ErrorMessage);
            Assert.Single(storedGuids());
            Assert.Equal(new[] { "u1" }, _controller.GetAuthorizedUsersGuidsBySomething("dir1", EGuidType.eDirectory));
        }

        [Fact]
        public void RemoveAndDeleteAuthorizations_TakeAwayOnlyWhatTheyName()
        {
            CAuthorization userOnDir1 = authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            CAuthorization otherOnDir1 = authorize("u2", EGuidType.eUser, "dir1", EGuidType.eDirectory);
            CAuthorization userOnDir2 = authorize("u1", EGuidType.eUser, "dir2", EGuidType.eDirectory);
            CAuthorization groupOnApp = authorize("g1", EGuidType.eGroup, "app1", EGuidType.eApplication);

            // This overload removes only the listed whos on the named target: u1 keeps dir2, and
            // u2 keeps dir1.
            Assert.Null(_controller.RemoveAuthorizations(new[] { "u1" }, "dir1", EGuidType.eDirectory).ErrorMessage);
            Assert.Equal(sorted(new[] { otherOnDir1.Guid, userOnDir2.Guid, groupOnApp.Guid }), storedGuids());
            // This overload removes every authorization on the listed targets, whoever holds it.
            Assert.Null(_controller.RemoveAuthorizations(new[] { "dir2" }, EGuidType.eDirectory).ErrorMessage);
            Assert.Equal(sorted(new[] { otherOnDir1.Guid, groupOnApp.Guid }), storedGuids());
            // Deletion here goes by the authorization's own Guid.
            Assert.Null(_controller.DeleteAuthorizations(new[] { otherOnDir1.Guid }).ErrorMessage);
            Assert.Equal(new[] { groupOnApp.Guid }, storedGuids());
        }

        //===============================================================================================
        // LICENCES REPORT
        //===============================================================================================

        [Fact]
        public void GenerateLicencesReport_WritesOneRowPerDomain()
        {
            CContext.Database.Save(new CCompany { Guid = "cmp1", Name = "Acme" });
            CContext.Database.Save(new CDomain { Guid = "d1", Name = "Main", CompanyGuid = "cmp1" });
            // The PBX link's Ip and Port make up the CSTA column, "localhost:3000".
            CContext.Database.Save(new CPbxLink { DomainGuid = "d1", Protocol = EProtocol.TCP, Ip = "localhost", Port = 3000 });
            CContext.Database.Save(new CApplication { Guid = CSeldarexApplicationsGuids.OMK.ToUpper(), ShortName = "OMK" });
            CContext.Database.Save(new CBotsGroup { DomainGuid = "d1", ApplicationGuid = CSeldarexApplicationsGuids.OMK, Devices = new List<string> { "b1", "b2" } });
            CContext.Database.Save(new CDirectory { Guid = "dir1", DomainGuid = "d1", Type = EDirectoryType.eEmployee, ServerType = EDirectoryServerType.eADS });
            CContext.Database.Save(new CCollaborationServer { DomainGuid = "d1", ServerType = EServerType.eS4B });
            authorize("g1", EGuidType.eGroup, CSeldarexApplicationsGuids.OMK, EGuidType.eApplication);
            authorize("u1", EGuidType.eUser, "dir1", EGuidType.eDirectory);

            // The report lands under DataPath and is returned as a link under DataURL.
            string link = _controller.GenerateLicencesReport();

            Assert.StartsWith("http://localhost/data/LicencesReports/", link);
            // The last segment of the link is the report's file name inside the LicencesReports
            // folder.
            string[] lines = File.ReadAllLines(Path.Combine(CContext.DataPath, "LicencesReports", link.Split('/').Last()));
            Assert.StartsWith("Company;Domain;Variant;CSTA;OMK;", lines[0]);
            Assert.EndsWith(";eS4B_COLLAB", lines[0]);
            // 14 applications (OMK, then CNF at 10), 20 directories (eADS at 14), 6 collaborations (eS4B last)
            string[] counts = Enumerable.Repeat("0", 40).ToArray();
            // OMK is counted as 1 because its only authorization goes to g1, whose single member
            // is u2.
            counts[0] = "1";
            counts[10] = "2";
            // The eADS directory column counts 1 for u1's authorization on dir1.
            counts[14] = "1";
            // The last column counts the single eS4B collaboration server of d1.
            counts[39] = "1";
            Assert.Equal(new[] { lines[0], "Acme;Main;Test;localhost:3000;" + string.Join(";", counts) }, lines);
        }
    }
}
