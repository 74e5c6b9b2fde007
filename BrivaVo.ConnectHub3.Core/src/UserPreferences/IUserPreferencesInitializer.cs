/*
 * Reads and writes string preferences by key, with a caller-given default for reads.
 */
namespace BrivaVo.ConnectHub3.Core.UserPreferences
{
    public interface IUserPreferencesInitializer
    {
        string GetPreferences(string key, string defaultValue);
        void SetPreferences(string key, string value);
    }
}
