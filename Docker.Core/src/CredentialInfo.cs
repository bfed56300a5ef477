using System;

namespace Docker.Core
{
    public class CredentialInfo : ICredentialInfo
    {
        public Win32Helpers.UserNameAndDomain FromCredential(Credential cred) =>
            Win32Helpers.UserNameAndDomain.Parse(cred.User);
    }

    public static class Win32Helpers
    {
        /// <summary>
        /// An account name split for the logon functions: DOMAIN\user and user@domain both give the
        /// user and its domain; a bare user name gets the local machine ".".
        /// </summary>
        public class UserNameAndDomain
        {
            public string UserName { get; }
            public string Domain { get; }

            public UserNameAndDomain(string userName, string domain)
            {
                UserName = userName;
                Domain = domain;
            }

            public static UserNameAndDomain Parse(string account)
            {
                var backslash = account.IndexOf('\\');
                if (backslash >= 0)
                {
                    return new UserNameAndDomain(account.Substring(backslash + 1), account.Substring(0, backslash));
                }

                var at = account.LastIndexOf('@');
                if (at >= 0)
                {
                    return new UserNameAndDomain(account.Substring(0, at), account.Substring(at + 1));
                }

                return new UserNameAndDomain(account, ".");
            }
        }
    }
}
