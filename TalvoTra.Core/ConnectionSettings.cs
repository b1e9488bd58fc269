#pragma warning disable 1591

namespace TalvoTra.Core
{
    /// <summary>
    /// Contains settings related to connections to TalvoTra cloud
    /// </summary>
    public class ConnectionSettings
    {
        /// <summary>
        /// The credentials are stored exactly as given. No check is made for null or empty values.
        /// </summary>
        public ConnectionSettings(string hostname, string username, string password, string proxyUsername, string proxyPassword)
        {
            this.Host = hostname;
            this.Username = username;
            this.Password = password;
            this.ProxyUsername = proxyUsername;
            this.ProxyPassword = proxyPassword;
        }

        /// <summary>
        /// Gets or sets address of TalvoTra cloud
        /// </summary>
        public string Host
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the username to access TalvoTra cloud
        /// </summary>
        public string Username
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the password to access TalvoTra cloud
        /// </summary>
        public string Password
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the proxy username
        /// </summary>
        public string ProxyUsername
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the proxy password
        /// </summary>
        public string ProxyPassword
        {
            get;
            set;
        }
    }
}
#pragma warning restore 1591
