/*
 * Holds a proxy username and password as settable properties with no checks.
 */
#pragma warning disable 1591

namespace TalvoTra.Core
{
    public class ProxyCredentials
    {
        public string Username
        {
            get;
            set;
        }

        public string Password
        {
            get;
            set;
        }
    }
}
#pragma warning restore 1591
