using System.Text.RegularExpressions;
using Docker.ApiServices.Registries;

namespace Docker.ApiServices.DockerHub
{
	public class UsernameValidator : IUsernameValidator
	{
		public bool IsUsernameValid(string username)
		{
			return validUsernameRegex.Match(username).Success;
		}

		/// <summary>
		/// Null when the name is usable; an e-mail address is the usual mistake.
		/// </summary>
		public string UsernameError(string username)
		{
			if (string.IsNullOrEmpty(username))
			{
				return "Enter your username";
			}
			return IsUsernameValid(username) ? null : "Sign in with your username, not your e-mail address";
		}

		/// <summary>
		/// Needs at least one character and rejects any dot or at-sign; a null username throws.
		/// </summary>
		private readonly Regex validUsernameRegex = new Regex("^[^.@]+$");
	}
}
