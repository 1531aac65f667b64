// STAND-IN for the licence server. No licence is installed here and none may be made:
// no one can be added to an application, and there is nothing to release.
using SELDAREX_Interfaces;

namespace Stubs
{
    public class CSecurityController : ISecurityController
    {
        public bool CanAddSomeonesToApplication(string[] guidsWho, string guidApplication)
        {
            return false;
        }

        public void RemoveSomeonesFromApplication(string[] guidsWho, string guidApplication)
        {
        }
    }
}
