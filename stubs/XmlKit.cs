// Stand-in for TELTATRO.XmlKit, the maker's XML library: a small working replacement written from the importer's calls.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using TELTATRO.CoreKit;

namespace TELTATRO.XmlKit
{
	/// <summary>
	/// Where a node goes relative to a reference node.
	/// </summary>
	public enum InsertWhere
	{
		BeforeNode,
		AfterNode,
		ReplaceNode
	}

	/// <summary>
	/// Lookup, edit and attribute helpers for XML nodes, usable as extension methods.
	/// Names may be qualified ("TorbeTra:snippetBlock", "xml:lang").
	/// </summary>
	public static class XmlNodeWrapper
	{
		/// <summary>
		/// A fixed list of nodes, so callers can change the tree while going through it.
		/// </summary>
		private sealed class NodeSnapshot : XmlNodeList
		{
			private readonly List<XmlNode> mNodes;

			public NodeSnapshot(List<XmlNode> nodes)
			{
				mNodes = nodes;
			}

			public override int Count
			{
				get { return mNodes.Count; }
			}

			public override XmlNode Item(int index)
			{
				return index >= 0 && index < mNodes.Count ? mNodes[index] : null;
			}

			public override IEnumerator GetEnumerator()
			{
				return mNodes.GetEnumerator();
			}
		}

		public static XmlNode LookupChild(this XmlNode node, string name)
		{
			for (XmlNode child = node.FirstChild; child != null; child = child.NextSibling)
			{
				if (child is XmlElement && child.Name == name)
					return child;
			}
			return null;
		}

		public static XmlNodeList LookupChildren(this XmlNode node, string name)
		{
			List<XmlNode> nodes = new List<XmlNode>();
			for (XmlNode child = node.FirstChild; child != null; child = child.NextSibling)
			{
				if (child is XmlElement && child.Name == name)
					nodes.Add(child);
			}
			return new NodeSnapshot(nodes);
		}

		public static XmlNode LookupDecendant(this XmlNode node, string name)
		{
			foreach (XmlElement element in Descendants(node))
			{
				if (element.Name == name)
					return element;
			}
			return null;
		}

		public static XmlNodeList LookupDecendants(this XmlNode node, string name)
		{
			List<XmlNode> nodes = new List<XmlNode>();
			foreach (XmlElement element in Descendants(node))
			{
				if (element.Name == name)
					nodes.Add(element);
			}
			return new NodeSnapshot(nodes);
		}

		public static XmlNode LookupDecendantWithId(this XmlNode node, string id)
		{
			return LookupDescendantWithAttribute(node, null, "id", id);
		}

		public static XmlNode LookupDescendantWithAttribute(this XmlNode node, string elementName, string attributeName, string attributeValue)
		{
			foreach (XmlElement element in Descendants(node))
			{
				if (HasAttribute(element, elementName, attributeName, attributeValue))
					return element;
			}
			return null;
		}

		public static XmlNodeList LookupDescendantsWithAttribute(this XmlNode node, string elementName, string attributeName, string attributeValue)
		{
			List<XmlNode> nodes = new List<XmlNode>();
			foreach (XmlElement element in Descendants(node))
			{
				if (HasAttribute(element, elementName, attributeName, attributeValue))
					nodes.Add(element);
			}
			return new NodeSnapshot(nodes);
		}

		public static XmlNode LookupAncestor(this XmlNode node, string name)
		{
			for (XmlNode parent = node.ParentNode; parent != null; parent = parent.ParentNode)
			{
				if (parent is XmlElement && parent.Name == name)
					return parent;
			}
			return null;
		}

		public static int GetChildIndex(this XmlNode node)
		{
			if (node.ParentNode == null)
				return -1;

			int index = 0;
			for (XmlNode sibling = node.PreviousSibling; sibling != null; sibling = sibling.PreviousSibling)
				index++;
			return index;
		}

		public static int GetSubElementCount(this XmlNode node)
		{
			int count = 0;
			for (XmlNode child = node.FirstChild; child != null; child = child.NextSibling)
			{
				if (child is XmlElement)
					count++;
			}
			return count;
		}

		public static XmlNode AddChild(this XmlNode parent, string name)
		{
			return parent.AppendChild(XmlDocumentWrapper.CreateElement(DocumentOf(parent), name));
		}

		public static XmlNode AddChild(this XmlNode parent, string name, bool flag)
		{
			return AddChild(parent, name);
		}

