// Stand-in for openBVE's OpenBveApi library (OpenBveApi.Interface.Translations.GetInterfaceString): only the members the project calls.
// No language files are loaded, so each string is the last part of its key, as openBVE shows a key it has no text for.
using OpenBveApi.Hosts;

namespace OpenBveApi.Interface
{
	public static partial class Translations
	{
		/// <summary>The interface text for a key, in the current language.</summary>
		public static string GetInterfaceString(HostApplication application, string[] parameters)
		{
			return parameters == null || parameters.Length == 0 ? string.Empty : parameters[parameters.Length - 1];
		}
	}
}
