/*
 * Answers two questions from authorization records, each of which links a who guid (a user or a
 * group) to a what guid of a given type: which users may reach an item, and which items a user may
 * reach. It also adds, removes and reports on those records. Lookup results are kept in two
 * in-memory caches, which are dropped by handlers registered with the update controller, either
 * wholly or, for the users cache, one entry at a time through a "type;guid" parameter. The write
 * methods clear both caches after changing records, so later reads go back to the database. Group
 * authorizations are expanded to member users through the admin controller, and the licences
 * report reuses that expansion to count users per application and directory type for each domain.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using SELDAREX_Constants;
using SELDAREX_Interfaces;
using SELDAREX_Context;
using SELDAREX_Logger;
using SELDAREX_Database;
using System.IO;
using System.Text;

namespace SolraTo
{
    /// <summary>
    /// The two cached read overloads and IsUserAuthorizedToApplication serialize on lock(this).
    /// IsUserAuthorizedToApplication calls a locked read while already holding the lock, which
    /// works because a C# monitor is reentrant for the thread that owns it.
    /// </summary>
    public class CAuthorizationsController : IAuthorizationsController
    {
        //----[ PUBLIC METHODS ]-------------------------------------------------------------------

        //===============================================================================================
        // GUID'S CACHES METHODS
        //===============================================================================================

        private Dictionary<EGuidType, Dictionary<string, string[]>> _authorizedUsersCache = new Dictionary<EGuidType, Dictionary<string, string[]>>();
        /// <summary>
        /// Keyed by user guid, then by the type of item asked for, holding the item guids that
        /// GetAuthorizedSomethingsGuidsByUser found. The field above mirrors it the other way
        /// round: item type, then item guid, holding authorized user guids.
        /// </summary>
        private Dictionary<string, Dictionary<EGuidType, string[]>> _authorizedSomethingsCache = new Dictionary<string, Dictionary<EGuidType, string[]>>();

        /// <summary>
        /// Registering both handlers here ties cache invalidation to the update controller, so a
        /// signal raised through SignalUpdate with either EUpdateWhat value reaches the matching
        /// handler below.
        /// </summary>
        public CAuthorizationsController()
        {
            // AUTHORIZED USERS CACHE
            CContext.Controllers.Update.Subscribe(EUpdateWhat.AUTHORIZED_USERS, clearAuthorizedUsersCache);
            // AUTHORIZED SOMETHINGS CACHE
            CContext.Controllers.Update.Subscribe(EUpdateWhat.AUTHORIZED_SOMETHINGS, clearAuthorizedSomethingCache);
        }

        /// <summary>
        /// The parameter is either empty, which drops the whole users cache, or "type;guid" as
        /// built by ClearAuthorizedUsersCache, which drops one item's entry. Any other non-empty
        /// text without a semicolon leaves the cache untouched.
        /// </summary>
        private void clearAuthorizedUsersCache(string parameter)
        {
            try
            {
                // Null, empty and whitespace all mean a full clear; ClearAuthorizationsCache
                // relies on this when it passes null.
                if (string.IsNullOrWhiteSpace(parameter))
                {
                    _authorizedUsersCache.Clear();
                }
                else if (parameter.Contains(';'))
                {
                    // The type part is the enum name written by the string concatenation in
                    // ClearAuthorizedUsersCache. For "eDevice;abc", type is eDevice and
                    // guidSomething is "abc". An unknown name makes Enum.Parse throw, which is
                    // logged by the catch below and removes nothing.
                    EGuidType type = Enum.Parse<EGuidType>(parameter.Split(';')[0]);
                    // Only the text between the first and second semicolons is used as the guid.
                    string guidSomething = parameter.Split(';')[1];
                    // Remove the right cache
                    if (_authorizedUsersCache.ContainsKey(type) && _authorizedUsersCache[type].ContainsKey(guidSomething))
                    {
                        // Removing only this key leaves the cached users of every other item of
                        // the same type in place.
                        _authorizedUsersCache[type].Remove(guidSomething);
                    }
                }
            }
            catch (Exception ex) {
                // Errors are logged and swallowed, so a bad parameter never propagates back into
                // the update controller's dispatch.
                CLogger.Error(ex);
            }
        }

        /// <summary>
        /// The parameter is ignored: every signal for authorized somethings clears the whole
        /// per-user cache, because one changed authorization can affect any user's list.
        /// </summary>
        private void clearAuthorizedSomethingCache(string dummy)
        {
            _authorizedSomethingsCache.Clear();
        }

        //======================================================================
        // AUTHORIZED ENTITIES
        //======================================================================

        public void ClearAuthorizedUsersCache(EGuidType type, string[] guidsSomethings)
        {
            // A null array is a no-op; each guid gets its own signal rather than one combined
            // message.
            if (guidsSomethings != null)
            {
                foreach (string guid in guidsSomethings)
                {
                    ClearAuthorizedUsersCache(type, guid);
                }
            }
        }

        /// <summary>
        /// The parameter format "type;guid" is the one clearAuthorizedUsersCache splits. The enum
        /// is turned into its name by string concatenation, which Enum.Parse reads back.
        /// </summary>
        public void ClearAuthorizedUsersCache(EGuidType type, string guidSomething)
        {
            // The local entry is not removed here directly; removal happens only when the update
            // controller dispatches this signal to the subscribed handler.
            CContext.Controllers.Update.SignalUpdate(EUpdateWhat.AUTHORIZED_USERS, type + ";" + guidSomething, true);
        }

        /// <summary>
        /// Clears both caches in this instance first, then signals both update kinds without a
        /// parameter. The local clear happens even if the signal later fails and is only logged.
        /// </summary>
        public void ClearAuthorizationsCache()
        {
            try
            {
                // Called directly instead of waiting for the signal, so reads made right after
                // this method returns already miss the cache.
                clearAuthorizedUsersCache(null);
                clearAuthorizedSomethingCache(null);

                CContext.Controllers.Update.SignalUpdate(EUpdateWhat.AUTHORIZED_USERS);
                CContext.Controllers.Update.SignalUpdate(EUpdateWhat.AUTHORIZED_SOMETHINGS);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
            }
        }

        //======================================================================
        // SOMETHINGS OF USER
        //======================================================================

        public string[] GetAuthorizedSomethingsGuidsByUser(string guidUser, EGuidType guidSomethingsType)
        {
            // Default value for flag useCache
            return GetAuthorizedSomethingsGuidsByUser(guidUser, guidSomethingsType, true);
        }

        /// <summary>
        /// Collects the guids of items of the given type that the user may access, directly or
        /// through any of the user's groups. When the type is ePerson, those guids are expanded to
        /// member users. The result is cached per user and type, and null is returned on any error.
        /// On a cache hit the stored array itself is returned, so callers must not modify it.
        /// </summary>
        public string[] GetAuthorizedSomethingsGuidsByUser(string guidUser, EGuidType guidSomethingsType, bool useCache)
        {
            // Reading and writing the cache inside one lock keeps the lookup and the store for a
            // key consistent across threads calling these read methods.
            lock (this)
            {
                try
                {
                    // With useCache false the database is queried and the cache is still
                    // overwritten with the fresh result below, so a forced read also refreshes
                    // later cached reads.
                    if (useCache && _authorizedSomethingsCache.ContainsKey(guidUser) && _authorizedSomethingsCache[guidUser].ContainsKey(guidSomethingsType))
                    {
                        return _authorizedSomethingsCache[guidUser][guidSomethingsType];
                    }

                    // If this returns null, AddRange below throws ArgumentNullException; the catch
                    // then logs it and the method returns null.
                    string[] guidsGroups = CContext.Controllers.Admin.GetGroupsGuidsByUser(guidUser);

                    // The who list is the user plus all of the user's groups, so a group
                    // authorization counts for each member. For example, user U in groups G1 and
                    // G2 gives {U, G1, G2}.
                    List<string> guidsWhos = new List<string>();
                    guidsWhos.Add(guidUser);
                    guidsWhos.AddRange(guidsGroups);
                    // Contains on the in-memory list is applied inside the query's Where, so the
                    // filter is expressed against the database query rather than by loading every
                    // authorization.
                    IQueryable<CAuthorization> getBase = CContext.Database.Queryable<CAuthorization>()
                        .Where(a => guidsWhos.Contains(a.GuidWho) && a.GuidWhatType == guidSomethingsType);

                    // No Distinct here: if the user and one of the user's groups are both
                    // authorized on the same item, that guid appears twice for non-ePerson types.
                    List<string> authorizedGuids = getBase.Select(a => a.GuidWhat).ToList();

                    // A user always sees the directory recorded on their own contact, even without
                    // an authorization record. The guid is added only when present and not already
                    // listed.
                    if (guidSomethingsType == EGuidType.eDirectory)
                    {
                        //also add the directory of the user:
                        IQueryable<CContact> getContact = CContext.Database.Queryable<CContact>().Where(c => c.Guid == guidUser);
                        var directoryGuid = getContact.Select(
                            c => c.DirectoryInfos.DirectoryGuid
                        ).FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(directoryGuid) && !authorizedGuids.Contains(directoryGuid))
                        {
                            authorizedGuids.Add(directoryGuid);
                        }
                    }

                    // For ePerson, each authorized guid is passed to GetUsersGuidsByGroup and the
                    // returned users replace the list. For example, if U's group may see group G3
                    // whose members are A and B, the result is A, B and U.
                    if (guidSomethingsType == EGuidType.ePerson)
                    {
                        List<string> users = new List<string>();

                        foreach (string guid in authorizedGuids)
                        {
                            users.AddRange(CContext.Controllers.Admin.GetUsersGuidsByGroup(guid));
                        }

                        // The user is added to their own ePerson list, so a user is never filtered
                        // out of their own view.
                        users.Add(guidUser);

                        // Distinct removes users that belong to several authorized groups and
                        // removes U if U is also a member.
                        authorizedGuids = users.Distinct().ToList();
                    }

                    // Cache management
                    switch (guidSomethingsType)
                    {
                        default:
                            // The switch has only a default branch, so every type is cached; the
                            // nested dictionary is created on the first lookup for this user.
                            if (!_authorizedSomethingsCache.ContainsKey(guidUser)) _authorizedSomethingsCache.Add(guidUser, new Dictionary<EGuidType, string[]>());
                            // overwrite cache data
                            if (_authorizedSomethingsCache[guidUser].ContainsKey(guidSomethingsType))
                                _authorizedSomethingsCache[guidUser][guidSomethingsType] = authorizedGuids.ToArray();
                            else
                                _authorizedSomethingsCache[guidUser].Add(guidSomethingsType, authorizedGuids.ToArray());
                            break;
                    }

                    // A separate copy is returned on a miss, so the first caller's array is not
                    // the one kept in the cache.
                    return authorizedGuids.ToArray();
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                    // Failures are not cached, so the next call retries the database.
                    return null;
                }
            }
        }


        //======================================================================
        // USERS OF SOMETHING
        //======================================================================

        public string[] GetAuthorizedUsersGuidsBySomething(string guidSomething, EGuidType guidSomethingType)
        {
            // Default value for flag useCache
            return GetAuthorizedUsersGuidsBySomething(guidSomething, guidSomethingType, true);
        }

        /// <summary>
        /// Finds the users who may access one item. How that is decided depends on the item type:
        /// device owners for eDevice, contact-list subscribers for eEvent, and subscribers filtered
        /// by group authorizations for ePerson. Any other type uses authorization records expanded
        /// through groups. The result is cached per type and guid, and on a hit the stored array
        /// itself is returned.
        /// </summary>
        public string[] GetAuthorizedUsersGuidsBySomething(string guidSomething, EGuidType guidSomethingType, bool useCache)
        {
            lock (this)
            {
                try
                {
                    // Read from cache
                    if (useCache && _authorizedUsersCache.ContainsKey(guidSomethingType) && _authorizedUsersCache[guidSomethingType].ContainsKey(guidSomething))
                        return _authorizedUsersCache[guidSomethingType][guidSomething];
                    else
                    {
                        // Every branch fills this list, and the whole list is cached below, so an
                        // item with no authorized users is cached as an empty array and is not
                        // queried again until cleared.
                        List<string> authorizedGuids = new List<string>();

                        switch (guidSomethingType)
                        {
                            // Get users owning the device
                            case EGuidType.eDevice:
                                // Only contacts flagged as users count, and a user qualifies if
                                // any of their devices carries the given guid.
                                IQueryable<CContact> queryableUsers = CContext.Database.Queryable<CContact>().Where(u => u.IsUser == true && u.Devices.Any(d => d.Guid == guidSomething));
                                string[] users = queryableUsers.Select(u => u.Guid).ToArray();

                                authorizedGuids.AddRange(users);
                                break;
                            // Get event subscribers
                            case EGuidType.eEvent:
                                // getEventSubscribers returns null on error; AddRange then throws,
                                // and the outer catch logs the error and returns null without
                                // caching.
                                string[] subscribers = getEventSubscribers(guidSomething);
                                authorizedGuids.AddRange(subscribers);
                                break;
                            // Get all authorized users for groups user
                            case EGuidType.ePerson:
                                // For a person, the person's groups are looked up first;
                                // authorizations whose what guid is one of those groups, with
                                // ePerson type, name the users or groups allowed to see this
                                // person.
                                string[] guidsGroups = CContext.Controllers.Admin.GetGroupsGuidsByUser(guidSomething);

                                // Here GuidWhat holds group guids, not the person guid, so access
                                // to a person is granted through access to any of the person's
                                // groups.
                                IQueryable<CAuthorization> getGroups = CContext.Database.Queryable<CAuthorization>()
                                    .Where(a => guidsGroups.Contains(a.GuidWhat) && a.GuidWhatType == guidSomethingType);

                                CAuthorization[] groupsAuthorizations = getGroups.ToArray();
                                string[] groupsUsers = getUsersGuidsByAuthorizations(groupsAuthorizations);

                                // Get all event subcribers
                                string[] guidsSubscribers = getEventSubscribers(guidSomething);

                                // A user must be both group-authorized and a subscriber. For
                                // example, authorized {A, B, C} and subscribers {B, C, D, P} give
                                // {B, C}.
                                string[] authorizedSubscribers = groupsUsers.Intersect(guidsSubscribers).ToArray();

                                authorizedGuids.AddRange(authorizedSubscribers);
                                // The person is always included in their own list, even when
                                // absent from the intersection.
                                if (!authorizedGuids.Contains(guidSomething)) authorizedGuids.Add(guidSomething);

                                break;
                            // Get all authorized users
                            default:
                                // Generic case: every authorization on this item and type is
                                // expanded to users, with groups replaced by their members.
                                IQueryable<CAuthorization> getAuths = CContext.Database.Queryable<CAuthorization>()
                                    .Where(a => a.GuidWhat == guidSomething
                                    && a.GuidWhatType == guidSomethingType);

                                CAuthorization[] authorizations = getAuths.ToArray();
                                string[] usersIds = getUsersGuidsByAuthorizations(authorizations);

                                authorizedGuids.AddRange(usersIds);

                                break;

                        }

                        // Write in cache
                        if (!_authorizedUsersCache.ContainsKey(guidSomethingType)) _authorizedUsersCache.Add(guidSomethingType, new Dictionary<string, string[]>());
                        // Write in cache
                        if (_authorizedUsersCache[guidSomethingType].ContainsKey(guidSomething))
                            _authorizedUsersCache[guidSomethingType][guidSomething] = authorizedGuids.ToArray();
                        else
                            _authorizedUsersCache[guidSomethingType].Add(guidSomething, authorizedGuids.ToArray());

                        // Return data
                        return authorizedGuids.ToArray();
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Domain-scoped variant of the lookup above. It never reads or writes either cache, so
        /// each call queries the database. The ePerson branch filters on the who domain and the
        /// default branch on the what domain.
        /// </summary>
        public string[] GetAuthorizedUsersGuidsBySomething(string guidDomain, string guidSomething, EGuidType guidSomethingType)
        {
            lock (this)
            {
                try
                {
                    List<string> authorizedGuids = new List<string>();
                    switch (guidSomethingType)
                    {
                        // Get users owning the device
                        case EGuidType.eDevice:
                            IQueryable<CContact> queryableUsers = CContext.Database.Queryable<CContact>().Where(u => u.IsUser == true && u.Devices.Any(d => d.Guid == guidSomething));
                            string[] users = queryableUsers.Select(u => u.Guid).ToArray();

                            authorizedGuids.AddRange(users);
                            break;
                        // Get event subscribers
                        case EGuidType.eEvent:
                            string[] subscribers = getEventSubscribers(guidSomething);
                            authorizedGuids.AddRange(subscribers);
                            break;
                        // Get all authorized users for groups user
                        case EGuidType.ePerson:
                            string[] guidsGroups = CContext.Controllers.Admin.GetGroupsGuidsByUser(guidSomething);

                            // Same group-based rule as the cached overload, restricted to
                            // authorizations whose who side belongs to guidDomain.
                            IQueryable<CAuthorization> getGroups = CContext.Database.Queryable<CAuthorization>()
                                .Where(a => guidsGroups.Contains(a.GuidWhat)
                                && a.GuidWhatType == guidSomethingType
                                && a.GuidWhoDomainGuid == guidDomain);

                            CAuthorization[] groupsAuthorizations = getGroups.ToArray();
                            string[] groupsUsers = getUsersGuidsByAuthorizations(groupsAuthorizations);

                            // Get all event subcribers
                            string[] guidsSubscribers = getEventSubscribers(guidSomething);

                            string[] authorizedSubscribers = groupsUsers.Intersect(guidsSubscribers).ToArray();

                            authorizedGuids.AddRange(authorizedSubscribers);
                            if (!authorizedGuids.Contains(guidSomething)) authorizedGuids.Add(guidSomething);

                            break;
                        // Get all authorized users who have same domain
                        default:
                            // Restricted to authorizations whose what side belongs to guidDomain;
                            // the eDevice and eEvent branches ignore the domain.
                            IQueryable<CAuthorization> getAuths = CContext.Database.Queryable<CAuthorization>()
                                .Where(a => a.GuidWhat == guidSomething
                                && a.GuidWhatType == guidSomethingType
                                && a.GuidWhatDomainGuid == guidDomain);

                            CAuthorization[] authorizations = getAuths.ToArray();
                            string[] usersIds = getUsersGuidsByAuthorizations(authorizations);

                            authorizedGuids.AddRange(usersIds);

                            break;

                    }

                    // Returns null only through the catch; an item with no matches gives an empty
                    // array.
                    return authorizedGuids.ToArray();
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// Turns authorization records into distinct user guids, keeping first-seen order. Users
        /// are taken directly and groups are replaced by their members; other who types are
        /// skipped. A null input gives an empty array, so the result is never null.
        /// </summary>
        private string[] getUsersGuidsByAuthorizations(CAuthorization[] authorizations)
        {
            // Get authorized users for the something
            List<string> userGuids = new List<string>();

            if (authorizations != null)
            {
                foreach (CAuthorization auth in authorizations)
                {
                    // For example, records {U1 as eUser, G as eGroup with members U1 and U2, D as
                    // eDevice} give {U1, U2}.
                    switch (auth.GuidWhoType)
                    {
                        // List.Contains keeps duplicates out in first-seen order, at a cost that
                        // grows with the square of the result size.
                        case EGuidType.eUser:
                            if (!userGuids.Contains(auth.GuidWho)) userGuids.Add(auth.GuidWho);
                            break;
                        // If GetUsersGuidsByGroup returns null, the foreach throws; this method
                        // has no catch, so the exception reaches the caller's handler.
                        case EGuidType.eGroup:
                            // Get user guids data in this GUID
                            string[] guidsGroupUsers = CContext.Controllers.Admin.GetUsersGuidsByGroup(auth.GuidWho);
                            foreach (string guidUser in guidsGroupUsers)
                            {
                                if (!userGuids.Contains(guidUser)) userGuids.Add(guidUser);
                            }
                            break;
                        // Who types other than users and groups grant nothing here.
                        default:
                            break;
                    }
                }
            }

            return userGuids.ToArray();
        }

        //======================================================================
        // NON SENSITIVE PRESENCES
        //======================================================================
        public bool DropUnauthorizedPresences(string guidUser, CContact[] contacts)
        {
            try
            {
                // The ePerson list, built by the cached lookup, holds the users whose calendar
                // presence this user may see, always including the user themself.
                string[] authorizedPresenceUsers = GetAuthorizedSomethingsGuidsByUser(guidUser, EGuidType.ePerson);
                CLogger.Info("guidUser=" + guidUser + ", authorizedPresenceUsers=" + (authorizedPresenceUsers == null ? "null" : authorizedPresenceUsers.Length.ToString()));

                // If the lookup failed and returned null, nothing is removed and the method still
                // returns true.
                if (contacts != null && authorizedPresenceUsers != null)
                {
                    foreach (CContact contact in contacts)
                    {
                        if ((contact != null) &&
                            (!string.IsNullOrWhiteSpace(contact.Guid)) &&
                            (contact.Presences != null))
                        {
                            // Contacts are changed in place; callers see the reduced Presences
                            // lists on the array they passed in.
                            bool containsCalendarPresence = contact.Presences.Exists(p => p.Type == EPresenceType.eCalendar);
                            // Only calendar presences are removed, and only for contacts outside
                            // the allowed list; other presence types stay.
                            if (containsCalendarPresence && !authorizedPresenceUsers.Contains(contact.Guid))
                            {
                                contact.Presences.RemoveAll(p => p.Type == EPresenceType.eCalendar);

                                CLogger.Info("Remove calendar presence of " + contact.Firstname + " " + contact.Lastname);
                            }
                        }
                    }
                }

                // True means the pass completed, not that anything was removed.
                return true;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return false;
            }
        }


        //======================================================================
        // SPECIAL PORTION OF AUTHORIZATIONS (access to api endpoints)
        //======================================================================

        public bool IsUserAuthorizedToApplication(string guidApp, string guidUser)
        {
            // The result starts as true and is set to false when the user is missing from the list
            // or an error occurs.
            bool res = true;
            string guidFound = string.Empty;

            string[] authorizedUsersIds = null;

            lock (this)
            {
                try
                {
                    // The cached lookup is used, so a user added to an application is seen here
                    // only after the users cache for that application is cleared.
                    authorizedUsersIds = GetAuthorizedUsersGuidsBySomething(guidApp, EGuidType.eApplication);

                    // Check guid
                    if (authorizedUsersIds != null)
                    {
                        // A null or whitespace guidUser gives null or whitespace here and is
                        // therefore treated as unauthorized.
                        guidFound = authorizedUsersIds.FirstOrDefault(u => u == guidUser);
                    }

                    // Failing the lookup, which returns null, also ends here, because guidFound
                    // then stays empty.
                    if (string.IsNullOrWhiteSpace(guidFound))
                    {
                        ClTrace.WriteLine("IsUserAuthorizedToApplication() - UnAuthorized: user {0} is not authorized to {1}", guidUser, guidApp);
                        res = false;
                    }
                }
                catch (Exception ex)
                {
                    CLogger.Error(ex);
                    res = false;
                }
            }

            return res;
        }

        // Check if a user are authorized to get call log of another user
        public bool IsUserAuthorizedToCallLog(string guidUserRequester, string guidPerson)
        {
            try
            {
                // The monitored contact is the user-flagged contact attached to the given person
                // guid; only the first match is used.
                IQueryable<CContact> queryable = CContext.Database.Queryable<CContact>().Where(c => c.PersonGuid == guidPerson && c.IsUser);
                string guidMonitored = queryable.Select(c => c.Guid).FirstOrDefault();
                // The requester's ePresence authorizations decide access; the list comes from the
                // per-user cache.
                string[] authorizedGuids = CContext.Controllers.Authorizations.GetAuthorizedSomethingsGuidsByUser(guidUserRequester, EGuidType.ePresence);
                // A missing person, a failed lookup or an unauthorized requester all give false.
                return authorizedGuids != null && guidMonitored != null && authorizedGuids.Contains(guidMonitored);
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return false;
            }
        }



        /// <summary>
        /// Returns display data for the who side of authorizations on one item, limited to the
        /// given who types and to who entries in guidDomain. Results are grouped by who type in the
        /// order of guidWhoTypes.
        /// </summary>
        public CMiniData[] GetAuthorizedMiniDataBySomething(EGuidType guidWhatType, string guidWhat, EGuidType[] guidWhoTypes, string guidDomain)
        {
            try
            {
                List<CMiniData> authorizedMiniData = new List<CMiniData>();
                // All who types are read in one query, then split per type in memory below, so the
                // database is hit once for authorizations.
                CAuthorization[] authorizations = CContext.Database.Queryable<CAuthorization>().Where(
                                    a => a.GuidWhatType == guidWhatType && a.GuidWhat == guidWhat && guidWhoTypes.Contains(a.GuidWhoType) && a.GuidWhoDomainGuid == guidDomain
                                ).ToArray();
                // A type listed twice in guidWhoTypes produces its entries twice; a null array
                // throws and the method returns null.
                foreach (EGuidType guidWhoType in guidWhoTypes)
                {
                    // Duplicated who guids in the records are passed on as they are.
                    string[] guidWhoArray = authorizations.Where(a => a.GuidWhoType == guidWhoType).Select(a => a.GuidWho).ToArray();

                    // If GetMiniData returns null, AddRange throws and the whole call returns
                    // null.
                    CMiniData[] miniData = CContext.Controllers.Admin.GetMiniData(guidWhoType, guidWhoArray);
                    authorizedMiniData.AddRange(miniData);
                }

                return authorizedMiniData.ToArray();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return null;
            }
        }



        /// <summary>
        /// Saves the given records, skipping any whose what, what type, who and who type already
        /// exist in the database. Unless skipped, application records are first checked against
        /// licence limits, and a failed check saves nothing. On success both caches are cleared;
        /// errors end up in ErrorMessage.
        /// </summary>
        public CResult AddAuthorizations(CAuthorization[] authorizations, bool skipLicencesCheck = false)
        {
            CResult result = new CResult();
            try
            {
                // The licence check runs over the whole batch before any record is written, so an
                // overflow for one application blocks the records for every other application too.
                if(!skipLicencesCheck)
                {
                    // Grouping by application guid checks each application once with all its new
                    // who guids. For example, three records for app X and one for app Y give two
                    // checks.
                    var authorizationsByApplication = authorizations.Where(a => a.GuidWhatType == EGuidType.eApplication).GroupBy(a => a.GuidWhat).ToArray();
                    foreach (var applicationAuthorizations in authorizationsByApplication)
                    {
                        string applicationGUID = applicationAuthorizations.Key;
                        string[] userList = applicationAuthorizations.Select(a => a.GuidWho).ToArray();
                        // The who guids are passed whatever their type, so groups are checked as
                        // single entries here.
                        if (!CContext.Controllers.Security.CanAddSomeonesToApplication(userList, applicationGUID))
                        {
                            result.ErrorMessage = EError.LICENCES_LIMIT_OVERFLOW.ToString();
                            CLogger.Error("LICENCES LIMIT OVERFLOW for " + CSeldarexApplicationsGuids.Parse(applicationGUID) + " (" + userList.Length + ")");
                            return result;
                        }
                    }
                }
                // A null authorizations array throws here or above and is reported through
                // ErrorMessage.
                foreach (var authorization in authorizations)
                {
                    // Check if there are multiple authorizations with same guids
                    IQueryable<CAuthorization> queryable = CContext.Database.Queryable<CAuthorization>().Where(
                        a => a.GuidWhat == authorization.GuidWhat
                        && a.GuidWhatType == authorization.GuidWhatType
                        && a.GuidWho == authorization.GuidWho
                        && a.GuidWhoType == authorization.GuidWhoType
                    );
                    // Duplicates are judged on the four guid fields only; other fields of an
                    // existing record are not updated.
                    CAuthorization existingAuthorization = queryable.FirstOrDefault();

                    if (existingAuthorization == null)
                    {
                        CResult saveResult = CContext.Database.Save<CAuthorization>(authorization);
                        // A failed save stops the loop; records saved earlier in this call remain,
                        // and the cache clear below is skipped.
                        saveResult.ThrowIfError();
                    }
                }
                // Runs only after every record has been handled, so readers may see stale cached
                // results while the loop is in progress.
                ClearAuthorizationsCache();
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                CLogger.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes the records that give any of guidsWho access to one item, whatever their who
        /// type. For applications it also calls the security controller after the delete succeeds.
        /// </summary>
        public CResult RemoveAuthorizations(string[] guidsWho, string guidWhat, EGuidType guidWhatType)
        {
            CResult result = new CResult();

            try
            {
                // GuidWhoType is not part of the filter, so a user and a group sharing a guid
                // would both be removed.
                IQueryable<CAuthorization> queryable = CContext.Database.Queryable<CAuthorization>()
                    .Where(a => a.GuidWhatType == guidWhatType && a.GuidWhat == guidWhat && guidsWho.Contains(a.GuidWho));
                string[] deleted = queryable.Select(a => a.Guid).ToArray();

                result = DeleteAuthorizations(deleted);
                result.ThrowIfError();
                // Reached only when the delete succeeded, because ThrowIfError jumps to the catch
                // otherwise.
                if (guidWhatType == EGuidType.eApplication)
                {
                    CContext.Controllers.Security.RemoveSomeonesFromApplication(guidsWho, guidWhat);
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                CLogger.Error(ex);
            }

            return result;
        }

        /// <summary>
        /// Deletes every authorization on any of the given items of one type, whoever holds it; no
        /// security controller call is made, even for applications.
        /// </summary>
        public CResult RemoveAuthorizations(string[] guidsWhat, EGuidType guidWhatType)
        {
            CResult result = new CResult();

            try
            {
                // guidsWhat must be non-null; otherwise the query throws and the error is returned
                // in ErrorMessage.
                string[] deleted = CContext.Database.Queryable<CAuthorization>().Where(
                    a => guidsWhat.Contains(a.GuidWhat) && a.GuidWhatType == guidWhatType
                ).Select(a => a.Guid).ToArray();

                result = DeleteAuthorizations(deleted);
                result.ThrowIfError();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Deletes by record guid and clears both caches. The database result, including any error
        /// it carries, is returned as is for callers to check.
        /// </summary>
        public CResult DeleteAuthorizations(string[] guidsAuthorizations)
        {
            CResult result = new CResult();
            try
            {
                // The second argument is passed through unchanged to the database layer's Delete.
                result = CContext.Database.Delete<CAuthorization>(guidsAuthorizations, 10000);

                // Clear cache
                ClearAuthorizationsCache();
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
                CLogger.Error(ex);
            }

            return result;
        }


        //======================================================================
        // PRIVATE METHODS
        //======================================================================

        private string[] getEventSubscribers(string guidContact)
        {
            try
            {
                // The contact's person guid is looked up first; a missing contact yields null, and
                // the queries below then match personal contacts with a null person guid.
                IQueryable<CContact> queryable = CContext.Database.Queryable<CContact>().Where(c => c.Guid == guidContact);
                // For example, contact C with person P, whose personal contact entries reference
                // lists L1 and L2, gives the owners of L1 and L2, plus C itself.
                string guidPerson = queryable.Select(c => c.PersonGuid).FirstOrDefault();
                // Personal contacts without lists are excluded in the query, so the flattening
                // below never meets a null list.
                IQueryable<CPersonalContact> queryablepc = CContext.Database.Queryable<CPersonalContact>().Where(pc => pc.PersonGuid == guidPerson && pc.ContactsListsGuids != null);
                // ToList runs the query before SelectMany, so the lists are flattened and
                // de-duplicated in memory.
                var guidsContactsLists = queryablepc.Select(pc => pc.ContactsListsGuids).ToList().SelectMany(l => l).Distinct().ToArray();

                // Extract all users with same contact sheet
                List<string> users = CContext.Database.Queryable<CContactsList>().Where(cl => guidsContactsLists.Contains(cl.PublicIdentifier) || guidsContactsLists.Contains(cl.Guid)).Select(cl => cl.OwnerGuid).ToList();
                // The contact itself is always a subscriber, so the result is non-empty whenever
                // no error occurs.
                users.Add(guidContact);

                return users.Distinct().ToArray();
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                // Callers that pass this to AddRange or Intersect throw on null and return null
                // themselves.
                return null;
            }
        }

        /// <summary>
        /// Builds one semicolon-separated row per domain of each company, sorted by company and
        /// domain name. Each row holds user counts per telephony application and per directory
        /// type, and a 0 or 1 flag per collaboration server type. The rows are written to a new
        /// file under the data path, and the matching URL is returned, or null on any error.
        /// </summary>
        public string GenerateLicencesReport()
        {
            try
            {
                // Fourteen applications, in the order of the header and row columns; CNF and CNV
                // are counted from bot groups, the rest from authorizations.
                var telApps = new string[] { CSeldarexApplicationsGuids.OMK, CSeldarexApplicationsGuids.CAL, CSeldarexApplicationsGuids.STA, CSeldarexApplicationsGuids.STE,
                                             CSeldarexApplicationsGuids.ALT, CSeldarexApplicationsGuids.VIP, CSeldarexApplicationsGuids.VIS, CSeldarexApplicationsGuids.CNV,
                                             CSeldarexApplicationsGuids.RUL, CSeldarexApplicationsGuids.REC, CSeldarexApplicationsGuids.CNF, CSeldarexApplicationsGuids.TLK, CSeldarexApplicationsGuids.SRV,
                                             CSeldarexApplicationsGuids.RCC};
                // Twenty server-type and directory-type pairs, each becoming one column; several
                // server types have both an employee and a department column.
                var directoryTypes = new KeyValuePair<EDirectoryServerType, EDirectoryType>[] {
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eADS, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eADS, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPOpenLDAP, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPOpenLDAP, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPSysCo, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPSysCo, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPGeneric, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPGeneric, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPPriority, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPPriority, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eOPENGROUPWARE, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eMicrosoftExchange, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eOmnicontact, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eOmnipresence, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eCSVFile, EDirectoryType.eShared),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eSQLDatabase, EDirectoryType.eShared),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eMicrosoftAzureAD, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eMicrosoftAzureAD, EDirectoryType.eDepartment),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eLDAPMidOffice, EDirectoryType.eEmployee),
                                            new KeyValuePair<EDirectoryServerType, EDirectoryType>(EDirectoryServerType.eGoogleAPI, EDirectoryType.eEmployee)
                                            };
                // Six collaboration server types, each reported as present or absent per domain.
                var collaborationTypes = new EServerType[] { EServerType.eLyncServer, EServerType.eSkypeOnline, EServerType.eFacebookCollaboration, EServerType.eGoogleHangout, EServerType.eMicrosoftHosting, EServerType.eS4B };

                // Only the guid, name and short name are loaded. Guids are lowercased, so the
                // header lookup below matches an application only when the constant is also
                // lowercase.
                var apps = CContext.Database.Queryable<CApplication>().Select(a => new CApplication {
                    Guid = a.Guid.ToLower(),
                    Name = a.Name,
                    ShortName = a.ShortName
                }).ToArray();
                var cmps = CContext.Controllers.Admin.GetCompanies();
                // An application set or company set that cannot be fetched aborts the whole report
                // through the catch, which returns null.
                if (apps == null) throw new CSeldarexException("ErrorFetchingApplications");
                if (cmps == null) throw new CSeldarexException("ErrorFetchingCompanies");

                var csv = new StringBuilder();
                // With 14 applications, 20 directory pairs and 6 collaboration types, each line
                // has 44 columns.
                csv.Append("Company;Domain;Variant;CSTA");

                foreach (var guidApplication in telApps)
                {
                    // A missing application gives a null short name, which concatenation turns
                    // into an empty header cell, so the columns stay aligned.
                    csv.Append(";" + apps.Where(a => a.Guid == guidApplication).Select(a => a.ShortName).FirstOrDefault());
                }
                foreach (var directoryType in directoryTypes)
                {
                    // Employee directories are named by server type alone, for example "eADS", and
                    // others take a suffix, for example "eADS_eDepartment".
                    if (directoryType.Value == EDirectoryType.eEmployee)
                        csv.Append(";" + directoryType.Key);
                    else
                        csv.Append(";" + directoryType.Key + "_" + directoryType.Value);
                }
                foreach (var collaborationType in collaborationTypes)
                {
                    csv.Append(";" + collaborationType + "_COLLAB");
                }
                csv.AppendLine();
                // Companies whose domain lookup returns null produce no rows at all.
                foreach (var cmp in cmps.OrderBy(c => c.Name))
                {
                    #region per domain
                    CDomain[] allDomains = CContext.Controllers.Admin.GetDomainsByCompany(cmp.Guid);
                    if (allDomains != null)
                    {
                        foreach (var dom in allDomains.OrderBy(d => d.Name))
                        {
                            // Semicolons in names are replaced with colons so a name cannot split
                            // into extra columns.
                            var cmpName = cmp.Name.Replace(";", ":");
                            var dmnName = dom.Name.Replace(";", ":");
                            // The first TCP PBX link of the domain is shown as ip:port; without
                            // one the CSTA cell is empty.
                            string csta = CContext.Database.Queryable<CPbxLink>().Where(pbx => pbx.DomainGuid == dom.Guid && pbx.Protocol == EProtocol.TCP)
                                .Select(pbx => pbx.Ip + ":" + pbx.Port).FirstOrDefault();
                            csv.Append(cmpName + ";" + dmnName + ";" + CContext.Variant + ";" + csta);

                            //applications count
                            var authorizations = CContext.Database.Queryable<CAuthorization>().Where(a => a.GuidWhatType == EGuidType.eApplication && a.GuidWhoDomainGuid == dom.Guid).ToArray();
                            foreach (var guidApplication in telApps)
                            {
                                string[] users = null;
                                string telAppCount;
                                // The CNF column sums the device counts of the domain's bot groups
                                // not tied to VIS. For example, groups with 3 and 5 devices give
                                // "8".
                                if (guidApplication == CSeldarexApplicationsGuids.CNF)
                                {
                                    var queryableBotsGroups = CContext.Database.Queryable<CBotsGroup>().Where(bg => bg.DomainGuid == dom.Guid && bg.Devices != null && bg.ApplicationGuid != CSeldarexApplicationsGuids.VIS);
                                    var devicesCounts = queryableBotsGroups.Select(bg => bg.Devices.Count).ToArray();
                                    telAppCount = devicesCounts.Length > 0 ? devicesCounts.Sum().ToString() : "0";
                                }
                                else if (guidApplication == CSeldarexApplicationsGuids.CNV)
                                {
                                    // The CNV column counts devices in bot groups tied to the VIS
                                    // application instead.
                                    var queryableBotsGroups = CContext.Database.Queryable<CBotsGroup>().Where(bg => bg.DomainGuid == dom.Guid && bg.Devices != null && bg.ApplicationGuid == CSeldarexApplicationsGuids.VIS);
                                    var devicesCounts = queryableBotsGroups.Select(bg => bg.Devices.Count).ToArray();
                                    telAppCount = devicesCounts.Length > 0 ? devicesCounts.Sum().ToString() : "0";
                                }
                                else
                                {
                                    // Other applications count distinct users from the domain's
                                    // application authorizations, with groups expanded to members.
                                    // The helper never returns null, so the "Error" text is not
                                    // produced by this path.
                                    users = getUsersGuidsByAuthorizations(authorizations.Where(a => a.GuidWhat == guidApplication).ToArray());
                                    telAppCount = users == null ? "Error" : users.Length.ToString();
                                }
                                csv.Append(";" + telAppCount);
                            }

                            #region directories count
                            //directories count
                            var directories = CContext.Database.Queryable<CDirectory>().Where(d => d.DomainGuid == dom.Guid && d.Type != EDirectoryType.eUser && d.Type != EDirectoryType.ePersonnalDirectory).ToArray();
                            // Records are filtered on the who domain, while the directories above
                            // are filtered on the directory's own domain.
                            var authorizationsD = CContext.Database.Queryable<CAuthorization>().Where(a => a.GuidWhatType == EGuidType.eDirectory && a.GuidWhoDomainGuid == dom.Guid).ToArray();
                            foreach (var directoryType in directoryTypes)
                            {
                                // Directories of the user and personal types were excluded by the
                                // query above, so only shared directory types are counted.
                                var guidsDirectories = directories.Where(d => d.ServerType == directoryType.Key && d.Type == directoryType.Value).Select(d => d.Guid).ToArray();
                                // A pair with no matching directory writes 0 without expanding any
                                // authorizations.
                                if (guidsDirectories == null || guidsDirectories.Length == 0)
                                {
                                    csv.Append(";0");
                                }
                                else
                                {
                                    // Users authorized on several directories of the same pair are
                                    // counted once.
                                    string[] uIds = getUsersGuidsByAuthorizations(authorizationsD.Where(a => guidsDirectories.Contains(a.GuidWhat)).ToArray());
                                    var telDirCount = uIds == null ? "Error" : uIds.Length.ToString();
                                    csv.Append(";" + telDirCount);
                                }
                            }
                            #endregion

                            #region collaborations count
                            //collaborations count
                            var collaborations = CContext.Database.Queryable<CCollaborationServer>().Where(cs => cs.DomainGuid == dom.Guid).ToArray();
                            // The flag is 1 if the domain has any server of that type, whatever
                            // their number.
                            foreach (var collaborationType in collaborationTypes)
                            {
                                if (collaborations.Where(cs => cs.ServerType == collaborationType).FirstOrDefault() == null)
                                    csv.Append(";0");
                                else
                                    csv.Append(";1");
                            }
                            #endregion

                            csv.AppendLine();
                        }
                    }
                    #endregion
                }

                var reportsFolder = "LicencesReports";
                // The file name uses the UTC time to the second, so two reports in the same second
                // append to one file.
                var reportFileName = DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss") + ".csv";
                var reportsDirectory = CContext.DataPath + Path.DirectorySeparatorChar + reportsFolder;
                // The returned URL and the file path share the folder and file name, so the link
                // points at the file written below.
                string ret = CContext.DataURL + "/" + reportsFolder + "/" + reportFileName;
                Directory.CreateDirectory(reportsDirectory);
                // CreateDirectory does nothing if the folder exists, and AppendAllText creates the
                // file when it is new.
                File.AppendAllText(reportsDirectory + Path.DirectorySeparatorChar + reportFileName, csv.ToString());
                return ret;
            }
            catch (Exception ex)
            {
                CLogger.Error(ex);
                return null;
            }
        }
    }
}
