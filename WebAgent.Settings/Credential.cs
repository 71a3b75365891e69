/*
 * Holds a username and password; disposing releases the password and clears it, so repeated calls
 * do nothing.
 */
using System;
using System.Security;

namespace WebAgent.Settings
{
	public class Credential : IDisposable
	{
		public string Username { get; set; }
		public SecureString Password { get; set; }

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing && Password != null)
			{
				Password.Dispose();
				Password = null;
			}
		}
	}
}
