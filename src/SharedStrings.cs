/*
 * Routes string lookups through StringManager with typeof(ResourceStrings) as the owner type, and
 * SharedStrings builds its error message from id 27 that way.
 */
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultDitaImportKit
{
	/// <summary>
	/// The new static methods hide StringManager's own Get and GetSL, so a call to
	/// ResourceStrings.Get passes this class as the owner type without the caller naming it.
	/// </summary>
	abstract class ResourceStrings: StringManager
	{
		public static new string Get(int id, string s)
		{
			return StringManager.Get(typeof(ResourceStrings), id, s);
		}
		public static new string Get(StringList langs, int id, string s)
		{
			return StringManager.Get(langs, typeof(ResourceStrings), id, s);
		}

		public static new string GetSL(int id, string s)
		{
			return StringManager.GetSL(typeof(ResourceStrings), id, s);
		}
	}


	public class SharedStrings
	{
		#region Error Messages

		/// <summary>
		/// "Missing linked (DITA tag "&lt;{0}&gt;", attribute "{1}") file: {2}"
		/// </summary>
		public static string MissingLinkedFile { get { return ResourceStrings.Get(27, "Missing linked (DITA tag \"<{0}>\", attribute \"{1}\") file: {2}"); } }

		#endregion
	}
}
