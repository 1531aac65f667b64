/*
 * Declares the controller contracts that CContext.Controllers holds. The authorizations contract
 * answers in both directions, from a thing to the users allowed on it and from a user to the
 * things they may see, with overloads that take an explicit useCache flag, and it changes rows
 * through calls that return CResult. The update contract is a publish/subscribe channel keyed by
 * EUpdateWhat that carries one string parameter. The admin contract resolves group membership,
 * companies, domains and guid-to-name data, and the security contract checks or removes people on
 * an application.
 */
using System;
using SELDAREX_Constants;
using SELDAREX_Database;

namespace SELDAREX_Interfaces
{
    public interface IAuthorizationsController
    {
        void ClearAuthorizedUsersCache(EGuidType type, string[] guidsSomethings);
        void ClearAuthorizedUsersCache(EGuidType type, string guidSomething);
        void ClearAuthorizationsCache();
        string[] GetAuthorizedSomethingsGuidsByUser(string guidUser, EGuidType guidSomethingsType);
        string[] GetAuthorizedSomethingsGuidsByUser(string guidUser, EGuidType guidSomethingsType, bool useCache);
        string[] GetAuthorizedUsersGuidsBySomething(string guidSomething, EGuidType guidSomethingType);
        string[] GetAuthorizedUsersGuidsBySomething(string guidSomething, EGuidType guidSomethingType, bool useCache);
        string[] GetAuthorizedUsersGuidsBySomething(string guidDomain, string guidSomething, EGuidType guidSomethingType);
        bool DropUnauthorizedPresences(string guidUser, CContact[] contacts);
        bool IsUserAuthorizedToApplication(string guidApp, string guidUser);
        bool IsUserAuthorizedToCallLog(string guidUserRequester, string guidPerson);
        CMiniData[] GetAuthorizedMiniDataBySomething(EGuidType guidWhatType, string guidWhat, EGuidType[] guidWhoTypes, string guidDomain);
        /// <summary>
        /// Failures come back in CResult.ErrorMessage, not as exceptions, as the example relies on
        /// when printing the result.
        /// </summary>
        CResult AddAuthorizations(CAuthorization[] authorizations, bool skipLicencesCheck = false);
        CResult RemoveAuthorizations(string[] guidsWho, string guidWhat, EGuidType guidWhatType);
        CResult RemoveAuthorizations(string[] guidsWhat, EGuidType guidWhatType);
        CResult DeleteAuthorizations(string[] guidsAuthorizations);
        string GenerateLicencesReport();
    }

    public interface IUpdateController
    {
        /// <summary>
        /// The handler receives the parameter later passed to SignalUpdate for the same topic,
        /// which may be null.
        /// </summary>
        void Subscribe(EUpdateWhat what, Action<string> handler);
        // signalLocally: the handlers of this server are called too, not only those of the other servers
        void SignalUpdate(EUpdateWhat what, string parameter = null, bool signalLocally = false);
    }

    public interface IAdminController
    {
        string[] GetGroupsGuidsByUser(string guidUser);
        string[] GetUsersGuidsByGroup(string guidGroup);
        CCompany[] GetCompanies();
        CDomain[] GetDomainsByCompany(string guidCompany);
        CMiniData[] GetMiniData(EGuidType type, string[] guids);
    }

    public interface ISecurityController
    {
        bool CanAddSomeonesToApplication(string[] guidsWho, string guidApplication);
        void RemoveSomeonesFromApplication(string[] guidsWho, string guidApplication);
    }
}
