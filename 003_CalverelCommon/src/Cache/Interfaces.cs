/*
 * Two single-method contracts: one supplies a query string, one encrypts a string.
 */
namespace Calverel.Common.Cache
{
    public interface IQueryProvider
    {
        string GetQuery();
    }

    public interface IStringEncryptor
    {
        string GetEncryptedString(string plainString);
    }
}
