// Stand-in for TELTATRO.HtmlKit, the maker's HTML library: a small working replacement written from the importer's calls.

using System;
using System.Collections.Generic;

namespace TELTATRO.HtmlKit
{
	/// <summary>
	/// Knowledge about HTML elements.
	/// </summary>
	public class HtmlElementNode
	{
		private static readonly HashSet<string> smVoidElements = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"area", "base", "br", "col", "embed", "hr", "img", "input", "link", "meta", "param", "source", "track", "wbr"
		};

		/// <summary>
		/// True for HTML void elements, which never hold content.
		/// </summary>
		public static bool IsAtomicNode(string elementName)
		{
			return elementName != null && smVoidElements.Contains(elementName);
		}
	}
}
