using TELTATRO.CoreKit;

namespace TELTATRO.CatapultDitaImportKit
{
	/// <summary>
	/// A DITA import exception class, directly derived from LogEntryException
	/// </summary>
	public class DitaImportException : LogEntryException
	{
		#region Constructor

		/// <summary>
		/// Constructor with a standard log entry
		/// </summary>
		public DitaImportException(LogEntry e)
			: base(e)
		{
		}

		/// <summary>
		/// Constructor with a message
		/// </summary>
		public DitaImportException(
			string msg,
			int errorID = -1
			)
			: base(new LogEntry(ResourceStrings.Get(26, "DITA Import"), msg, errorID))
		{
		}

		/// <summary>
		/// Constructor with a specified subsystem (BaseSys) and message
		/// </summary>
		public DitaImportException(
			string subsystem,
			string msg,
			int errorID = -1
			)
			: base(new LogEntry(subsystem, msg, errorID))
		{
		}

		#endregion
	}
}
