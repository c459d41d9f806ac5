/*
 * Reads typed settings from the child elements of an XML node. Each reader returns its default, or
 * an empty collection, when an element is missing, empty or cannot be parsed, instead of throwing.
 */
using System;
using System.Xml;
using System.Collections;
using System.Drawing;

namespace VideoOS.Central.Server.Config
{
	internal class NodeUtil
	{
		/// <summary>
		/// Empty text is treated the same as a missing element and gives the default.
		/// </summary>
		internal static string InnerText(XmlNode node,string id,string defaultText)
		{
			string text = InnerText(node, id);
			if(text == "") 
				return defaultText;
			return text;
		}

		/// <summary>
		/// Only the first child element with that name is read.
		/// </summary>
		internal static string InnerText(XmlNode node,string id)
		{
			XmlElement element = node[id];
			if (element != null)
				return element.InnerText;
			return "";
		}

		internal static int InnerInt(XmlNode node, string id, int defaultInt)
		{
			XmlElement element = node[id];
			if (element != null)
			{
				try
				{
					// Anything that is not a base-10 Int32, including overflow, falls back to the
					// default.
					return Convert.ToInt32(element.InnerText, 10);
				}
				catch (Exception)
				{
					return defaultInt;
				}
			}
			else
				return defaultInt;
		}

		internal static Hashtable InnerList(XmlNode node,string id)
		{
			Hashtable ht = new Hashtable();
			if (node != null)
			{
				try
				{
					// The children of the node itself are read; a duplicate text is kept once.
					foreach (XmlNode n in node)
					{
						string s = n.InnerText;
						if(s != "")
							ht[s] = "";
					}
				}
				catch (Exception)
				{}
			}
			return ht;
		}

		internal static Hashtable InnerListAttr(XmlNode node,string id, string attr1, string attr2)
		{
			Hashtable ht = new Hashtable();
			if (node != null)
			{
				try
				{
					foreach (XmlNode n in node)
					{
						// A child missing either attribute (or a comment or text) is skipped.
						if (n.Attributes == null || n.Attributes[attr1] == null || n.Attributes[attr2] == null)
							continue;
						string att1 = n.Attributes[attr1].InnerText;
						string att2 = n.Attributes[attr2].InnerText;
						if(att1 != "" && att2 != "")
							ht.Add(att1, att2);
					}
				}
				catch (Exception)
				{}
			}
			return ht;
		}

		internal static System.Collections.Generic.List<string> InnerStringList(XmlNode node)
		{
			System.Collections.Generic.List<string> ret = new System.Collections.Generic.List<string>();
			if (node != null)
			{
				try
				{
					foreach (XmlNode n in node)
					{
						string s = n.InnerText;
						if (s != "")
							ret.Add(s);
					}
				}
				catch (Exception)
				{ }
			}
			return ret;
		}

		internal static Color InnerColor(XmlNode node,string colorTx,Color defaultColor)
		{
			try
			{
				// The placeholder "x" never parses, so a missing or empty element falls through to
				// the default colour.
				string colorText = NodeUtil.InnerText(node, colorTx, "x");
				int argb = int.Parse(colorText, System.Globalization.NumberStyles.Number);
				// The integer is read as ARGB with alpha in the top byte: "-65536" (0xFFFF0000)
				// gives opaque red, while 16711680 (0x00FF0000) gives red with zero alpha.
				return Color.FromArgb(argb);
			}
			catch(Exception)
			{
				return defaultColor;
			}
		}
	}
}
