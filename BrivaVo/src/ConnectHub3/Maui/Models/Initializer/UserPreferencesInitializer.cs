/*
 * Stores string preferences through MAUI's default Preferences store; Get returns the given
 * default when the key was never set.
 */
using BrivaVo.ConnectHub3.Core.UserPreferences;

namespace BrivaVo.ConnectHub3.Maui.Models.Initializer
{
	public class UserPreferencesInitializer : IUserPreferencesInitializer
	{ 
		public string GetPreferences(string key, string defaultValue)
		{
			return Microsoft.Maui.Storage.Preferences.Default.Get(key, defaultValue);
		}

		public void SetPreferences(string key, string value)
		{
			Microsoft.Maui.Storage.Preferences.Default.Set(key, value);
		}
	}
}
