/*
 * Mutable holder for the account ID, gateway password and domain shared through
 * AccountDetailsWindow.CurrentAccount. isValid reports whether all three values are filled.
 */
namespace ElmeTec
{
    using System;

    public class AccountDetailsModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(AccountDetailsModel));
        public string accountId;
        public string gatewayPassword;
        public string domain;

        public AccountDetailsModel(string accountId, string gatewayPassword, string domain)
        {
            this.accountId = accountId;
            this.gatewayPassword = gatewayPassword;
            this.domain = domain;
        }

        public bool isValid()
        {
            try
            {
                // True only when all three are non-null and non-empty. Example: ("A1", "", "d")
                // gives false.
                return !string.IsNullOrEmpty(accountId) && !string.IsNullOrEmpty(gatewayPassword) && !string.IsNullOrEmpty(domain);
            }
            catch (Exception exe)
            {
                EncryptionHelper.LogError(log, exe);
            }
            return false;
        }
    }
}
