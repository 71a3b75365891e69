/*
 * Keeps one credential in a store entry identified by a fixed target name and the generic type,
 * saving, deleting or loading that same entry. Each operation builds a short-lived store entry
 * inside a using block. Load assigns the entry's username and secure password to a new settings
 * Credential.
 */
using WebAgent.Settings;
using WebAgent.Settings.CredentialStore;

namespace WebAgent.Settings.CredentialStore
{
	public class CredentialStoreProvider : ICredentialProvider
	{
		private const string CredentialTarget = "REACHit";

		public void Save(WebAgent.Settings.Credential credential)
		{
			using (var c = new Credential
			{
				Username = credential.Username,
				SecurePassword = credential.Password,
				PersistanceType = PersistanceType.LocalComputer,
				Type = CredentialType.Generic,
				Target = CredentialTarget,
			})
			{
				c.Save();
			}
		}

		public void Remove()
		{
			using (var c = new Credential
			{
				Type = CredentialType.Generic,
				Target = CredentialTarget,
			})
			{
				// Only type and target identify the entry to delete.
				c.Delete();
			}
		}

		public WebAgent.Settings.Credential Load()
		{
			var result = new WebAgent.Settings.Credential();

			using (var c = new Credential
			{
				Type = CredentialType.Generic,
				Target = CredentialTarget,
			})
			{
				c.Load();
				result.Username = c.Username;
				result.Password = c.SecurePassword;
			}

			return result;
		}
	}
}
