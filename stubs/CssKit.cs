// Stand-in for TELTATRO.CssKit, the maker's CSS library: a small working replacement written from the importer's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.CssKit
{
	/// <summary>
	/// Kind of document a stylesheet link is made for.
	/// </summary>
	public enum StylesheetType
	{
		XHTML
	}

	/// <summary>
	/// CSS display values; inline is the default of an element without a rule.
	/// </summary>
	public enum CssDisplayType
	{
		inline,
		block,
		listItem,
		tableCell,
		runin,
		none
	}

	/// <summary>
	/// The declarations of a ruleset or of a style attribute, in order, one per property.
	/// </summary>
	public class CssDeclarationList
	{
		private readonly List<KeyValuePair<string, string>> mItems = new List<KeyValuePair<string, string>>();

		public int Count
		{
			get { return mItems.Count; }
		}

		/// <summary>Parses "a: b; c: d" (a style attribute's text).</summary>
		internal static CssDeclarationList Parse(string text)
		{
			CssDeclarationList list = new CssDeclarationList();
			foreach (string part in (text ?? "").Split(';'))
			{
				int colon = part.IndexOf(':');
				if (colon > 0)
					list.Set(part.Substring(0, colon).Trim(), part.Substring(colon + 1).Trim());
			}
			return list;
		}

		/// <summary>Replaces the declaration of the property, or appends one.</summary>
		internal void Set(string property, string value)
		{
			int i = mItems.FindIndex(item => string.Equals(item.Key, property, StringComparison.OrdinalIgnoreCase));
			KeyValuePair<string, string> item = new KeyValuePair<string, string>(property, value);
			if (i >= 0)
				mItems[i] = item;
			else
				mItems.Add(item);
		}

		/// <summary>"a: b; c: d" (no trailing separator).</summary>
		public override string ToString()
		{
			List<string> parts = mItems.ConvertAll(item => item.Key + ": " + item.Value);
			return string.Join("; ", parts);
		}
	}

	/// <summary>
	/// One CSS rule (tag.class selector and declarations), plus the inline style helper.
	/// </summary>
	public class CssRulesetItem
	{
		private readonly string mTag;
		private readonly string mClass;
		private readonly CssDeclarationList mDeclarations = new CssDeclarationList();

		public CssRulesetItem(string tag, string cls)
		{
			mTag = tag;
			mClass = cls;
		}

		public CssDeclarationList Declarations
		{
			get { return mDeclarations; }
		}

		internal string Selector
		{
			get { return string.IsNullOrEmpty(mClass) ? mTag : mTag + "." + mClass; }
		}

		/// <summary>Adds (or replaces) a declaration; a null value adds nothing.</summary>
		public void Set(string property, string value, string priority)
		{
			if (value == null)
				return;

			mDeclarations.Set(property, value);
		}

		/// <summary>Sets one property in the node's style attribute, keeping the others; a float is written in px.</summary>
		public static void SetStyleProperty(XmlNode node, string property, object value)
		{
			if (value == null)
				return;

			string text = value is float
				? string.Format(CultureInfo.InvariantCulture, "{0}px", value)
				: value.ToString();
			XmlElement element = (XmlElement)node;
			CssDeclarationList style = CssDeclarationList.Parse(element.GetAttribute("style"));
			style.Set(property, text);
			element.SetAttribute("style", style.ToString());
		}
	}

	/// <summary>
	/// Selector name helpers.
	/// </summary>
	public class CssSimpleSelectorItem
	{
		/// <summary>
		/// XML "prefix:tag.class" to CSS "prefix|tag.class" (the CSS namespace separator); other names are unchanged.
		/// </summary>
		public static string ToXmlToCssLongName(string longName)
		{
			int dot = longName.IndexOf('.');
			string tag = dot < 0 ? longName : longName.Substring(0, dot);
			return tag.Replace(':', '|') + longName.Substring(tag.Length);
		}
	}

	/// <summary>
	/// A stylesheet: the text of a loaded file (if any) plus the rules added to it, written by Save.
	/// </summary>
	public class CssStylesheet
	{
		private static readonly Regex smLeadingAtRules = new Regex(@"^(\s*(/\*.*?\*/|@charset[^;]*;|@import[^;]*;))*", RegexOptions.Singleline);
		private readonly List<CssRulesetItem> mRules = new List<CssRulesetItem>();
		private string mText;

		public CssStylesheet()
		{
		}

		public IUrl SourceUrl { get; set; }

		/// <summary>Reads a stylesheet's text; Save writes it back ahead of the added rules.</summary>
		public void Load(IUrl url)
		{
			mText = File.ReadAllText(url.ToFileSystemPath());
			SourceUrl = url;
		}

		public void Add(CssRulesetItem ruleset)
		{
			mRules.Add(ruleset);
		}

		/// <summary>Writes the loaded text and the rules to SourceUrl (creating its folder).</summary>
		public void Save(bool flag)
		{
			StringBuilder rules = new StringBuilder();
			bool usesTorbeTra = false;
			foreach (CssRulesetItem rule in mRules)
			{
				usesTorbeTra |= rule.Selector.StartsWith("TorbeTra|", StringComparison.Ordinal);
				string declarations = rule.Declarations.ToString();
				rules.Append(rule.Selector).Append(" { ").Append(declarations).Append(declarations.Length > 0 ? "; }" : "}").Append('\n');
			}

			string text = mText ?? "";
			if (usesTorbeTra && !Regex.IsMatch(text, @"@namespace\s+TorbeTra\b"))
			{
				// A namespace rule must follow @charset/@import and precede every other rule.
				int at = smLeadingAtRules.Match(text).Length;
				string ns = string.Format("@namespace TorbeTra url(\"{0}\");\n", XmlDocumentWrapper.TorbeTraNamespace);
				text = text.Substring(0, at) + (at > 0 ? "\n" : "") + ns + text.Substring(at);
			}
			if (text.Length > 0 && !text.EndsWith("\n"))
				text += "\n";

			string path = SourceUrl.ToFileSystemPath();
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, text + rules.ToString());
		}
	}

	/// <summary>
	/// Display types of XHTML elements from the HTML default rules, cached by element name.
	/// </summary>
	public class CssComputedStylesheet
	{
		private static readonly Dictionary<string, CssDisplayType> smHtmlDefaults = BuildHtmlDefaults();
		private readonly Dictionary<string, CssDisplayType> mCache = new Dictionary<string, CssDisplayType>();

		/// <param name="useHtmlDefaults">true, the only value passed: elements get the HTML default display.</param>
		public CssComputedStylesheet(bool useHtmlDefaults)
		{
		}

		private static Dictionary<string, CssDisplayType> BuildHtmlDefaults()
		{
			Dictionary<string, CssDisplayType> map = new Dictionary<string, CssDisplayType>();
			// Table parts count as blocks: the enum holds no table-row or table-group values.
			string blocks = "html body div p h1 h2 h3 h4 h5 h6 pre blockquote ol ul dl dt dd dir menu table caption thead tbody tfoot tr colgroup col " +
				"form fieldset legend section article aside nav main header footer address hr figure figcaption details summary center " +
				"frameset frame noframes TorbeTra:snippetBlock";
			foreach (string name in blocks.Split(' '))
				map[name] = CssDisplayType.block;
			foreach (string name in "head title meta link base style script template area param datalist rp noembed".Split(' '))
				map[name] = CssDisplayType.none;
			map["li"] = CssDisplayType.listItem;
			map["td"] = CssDisplayType.tableCell;
			map["th"] = CssDisplayType.tableCell;
			return map;
		}

		public CssDisplayType GetDisplayType(XmlNode node)
		{
			return GetCachedDisplayType(node.Name);
		}

		public CssDisplayType GetCachedDisplayType(string elementName)
		{
			CssDisplayType display;
			if (!mCache.TryGetValue(elementName, out display))
			{
				if (!smHtmlDefaults.TryGetValue(elementName, out display))
					display = CssDisplayType.inline;
				mCache[elementName] = display;
			}
			return display;
		}
	}

	/// <summary>
	/// A stylesheet link element found in a document's head.
	/// </summary>
	public class CssStylesheetLink
	{
	}

	/// <summary>
	/// Finds and inserts stylesheet links in an XHTML head.
	/// </summary>
	public class CssStylesheetLinkList
	{
		/// <summary>The link in head whose href is cssUrl relative to targetFolder, or null.</summary>
		public static CssStylesheetLink FindHtmlStylesheetLink(IUrl cssUrl, IUrl targetFolder, XmlNode head, string media, StylesheetType type)
		{
			string href = cssUrl.ToRelative(targetFolder).ToString();
			foreach (XmlNode child in head.ChildNodes)
			{
				XmlElement link = child as XmlElement;
				if (link != null && link.LocalName == "link" && link.GetAttribute("href") == href)
					return new CssStylesheetLink();
			}
			return null;
		}

		/// <summary>Appends a link per stylesheet, its href relative to targetFolder.</summary>
		public static void InsertHtmlStylesheets(IUrl targetFolder, XmlNode head, string media, StylesheetType type, UrlList stylesheets)
		{
			foreach (Url stylesheet in stylesheets)
			{
				XmlElement link = head.OwnerDocument.CreateElement("link", head.NamespaceURI);
				link.SetAttribute("rel", "stylesheet");
				link.SetAttribute("type", "text/css");
				link.SetAttribute("href", stylesheet.ToRelative(targetFolder).ToString());
				head.AppendChild(link);
			}
		}
	}
}
