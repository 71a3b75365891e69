/*
 * Stores, loads and removes one credential; Remove and Load take no key.
 */
namespace WebAgent.Settings
{
    public interface ICredentialProvider
    {
        void Save(Credential credential);
        void Remove();
        Credential Load();
    }
}
