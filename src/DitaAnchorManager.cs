using System.Collections.Generic;
using TELTATRO.CoreKit;

namespace TELTATRO.CatapultDitaImportKit
{
	/// <summary>
	/// A class that maintains all anchor references from DITA files. The references
	/// are added as they are found in the source stream, and subsequently requested
	/// from the link manager to fully resolve the crossreferences and verify that
	/// they are valid.
	/// </summary>
	public class DitaAnchorManager
	{
		/// <summary>
		/// Outer key is the file's normalized plain path and inner key is the anchor ID, so equal
		/// IDs in different files do not collide.
		/// </summary>
		private Dictionary<string, Dictionary<string, DitaAnchorReference>> mReferences = new Dictionary<string, Dictionary<string,DitaAnchorReference>>();

		/// <summary>
		/// Add a reference identified by file and anchorID
		/// </summary>
		public void AddReference(
			IUrl file,
			string anchorID,
			string xmlData
			)
		{
			Dictionary<string, DitaAnchorReference> topicReferences;
			
			// The normalized path is used so that different spellings of one file share a single
			// bucket.
			if (!mReferences.TryGetValue(file.NormalizedPlainPath, out topicReferences))
			{
				topicReferences = new Dictionary<string,DitaAnchorReference>();
				mReferences.Add(file.NormalizedPlainPath, topicReferences);
			}

			// The first anchor recorded for a file and ID wins; later duplicates are ignored
			// without error.
			if (!topicReferences.ContainsKey(anchorID))
			{
				topicReferences.Add(anchorID, new DitaAnchorReference(file, anchorID, xmlData));
			}
		}

		/// <summary>
		/// Return the xml data associated with the anchor identified by file and anchorID
		/// </summary>
		public DitaAnchorReference GetReference(
			IUrl file,
			string anchorID
			)
		{
			Dictionary<string, DitaAnchorReference> topicReferences;
			// Returns null when either the file or the anchor is unknown.
			DitaAnchorReference ret = null;

			if (mReferences.TryGetValue(file.NormalizedPlainPath, out topicReferences))
				topicReferences.TryGetValue(anchorID, out ret);

			return ret;
		}
	}

	/// <summary>
	/// A class used to store the xml fragment returned by the rendering algorithm,
	/// as well as associated URL. This is used to cache and identify anchor references.
	/// </summary>
	public class DitaAnchorReference
	{
		private IUrl mFile;
		private string mAnchorID;
		private string mXmlData;

		public IUrl File { get { return mFile; } }
		public string AnchorID { get { return mAnchorID; } }
		public string XmlData { get { return mXmlData; } }

		public DitaAnchorReference(
			IUrl file,
			string anchorID,
			string xmlData
			)
		{
			mFile = file;
			mAnchorID = anchorID;
			mXmlData = xmlData;
		}
	}

}