		public static XmlNode AcquireChild(this XmlNode parent, string name)
		{
			return LookupChild(parent, name) ?? AddChild(parent, name);
		}

		public static void InsertChildAt(this XmlNode parent, int index, XmlNode child)
		{
			XmlNode before = index < parent.ChildNodes.Count ? parent.ChildNodes[index] : null;
			if (before == child)
				return;

			XmlDocument doc = DocumentOf(parent);
			if (child.OwnerDocument != doc)
				child = doc.ImportNode(child, true);
			parent.InsertBefore(child, before);
		}

		public static XmlNode AppendChildWithClone(this XmlNode parent, XmlNode child)
		{
			return parent.AppendChild(DocumentOf(parent).ImportNode(child, true));
		}

		public static void AppendChildren(this XmlNode parent, string xml)
		{
			foreach (XmlNode node in ParseFragment(parent, xml))
				parent.AppendChild(node);
		}

		public static void InsertAfter(this XmlNode node, string xml)
		{
			XmlNode previous = node;
			foreach (XmlNode inserted in ParseFragment(node, xml))
				previous = node.ParentNode.InsertAfter(inserted, previous);
		}

		public static void InsertBefore(this XmlNode node, string xml)
		{
			foreach (XmlNode inserted in ParseFragment(node, xml))
				node.ParentNode.InsertBefore(inserted, node);
		}

		public static XmlNode InsertWithClone(this XmlNode refNode, InsertWhere where, XmlNode node)
		{
			XmlNode clone = DocumentOf(refNode).ImportNode(node, true);
			switch (where)
			{
				case InsertWhere.BeforeNode:
					return refNode.ParentNode.InsertBefore(clone, refNode);
				case InsertWhere.AfterNode:
					return refNode.ParentNode.InsertAfter(clone, refNode);
				default:
					refNode.ParentNode.ReplaceChild(clone, refNode);
					return clone;
			}
		}

		public static XmlNode ReplaceChildWithClone(this XmlNode oldNode, XmlNode newNode)
		{
			return InsertWithClone(oldNode, InsertWhere.ReplaceNode, newNode);
		}

		public static XmlNode ReplaceChildWithClone(this XmlNode oldNode, string xml)
		{
			List<XmlNode> nodes = ParseFragment(oldNode, xml);
			foreach (XmlNode node in nodes)
				oldNode.ParentNode.InsertBefore(node, oldNode);
			oldNode.ParentNode.RemoveChild(oldNode);
			return nodes.Count > 0 ? nodes[0] : null;
		}

		public static XmlNode ReplaceName(this XmlNode node, string newName)
		{
			XmlNode renamed = XmlDocumentWrapper.CreateElement(DocumentOf(node), newName);
			foreach (XmlAttribute attribute in node.Attributes)
				renamed.Attributes.Append((XmlAttribute)attribute.CloneNode(true));
			while (node.FirstChild != null)
				renamed.AppendChild(node.FirstChild);
			if (node.ParentNode != null)
				node.ParentNode.ReplaceChild(renamed, node);
			return renamed;
		}

		public static void RemoveNode(this XmlNode node)
		{
			if (node.ParentNode != null)
				node.ParentNode.RemoveChild(node);
		}

		public static string GetAttributeString(this XmlNode node, string name)
		{
			XmlAttribute attribute = FindAttribute(node, name);
			return attribute == null ? null : attribute.Value;
		}

		public static string GetAttributeString(this XmlNode node, string name, string defaultValue, bool flag)
		{
			XmlAttribute attribute = FindAttribute(node, name);
			return attribute == null ? defaultValue : attribute.Value;
		}

		public static string GetAttributeString(this XmlNode node, string name, string defaultValue, bool flag, string ns, bool flag2)
		{
			return GetAttributeString(node, name, defaultValue, flag);
		}

