/*
 * Persists a license token with its validation times; supports loading and clearing.
 */
namespace BrasaNo.Core.Licensing;

public interface ILicenseStore
{
    void Save(string token, DateTime lastValidationUtc, string lastServerTimeIso);
    LicenseCacheEntry? Load();
    void Clear();
}
