/*
 * Holds a user name and password, and treats two credentials as equal when both values match.
 */
namespace Docker.Core
{
    public class Credential
    {
        public Credential(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; }
        public string Password { get; }

        /// <summary>
        /// True for both a null and an empty password.
        /// </summary>
        public bool EmptyPassword => string.IsNullOrEmpty(Password);

        public override bool Equals(object obj)
        {
            return obj is Credential other && User == other.User && Password == other.Password;
        }

        public override int GetHashCode()
        {
            // Multiplying by 397 before the XOR makes the order of the parts matter; a null part
            // counts as 0.
            return ((User?.GetHashCode() ?? 0) * 397) ^ (Password?.GetHashCode() ?? 0);
        }
    }
}
