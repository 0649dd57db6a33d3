/*
 * Carries a domain, user name and password that Compressor copies into process start settings.
 */
using System.Security;

namespace CaeCompressor
{
    public class UserCredential
    {
        public string Domain { get; set; }

        public string UserName { get; set; }

        public SecureString Password { get; set; }
    }
}
