using System;
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CatapultDitaImportKit
{
	/// <summary>
	/// Converts DITA index terms into Catapult index entries.
	/// </summary>
	public class DitaIndexConverter
	{
		// maintain a list of the index entries
		StringList mParsedKeywords = new StringList(';', false);
		List<string> mTerms = new List<string>();

		public DitaIndexConverter()
		{
		}

		/// <summary>
		/// Converts the inner text of the DITA index terms to a printable format.
        /// Separator ";" is converted into "\;", separator ":" to "\:".
		/// </summary>
		/// <param name="text">The input text to be converted</param>
		/// <returns>The converted and trimmed string value</returns>
		private string ConvertInnerText(string text)
		{

            // Order matters: whitespace becomes spaces first, then ":" and ";" are escaped so they
            // are not read as level or entry separators. Example: " A:B\n" gives "A\:B".
            return text.Trim().Replace("\n", " ").Replace("\t", " ").Replace(":", "\\:").Replace(";", "\\;"); // index terms separator
		}

		/// <summary>
		/// Concatenates all DITA index terms into one string.
        /// Separator ";" is converted into "\;", separator ":" to "\:".
		/// </summary>
		/// <returns></returns>
		protected string GetFullKeyword()
		{
			// Joins the current term stack with ':' as the level separator. Example: terms
			// "Parent" and "Child" give "Parent:Child".
			StringList res = new StringList(':', false);
			foreach (string it in mTerms)
				res.Add(it);
			return res.ToString();
		}

		/// <summary>
		/// Recursive parser of DITA tags indexterm, index-see and index-see-also.
        /// Combines DITA parent and children index terms into Catapult-index entries.
		/// </summary>
		/// <param name="ditaroot">Root DITA node to start from</param>
		/// <returns>Catapult-formatted string representing one index entry</returns>
		public string ParseIndexTerms(XmlNode ditaroot)
		{
			if (ditaroot.Name == "keyword")
				return ConvertInnerText(ditaroot.InnerText);

			// A leaf node is turned into an entry at once, using the current term stack as the
			// parent levels.
			if (ditaroot.GetSubElementCount() == 0) // this indexterm entry W/O children- add it right away
			{
				string itValue = ConvertInnerText(ditaroot.InnerText);

				if (ditaroot.Name == "indexterm")
				{
					// The leaf is pushed only long enough to build the full keyword, then popped
					// so that sibling terms keep the same parent stack.
					mTerms.Add(itValue);
					mParsedKeywords.Add(GetFullKeyword());
					mTerms.RemoveAt(mTerms.Count - 1);
					return mParsedKeywords.ToString();
				}
				else if (ditaroot.Name.StartsWith("index-see")) // index-see or index-see-also
				{
					string seeKeyword = "{see}";
					if (ditaroot.Name == "index-see-also")
					{
						// The see-also form also records the parent keyword itself as a normal
						// entry; the plain see form does not.
						mParsedKeywords.Add(GetFullKeyword());
						seeKeyword = "{seealso}";
					}
					// Example: parent "A" with see target "B" gives "{nopage}A{see}B".
					string itEntry = string.Format("{0}{1}{2}{3}", "{nopage}", GetFullKeyword(), seeKeyword, itValue);
					mParsedKeywords.Add(itEntry);
					return mParsedKeywords.ToString();
				}
				else if (ditaroot.Name == "index-sort-as" || ditaroot.Name == "index-base")
				{
					mParsedKeywords.Add(GetFullKeyword());
					return mParsedKeywords.ToString();
				}
			}

			string currentText = null;
			bool pushed = false;
			foreach (XmlNode childNode in ditaroot.ChildNodes)
			{
				if (childNode is XmlText)
				{
					currentText += ConvertInnerText(childNode.InnerText);
					// The text is pushed as a parent level only when something other than a
					// processing instruction follows it, because only then can child terms need
					// it. Later text of the same term replaces that one level.
					if (childNode.NextSibling != null && childNode.NextSibling.NodeType != XmlNodeType.ProcessingInstruction)
					{
						if (pushed)
							mTerms[mTerms.Count - 1] = currentText;
						else
							mTerms.Add(currentText);
						pushed = true;
					}
				}
				else if (childNode is XmlElement)
				{
					if (childNode.Name.StartsWith("index-see")) // index-see or index-see-also
					{
						string seeKeyword = "{see}";
						if (childNode.Name == "index-see-also")
						{
							mParsedKeywords.Add(GetFullKeyword());
							seeKeyword = "{seealso}";
						}
						string itEntry = string.Format("{0}{1}{2}{3}", "{nopage}", GetFullKeyword(), seeKeyword, ParseInnerIndexLink(childNode));
						mParsedKeywords.Add(itEntry);
					}
					else
						ParseIndexTerms(childNode);
				}
			}
			// With no parent levels on the stack, the text is returned on its own rather than as
			// the accumulated list, so the caller gets the plain keyword.
			if (currentText != null)
			{
				if (mTerms.Count == 0)
					return currentText;
				// Pops the level pushed above, so the stack is back to its state on entry when the
				// recursion returns.
				if (pushed)
					mTerms.RemoveAt(mTerms.Count - 1);
			}

			return mParsedKeywords.ToString();
		}

		/// <summary>
		/// Parses DITA indexlinks
		/// </summary>
		/// <param name="ditaroot">Root DITA node to start from</param>
		/// <returns>Catapult-formatted index term entry</returns>
		protected string ParseInnerIndexLink(XmlNode ditaroot)
		{
			// Text and nested indexterm contents are joined as ':'-separated levels into one
			// entry.
			StringList res = new StringList(':', false);
			foreach (XmlNode childNode in ditaroot.ChildNodes)
			{
				if (childNode is XmlText)
					res.Add(ConvertInnerText(childNode.InnerText));
				else if (childNode.Name == "indexterm")
					res.Add(ConvertInnerText(childNode.InnerText));
			}
			return res.ToString();
		}

        /// <summary>	
        /// An alternative method of index terms parsing via DITA prolog. 
        /// Adds index terms from prologue's keywords section's "<indexterm>".
        /// Index terms from the standard "<index-*>" manual tags are ignored at import (!). 
        /// </summary>
        /// <param name="keywords">Standard DITA <keywords>-tag</param> 
        /// <returns>Catapult-formatted string representing one index entry</returns>
		public string ParsePrologKeywords(XmlNode keywords)
		{
			StringList parsedKeys = new StringList(';', false);
            foreach (XmlNode childNode in keywords.ChildNodes)
				if (childNode.Name == "keyword" || childNode.Name == "indexterm")
				{
					// The accumulated list is reset for each keyword so that entries from earlier
					// siblings are not returned twice.
					mParsedKeywords = new StringList(';', false);
					parsedKeys.Add(ParseIndexTerms(childNode));
				}
            return parsedKeys.ToString();
		}
	}
}
