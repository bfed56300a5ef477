using System.Text.RegularExpressions;
using Docker.Core.Di;

namespace Docker.ApiServices.DockerHub
{
   [ImplementedBy(typeof(UsernameValidator))]
	public interface IUsernameValidator
	{
		bool IsUsernameValid(string username);
	}

	public class UsernameValidator : IUsernameValidator
	{
		public bool IsUsernameValid(string username)
		{
			return validUsernameRegex.Match(username).Success;
		}

		/// <summary>
		/// Needs at least one character and rejects any dot or at-sign; a null username throws.
		/// </summary>
		private readonly Regex validUsernameRegex = new Regex("^[^.@]+$");
	}
}
