/*
 * Implements the admin lookups by running LINQ over the queryables of CContext.Database, covering
 * group membership in both directions, all companies, the domains of one company and guid-to-name
 * pairs for users and groups. It holds no state of its own, so every call reads the database
 * afresh.
 */
using System.Linq;
using SELDAREX_Constants;
using SELDAREX_Context;
using SELDAREX_Database;
using SELDAREX_Interfaces;

namespace SolraTo
{
    public class CAdminController : IAdminController
    {
        //======================================================================
        // GROUPS
        //======================================================================

        public string[] GetGroupsGuidsByUser(string guidUser)
        {
            // Returns every group whose member list contains the user, or an empty array when
            // there is none; for alice in the example this gives ["sales"].
            return CContext.Database.Queryable<CGroup>().Where(g => g.UsersGuids.Contains(guidUser)).Select(g => g.Guid).ToArray();
        }

        public string[] GetUsersGuidsByGroup(string guidGroup)
        {
            // SelectMany flattens the member lists, so "sales" gives ["alice", "bob"], and an
            // unknown group guid gives an empty array.
            return CContext.Database.Queryable<CGroup>().Where(g => g.Guid == guidGroup).SelectMany(g => g.UsersGuids).ToArray();
        }

        //======================================================================
        // COMPANIES AND DOMAINS
        //======================================================================

        public CCompany[] GetCompanies()
        {
            return CContext.Database.Queryable<CCompany>().ToArray();
        }

        public CDomain[] GetDomainsByCompany(string guidCompany)
        {
            // Matches on CompanyGuid only, so a domain with no company never appears for any
            // company guid passed in.
            return CContext.Database.Queryable<CDomain>().Where(d => d.CompanyGuid == guidCompany).ToArray();
        }

        //======================================================================
        // MINI DATA
        //======================================================================

        public CMiniData[] GetMiniData(EGuidType type, string[] guids)
        {
            switch (type)
            {
                // Users are read from CContact with no IsUser filter, so matching contacts that
                // are not users are returned too.
                case EGuidType.eUser:
                    // The name is first name, a space and last name, e.g. "Alice Martin"; a null
                    // part concatenates as empty, leaving a stray space.
                    return CContext.Database.Queryable<CContact>().Where(c => guids.Contains(c.Guid))
                        .Select(c => new CMiniData { Guid = c.Guid, Name = c.Firstname + " " + c.Lastname }).ToArray();
                case EGuidType.eGroup:
                    return CContext.Database.Queryable<CGroup>().Where(g => guids.Contains(g.Guid))
                        .Select(g => new CMiniData { Guid = g.Guid, Name = g.Name }).ToArray();
                // Every other guid type, such as directory or application, yields an empty array
                // rather than an error.
                default:
                    return new CMiniData[0];
            }
        }
    }
}
