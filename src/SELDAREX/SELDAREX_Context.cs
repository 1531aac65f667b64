/*
 * Process-wide static registry of the database, the four controllers and the data settings, which
 * the host must fill, as CProgram.Main does, before any controller reads them.
 */
using SELDAREX_Database;
using SELDAREX_Interfaces;

namespace SELDAREX_Context
{
    public static class CContext
    {
        /// <summary>
        /// Created once and never replaced, but its four controller slots start null until
        /// assigned.
        /// </summary>
        public static CControllers Controllers { get; } = new CControllers();
        public static IDatabase Database { get; set; }

        // Licences reports are written under DataPath and linked under DataURL
        public static string DataPath { get; set; }
        public static string DataURL { get; set; }
        public static string Variant { get; set; }
    }

    public class CControllers
    {
        public IUpdateController Update { get; set; }
        public IAdminController Admin { get; set; }
        public ISecurityController Security { get; set; }
        public IAuthorizationsController Authorizations { get; set; }
    }
}