		public static int GetAttributeInt(this XmlNode node, string name, int defaultValue)
		{
			int value;
			string text = GetAttributeString(node, name);
			if (text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
				return value;
			return defaultValue;
		}

		public static IUrl GetAttributeUrlResolved(this XmlNode node, string name, IUrl baseFolder)
		{
			return new Url(baseFolder, GetAttributeString(node, name));
		}

		public static void SetAttribute(this XmlNode node, string name, object value)
		{
			XmlAttribute attribute = FindAttribute(node, name);
			if (value == null)
			{
				if (attribute != null)
					attribute.OwnerElement.Attributes.Remove(attribute);
				return;
			}

			if (attribute == null)
			{
				XmlDocument doc = DocumentOf(node);
				int colon = name.IndexOf(':');
				if (colon > 0)
				{
					string prefix = name.Substring(0, colon);
					attribute = doc.CreateAttribute(prefix, name.Substring(colon + 1), XmlDocumentWrapper.NamespaceOfPrefix(node, prefix));
				}
				else
				{
					attribute = doc.CreateAttribute(name);
				}
				node.Attributes.Append(attribute);
			}
			attribute.Value = value as string ?? value.ToString();
		}

		public static void SetAttributeString(this XmlNode node, string name, string value, bool flag)
		{
			SetAttribute(node, name, value);
		}

		public static void SetAttributeString(this XmlNode node, string name, string value, bool flag, string ns)
		{
			SetAttribute(node, name, value);
		}

		public static void RemoveAttribute(this XmlNode node, string name, bool flag)
		{
			SetAttribute(node, name, null);
		}

		public static void RemoveAttribute(this XmlNode node, string name, bool flag, string ns)
		{
			SetAttribute(node, name, null);
		}

		private static XmlDocument DocumentOf(XmlNode node)
		{
			return node as XmlDocument ?? node.OwnerDocument;
		}

		/// <summary>
		/// Descendant elements in document order (the node itself excluded).
		/// </summary>
		private static IEnumerable<XmlElement> Descendants(XmlNode node)
		{
			XmlNode current = node.FirstChild;
			while (current != null)
			{
				if (current is XmlElement)
					yield return (XmlElement)current;

				if (current.FirstChild != null)
				{
					current = current.FirstChild;
					continue;
				}
				while (current != node && current.NextSibling == null)
					current = current.ParentNode;
				current = current == node ? null : current.NextSibling;
			}
		}

		private static bool HasAttribute(XmlElement element, string elementName, string attributeName, string attributeValue)
		{
			if (elementName != null && element.Name != elementName)
				return false;

			XmlAttribute attribute = FindAttribute(element, attributeName);
			return attribute != null && (attributeValue == null || attribute.Value == attributeValue);
		}

		private static XmlAttribute FindAttribute(XmlNode node, string name)
		{
			XmlAttributeCollection attributes = node.Attributes;
			if (attributes == null)
				return null;

			XmlAttribute attribute = attributes[name];
			int colon = name.IndexOf(':');
			if (attribute == null && colon > 0)
			{
				string ns = XmlDocumentWrapper.NamespaceOfPrefix(node, name.Substring(0, colon));
				if (!string.IsNullOrEmpty(ns))
					attribute = attributes[name.Substring(colon + 1), ns];
			}
			return attribute;
		}

		/// <summary>
		/// Parses XML text (any number of top-level nodes) into unattached nodes of the context's
		/// document. The TorbeTra prefix needs no declaration; unprefixed elements take the
		/// document's default namespace.
		/// </summary>
		private static List<XmlNode> ParseFragment(XmlNode context, string xml)
		{
			XmlDocument doc = DocumentOf(context);
			XmlNamespaceManager namespaces = new XmlNamespaceManager(doc.NameTable);
			namespaces.AddNamespace("TorbeTra", XmlDocumentWrapper.TorbeTraNamespace);
			string defaultNamespace = XmlDocumentWrapper.NamespaceOfPrefix(context, string.Empty);
			if (defaultNamespace.Length > 0)
				namespaces.AddNamespace(string.Empty, defaultNamespace);

			XmlParserContext parserContext = new XmlParserContext(doc.NameTable, namespaces, null, XmlSpace.None);
			XmlReaderSettings settings = new XmlReaderSettings
			{
				ConformanceLevel = ConformanceLevel.Fragment,
				DtdProcessing = DtdProcessing.Ignore,
				XmlResolver = null
			};

			List<XmlNode> nodes = new List<XmlNode>();
			using (XmlReader reader = XmlReader.Create(new StringReader(xml ?? string.Empty), settings, parserContext))
			{
				reader.Read();
				while (!reader.EOF)
				{
					XmlNode node = doc.ReadNode(reader);
					if (node == null)
						break;
					nodes.Add(node);
				}
			}
			return nodes;
		}
	}

	/// <summary>
	/// Creates, loads and saves XML documents and XHTML topics.
	/// </summary>
	public static class XmlDocumentWrapper
	{
		internal const string TorbeTraNamespace = "http://www.teltatro.com/Schemas/TorbeTra";
		private const string smXmlNamespace = "http://www.w3.org/XML/1998/namespace";

