/*
 * Sets the process-wide default proxy used by both WebRequest and HttpClient, either from saved
 * settings or reset to a plain WebProxy. SetDefaultProxy reports any exception, including one from
 * password decryption, as false, and because the assignments come last, a failure leaves the
 * earlier defaults in place.
 */
using IxleZo.Models.Settings;
using System.Net;
using System.Net.Http;

namespace IxleZo.Tools
{
    internal static class ProxyService
    {
        public static bool SetDefaultProxy(ProxyInfoM proxy)
        {
            try
            {
                var _webProxy = new WebProxy(proxy.Host, proxy.Port);

                // Credentials are attached only when a user name is set; a non-blank domain
                // selects the three-part credential.
                if (!string.IsNullOrEmpty(proxy.UserName))
                {
                    if (!string.IsNullOrWhiteSpace(proxy.Domain))
                    {
                        _webProxy.UseDefaultCredentials = false;
                        _webProxy.Credentials = new NetworkCredential(proxy.UserName, Encryption.DecryptString(proxy.Password), proxy.Domain);
                    }
                    else
                    {
                        _webProxy.UseDefaultCredentials = false;
                        _webProxy.Credentials = new NetworkCredential(proxy.UserName, Encryption.DecryptString(proxy.Password));
                    }
                }

                WebRequest.DefaultWebProxy = _webProxy;
                HttpClient.DefaultProxy = _webProxy;
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Replaces both defaults with an address-less WebProxy; only the WebRequest one is given
        /// the current user's default credentials.
        /// </summary>
        public static void SetSystemProxy()
        {
            WebRequest.DefaultWebProxy = new WebProxy();
            WebRequest.DefaultWebProxy.Credentials = CredentialCache.DefaultCredentials;
            HttpClient.DefaultProxy = new WebProxy();
        }
    }

}
