/*
 * Declares local storage for the saved account: read it, save it, or clear it.
 */
namespace Obtalix.Core.Online;

public interface ITokenStore
{
    StoredAccount Read();

    void Save(StoredAccount account);

    void Clear();
}
