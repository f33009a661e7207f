// Stand-in for TELTATRO.XmlStylesKit, the maker's XML style library: a small working replacement written from the importer's calls.
// A .xmlstylesdef file is <XmlStyles><Style Name="p" XhtmlTag="p" Class="..." .../></XmlStyles>: one element a style, one attribute a property.
using System.Collections.Generic;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlStylesKit
{
	/// <summary>
	/// Handle to one computed style: the property values of a style name.
	/// </summary>
	public class XmlStyleSelector
	{
		internal XmlStyleSelector(Dictionary<string, string> properties)
		{
			Properties = properties;
		}

		internal Dictionary<string, string> Properties { get; }
	}

	/// <summary>
	/// The styles of one .xmlstylesdef file (or of an XmlStyles element), by style name.
	/// </summary>
	public class XmlStylesDocument
	{
		private readonly Dictionary<string, Dictionary<string, string>> mStyles = new Dictionary<string, Dictionary<string, string>>();

		public XmlStylesDocument()
		{
		}

		internal Dictionary<string, Dictionary<string, string>> Styles
		{
			get { return mStyles; }
		}

		public void Load(IUrl url)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(url.ToFileSystemPath());
			Load(doc.DocumentElement);
		}

		/// <summary>Reads the Style children of an XmlStyles element; a later style of the same name adds to or replaces properties.</summary>
		internal void Load(XmlElement root)
		{
			foreach (XmlNode child in root.ChildNodes)
			{
				XmlElement style = child as XmlElement;
				if (style == null || style.LocalName != "Style" || !style.HasAttribute("Name"))
					continue;

				Dictionary<string, string> properties;
				string name = style.GetAttribute("Name");
				if (!mStyles.TryGetValue(name, out properties))
				{
					properties = new Dictionary<string, string>();
					mStyles[name] = properties;
				}
				foreach (XmlAttribute attr in style.Attributes)
				{
					if (attr.Name != "Name")
						properties[attr.Name] = attr.Value;
				}
			}
		}
	}

	/// <summary>
	/// Master styles merged with an import's own styles: an override's properties replace the master's of the same style.
	/// </summary>
	public class XmlComputedStylesDocument
	{
		private readonly Dictionary<string, XmlStyleSelector> mSelectors = new Dictionary<string, XmlStyleSelector>();

		public XmlComputedStylesDocument(XmlStylesDocument master, XmlStylesDocument overrides)
		{
			Merge(master);
			if (overrides != null)
				Merge(overrides);
		}

		private void Merge(XmlStylesDocument styles)
		{
			foreach (KeyValuePair<string, Dictionary<string, string>> style in styles.Styles)
			{
				XmlStyleSelector selector;
				if (!mSelectors.TryGetValue(style.Key, out selector))
				{
					selector = new XmlStyleSelector(new Dictionary<string, string>());
					mSelectors[style.Key] = selector;
				}
				foreach (KeyValuePair<string, string> prop in style.Value)
					selector.Properties[prop.Key] = prop.Value;
			}
		}

		public XmlStyleSelector LookupStyleForClass(string className)
		{
			XmlStyleSelector selector;
			mSelectors.TryGetValue(className, out selector);
			return selector;
		}

		public string LookupString(XmlStyleSelector selector, string property, string defaultValue)
		{
			string value;
			return selector.Properties.TryGetValue(property, out value) ? value : defaultValue;
		}
	}
}
