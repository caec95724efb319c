using System.Runtime.InteropServices;
using System.Text;

namespace StADOSvr.Miscellaneous
{	
	/// <summary>
	/// IniFile is used for easy access to an INI file to read data from or write
	/// data to.  It provides some static methods to work with a single 
	/// file at a time.
	/// </summary>
	public class IniFile
	{
        /// <summary>
        /// The three imports take the profile-API argument order: section, key, default or value,
        /// and the file name last. The public wrappers take the file name first and reorder the
        /// arguments.
        /// </summary>
        [DllImport("EvreNia.DLL", EntryPoint = "UNGetPrivateProfileString")]
        protected internal extern static int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, System.Text.StringBuilder lpReturnedString, int nSize, string lpFileName);

        [DllImport("EvreNia.DLL", EntryPoint = "UNGetPrivateProfileInt")]
        protected internal extern static int GetPrivateProfileInt(string lpAppName, string lpKeyName, int iDefault, string lpFileName);

        [DllImport("EvreNia.DLL", EntryPoint = "UNWritePrivateProfileString")]
        protected internal extern static bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

		//no external instances
		private IniFile()
		{
		}

		/// <summary>
		/// Queries an INI file for a specific value and returns the value as
		/// a string.
		/// </summary>
		/// <param name="filename">the full path to the INI file to query</param>
		/// <param name="section">the section of the INI file to look into</param>
		/// <param name="key">the setting to look up in the section</param>
		/// <param name="defaultValue">will be returned if the section or key is not found</param>
		/// <returns>The value retrieved for the section and key or the defaultValue if none is found</returns>
		public static string GetINIValue(string filename, string section, string key, string defaultValue)
		{
			// The builder's 256-character capacity is passed as the size limit for the returned
			// text.
			StringBuilder tempString = new StringBuilder(256);

			GetPrivateProfileString(section, key, defaultValue,
				tempString, tempString.Capacity, filename);

			// The call's return value is ignored. When the key is missing, the default passed in
			// comes back in the builder.
			return tempString.ToString();
		}

		/// <summary>
		/// Writes an entry to an INI file.  If the key
		/// already exists, the value will be overwritten with the new value.
		/// </summary>
		/// <param name="filename">the full path to the INI file to write to</param>
		/// <param name="section">the section of the INI file to write into</param>
		/// <param name="key">the text key to associate with a specific value</param>
		/// <param name="sValue">the text value to write to the key</param>
		/// <returns>True if the function succeded, false otherwise</returns>
		public static bool WriteINIValue(string filename, string section, string key, string sValue)
		{
			// The value is passed through unchanged. An existing key is overwritten, as the
			// summary states.
			return WritePrivateProfileString(section, key, sValue, filename);
		}

		/// <summary>
		/// Queries an INI file for a specific value and returns the value as
		/// a integer.  If the key is not found
		/// the method returns the default value
		/// </summary>
		/// <param name="filename">the full path to the INI file to query</param>
		/// <param name="section">the section of the INI file to look into</param>
		/// <param name="key">the setting to look up in the section</param>
		/// <param name="defaultValue">will be returned if the section or key is not found</param>
		/// <returns>The integer value retrieved for the section and key or the defaultValue if none is found</returns>
		public static int GetINIInt(string filename, string section, string key, int defaultValue)
		{
			// The default is handed to the native call, which returns it when the section or key
			// is absent.
			return GetPrivateProfileInt(section, key, defaultValue, filename);
		}

	}
}