		public static XmlDocument CreateEmptyTorbeTraXhtmlTopic(bool flag)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml("<html xmlns:TorbeTra=\"" + TorbeTraNamespace + "\"><head /><body /></html>");
			return doc;
		}

		public static XmlNode CreateElement(XmlDocument doc, string qualifiedName)
		{
			int colon = qualifiedName.IndexOf(':');
			string prefix = colon > 0 ? qualifiedName.Substring(0, colon) : string.Empty;
			return doc.CreateElement(prefix, qualifiedName.Substring(colon + 1), NamespaceOfPrefix(doc, prefix));
		}

		public static void Load(XmlDocument doc, IUrl url)
		{
			string path = url.ToFileSystemPath();
			XmlReaderSettings settings = new XmlReaderSettings
			{
				DtdProcessing = DtdProcessing.Ignore,
				XmlResolver = null
			};
			using (FileStream stream = File.OpenRead(path))
			using (XmlReader reader = XmlReader.Create(stream, settings, new Uri(Path.GetFullPath(path)).AbsoluteUri))
			{
				doc.PreserveWhitespace = true;
				doc.Load(reader);
			}
			// Indentation goes (the importer walks siblings); a space between inline elements stays, as text.
			List<XmlNode> blanks = new List<XmlNode>();
			foreach (XmlNode node in doc.SelectNodes("//text()"))
			{
				if (node.NodeType == XmlNodeType.Whitespace)
					blanks.Add(node);
			}
			foreach (XmlNode blank in blanks)
			{
				if (blank.Value.Contains('\n'))
					blank.ParentNode.RemoveChild(blank);
				else
					blank.ParentNode.ReplaceChild(doc.CreateTextNode(blank.Value), blank);
			}
		}

		public static void LoadWithoutDocTypeDita(XmlDocument doc, IUrl url, bool flag)
		{
			Load(doc, url);
		}

		public static void Save(XmlDocument doc, IUrl url)
		{
			Write(doc, url, true);
		}

		public static void SaveAsXhtml(XmlDocument doc, IUrl url)
		{
			Write(doc, url, false);
		}

		/// <summary>
		/// The namespace a prefix stands for at the context node: "" is the document element's
		/// default namespace, TorbeTra and xml are fixed, others come from the declarations in scope.
		/// </summary>
		internal static string NamespaceOfPrefix(XmlNode context, string prefix)
		{
			XmlDocument doc = context as XmlDocument ?? context.OwnerDocument;
			XmlElement root = doc.DocumentElement;
			switch (prefix)
			{
				case "":
					return root != null && root.Prefix.Length == 0 ? root.NamespaceURI : string.Empty;
				case "TorbeTra":
					return TorbeTraNamespace;
				case "xml":
					return smXmlNamespace;
				default:
					XmlNode scope = context is XmlDocument ? root : context;
					return scope == null ? string.Empty : scope.GetNamespaceOfPrefix(prefix);
			}
		}

		private static void Write(XmlDocument doc, IUrl url, bool withDocType)
		{
			string path = url.ToFileSystemPath();
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
			XmlWriterSettings settings = new XmlWriterSettings
			{
				Encoding = new UTF8Encoding(false),
				Indent = false
			};
			using (XmlWriter writer = XmlWriter.Create(path, settings))
			{
				writer.WriteStartDocument();
				foreach (XmlNode child in doc.ChildNodes)
				{
					XmlDocumentType docType = child as XmlDocumentType;
					if (docType != null)
					{
						if (withDocType)
							writer.WriteDocType(docType.Name, docType.PublicId, docType.SystemId, string.IsNullOrEmpty(docType.InternalSubset) ? null : docType.InternalSubset);
					}
					else if (!(child is XmlDeclaration))
					{
						child.WriteTo(writer);
					}
				}
				writer.WriteEndDocument();
			}
		}
	}

	/// <summary>
	/// Builds a free-standing element (the root of its own document) and fills it from XML text.
	/// </summary>
	public class XmlNodeCreator
	{
		private readonly XmlNode mNode;

		private XmlNodeCreator(XmlNode node)
		{
			mNode = node;
		}

		public static XmlNodeCreator SafeCreate(string elementName)
		{
			XmlDocument doc = new XmlDocument();
			return new XmlNodeCreator(doc.AppendChild(XmlDocumentWrapper.CreateElement(doc, elementName)));
		}

		public void AppendInnerXml(string xml)
		{
			mNode.AppendChildren(xml);
		}

		public XmlNode Node
		{
			get { return mNode; }
		}
	}
}
