/*
 * Backs a proxy settings dialog. The constructor fills the editable properties from a stored
 * ProxyInfoM, and GetProxyInfo turns them back into one. ContinueCmd re-runs validation whenever
 * any input property changes, which also refreshes the localized Error text. The dialog window is
 * closed with true or false, so the caller can tell Continue from Cancel.
 */
using Avalonia.Controls;
using IxleZo.Models.Settings;
using IxleZo.Tools;
using IxleZo.ViewModels;
using DesktopCoreLib.Services.LocalizationService;
using ReactiveUI;
using System;
using System.Linq;
using System.Reactive;

namespace IxleZo.ViewModels
{
    internal class ProxyVM : ViewModelBase
    {
        #region service

        /// <summary>
        /// Supplies the localized messages that CheckCorrectValues writes into Error.
        /// </summary>
        private readonly ILocalizationService _ls;

        #endregion

        #region Property 

        private bool _isUsedProxy;
        public bool IsUsedProxy
        {
            get => _isUsedProxy;
            set => this.RaiseAndSetIfChanged(ref _isUsedProxy, value);
        }

        private string _ip;
        public string IP
        {
            get => _ip;
            set => this.RaiseAndSetIfChanged(ref _ip, value);
        }

        /// <summary>
        /// Defaults to 80 when no stored settings are given.
        /// </summary>
        private int _port = 80;
        public int Port
        {
            get => _port;
            set => this.RaiseAndSetIfChanged(ref _port, value);
        }

        private bool _isUsedProxyAuth;
        public bool IsUsedProxyAuth
        {
            get => _isUsedProxyAuth;
            set => this.RaiseAndSetIfChanged(ref _isUsedProxyAuth, value);
        }

        private string _login;
        public string Login
        {
            get => _login;
            set => this.RaiseAndSetIfChanged(ref _login, value);
        }

        private string _password;
        public string Password
        {
            get => _password;
            set => this.RaiseAndSetIfChanged(ref _password, value);
        }

        private string _domain;
        public string Domain
        {
            get => _domain;
            set => this.RaiseAndSetIfChanged(ref _domain, value);
        }

        /// <summary>
        /// Holds the message for the first failed check, or null once all checks pass.
        /// CheckCorrectValues sets it.
        /// </summary>
        private string _error;
        public string Error
        {
            get => _error;
            set => this.RaiseAndSetIfChanged(ref _error, value);
        }

        #endregion

        public ProxyVM(ILocalizationService ls, ProxyInfoM proxyInfo)
        {
            _ls = ls;

            // A null proxyInfo leaves the defaults: proxy off, authentication off, port 80.
            if (proxyInfo != null)
            {
                IsUsedProxy = proxyInfo.UserProxy;
                IP = proxyInfo.Host;

                // Authentication is switched on only if a user name was stored. Password and
                // Domain are loaded only in that case.
                if (!String.IsNullOrEmpty(proxyInfo.UserName))
                {
                    IsUsedProxyAuth = true;
                    Login = proxyInfo.UserName;
                    // The stored password goes through Encryption.DecryptString here and through
                    // EncryptString in GetProxyInfo.
                    Password = Encryption.DecryptString(proxyInfo.Password);
                    Domain = proxyInfo.Domain;
                }
                Port = proxyInfo.Port;
            }
        }

        public ProxyInfoM GetProxyInfo()
        {
            // With the proxy off, the typed host, port and credentials are dropped and an empty
            // ProxyInfoM is returned.
            if (!IsUsedProxy)
            {
                return new ProxyInfoM();
            }

            var proxyInfo = new ProxyInfoM
            {
                UserProxy = IsUsedProxy,
                Host = IP,
                Port = Port
            };

            // Credential fields stay unset unless authentication is on, so the constructor will
            // later read an empty UserName as no authentication.
            if (IsUsedProxyAuth)
            {
                proxyInfo.Domain = Domain;
                proxyInfo.Password = Encryption.EncryptString(Password);
                proxyInfo.UserName = Login;
            }

            return proxyInfo;
        }

        #region Command

        private ReactiveCommand<Window, Unit> _continueCmd;
        public ReactiveCommand<Window, Unit> ContinueCmd
        {
            get
            {
                // Created on first access. Its can-execute value is recomputed on every change to
                // the seven inputs, and each recomputation runs CheckCorrectValues, so Error
                // follows the user's typing.
                return _continueCmd ?? (_continueCmd = ReactiveCommand.Create<Window>(Continue,
                    this.WhenAnyValue(
                        w => w.IsUsedProxy,
                        w => w.IsUsedProxyAuth,
                        w => w.IP,
                        w => w.Port,
                        w => w.Domain,
                        w => w.Login,
                        w => w.Password,
                        (isUsedProxy, isUsedProxyAuth, ip, port, domain, login, password) => CanContinue())));
            }
        }
        /// <summary>
        /// With the proxy off, validation still runs so that Error is cleared, and the command
        /// stays enabled. With the proxy on, the command is enabled only if every check passes.
        /// </summary>
        private bool CanContinue()
        {
            if (!IsUsedProxy)
            {
                CheckCorrectValues();
                return true;
            }
            return CheckCorrectValues();
        }
        private void Continue(Window arg)
        {
            if (CanContinue())
            {
                // Closing with true tells the caller the dialog was confirmed.
                arg.Close(true);
            }
        }

        private ReactiveCommand<Window, Unit> _cancelCmd;
        public ReactiveCommand<Window, Unit> CancelCmd
        {
            get
            {
                return _cancelCmd ?? (_cancelCmd = ReactiveCommand.Create<Window>(Cancel));
            }
        }

        private void Cancel(Window obj)
        {
            obj.Close(false);
        }

        #endregion

        #region Method

        private bool CheckCorrectValues()
        {
            if (IsUsedProxy)
            {
                if (Uri.CheckHostName(IP) == UriHostNameType.Unknown)
                {
                    Error = _ls["ErrorProxyValidationHost"];
                    return false;
                }

                if (!IsPortCorrect())
                {
                    Error = _ls["ErrorProxyValidationPort"];
                    return false;
                }

                if (IsUsedProxyAuth)
                {
                    if (string.IsNullOrWhiteSpace(Login))
                    {
                        Error = _ls["ErrorProxyValidationLogin"];
                        return false;
                    }

                    if (string.IsNullOrEmpty(Password))
                    {
                        Error = _ls["ErrorProxyValidationPass"];
                        return false;
                    }

                    if (!string.IsNullOrWhiteSpace(Domain) && Uri.CheckHostName(Domain) == UriHostNameType.Unknown)
                    {
                        Error = _ls["ErrorProxyValidationDomain"];
                        return false;
                    }
                }
            }


            Error = null;
            return true;
        }

        /// <summary>
        /// Returns false for any exception, as well as for values the checks below reject.
        /// </summary>
        private bool IsPortCorrect()
        {
            try
            {
                // For an int this matches only 0, since negative values begin with "-".
                if (Port.ToString().StartsWith("0"))
                {
                    return false;
                }
                // Accepts 1 through 65535 only: anything outside the 16-bit range is rejected.
                return Port < 1 || Port > 65535 ? false : true;
            }
            catch
            {
                return false;
            }
        }

        public bool ValidateIPv4(string ipString)
        {
            if (String.IsNullOrWhiteSpace(ipString))
            {
                return false;
            }

            string[] splitValues = ipString.Split('.');
            if (splitValues.Length != 4)
            {
                return false;
            }

            byte tempForParsing;
            return splitValues.All(r => byte.TryParse(r, out tempForParsing));
        }

        #endregion
    }
}
