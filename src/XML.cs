/*
 * Reads and writes an XML settings file rooted at appSettings, with single values in add elements
 * matched by key and a key/value list under items. The document loads once in the constructor, and
 * each setter saves the whole file at once. Apart from a malformed or unreadable file, exceptions are
 * swallowed, so failures show only as empty results or unchanged files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Xml;

namespace PublicSphere
{
    /// <summary>方便操作配置文件的类</summary>
    public class XML
    {
        /// <summary>配置文件的路径</summary>
        private string xmlPath = string.Empty;
        private XmlDocument doc;

        /// <summary>
        /// doc is created before Load, so if the file or its folder is missing the object still works
        /// against an empty document and every read returns empty; a malformed or unreadable file throws.
        /// </summary>
        public XML(string path)
        {
            xmlPath = path;
            try
            {
                doc = new XmlDocument();
                doc.Load(xmlPath);
            }
            catch (System.IO.FileNotFoundException)
            {
            }
            catch (System.IO.DirectoryNotFoundException)
            {
            }
        }

        /// <summary>配置参数[要验证的类型]</summary>
        public string Types
        {
            get
            {
                return GetValue("verify_types");
            }
            set
            {
                SetValue("verify_types", value);
            }
        }

        /// <summary>配置参数[要验证的文件]</summary>
        public string Files
        {
            get
            {
                return GetValue("verify_files");
            }
            set
            {
                SetValue("verify_files", value);
            }
        }

        /// <summary>
        /// Returns the value of the first add whose key matches exactly and case-sensitively, or an
        /// empty string when none matches. An add without a key ahead of the match, or a match
        /// without a value, throws inside and also yields empty.
        /// </summary>
        private string GetValue(string key)
        {
            string result = string.Empty;
            try
            {
                var nodes = doc.SelectNodes("appSettings/add").Cast<XmlElement>().Where(e => e.Attributes["key"].Value.Equals(key));
                if (nodes.Any())
                {
                    result = nodes.First().Attributes["value"].Value;
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Only updates an existing add; an unknown key changes nothing and nothing is saved.
        /// </summary>
        private void SetValue(string key, string value)
        {
            try
            {
                var nodes = doc.SelectNodes("appSettings/add").Cast<XmlElement>().Where(e => e.Attributes["key"].Value.Equals(key));
                if (nodes.Any())
                {
                    nodes.First().Attributes["value"].Value = value;
                    doc.Save(xmlPath);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The first item with a given key wins and later duplicates are ignored; if an item lacks
        /// an attribute, the pairs collected before it are returned.
        /// </summary>
        public Dictionary<string, string> GetItems()
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            try
            {
                var items = doc.SelectNodes("appSettings/items/item").Cast<XmlElement>();
                if (items.Any())
                {
                    items.ToList().ForEach(item =>
                    {
                        var key = item.Attributes["key"].Value ?? string.Empty;
                        var value = item.Attributes["value"].Value ?? string.Empty;
                        if (!result.ContainsKey(key))
                        {
                            result.Add(key, value);
                        }
                    });
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        public void SetItems(Dictionary<string, string> items)
        {
            // A null or empty dictionary leaves the file unchanged, so the items list cannot be
            // emptied this way.
            if (items?.Count > 0)
            {
                try
                {
                    var node = doc.SelectSingleNode("appSettings/items");
                    if (node == null)
                    {
                        node = doc.SelectSingleNode("appSettings");
                        node = node.AppendChild(doc.CreateNode(XmlNodeType.Element, "items", string.Empty));
                    }
                    else
                    {
                        // Clears the old item elements before the new set is written.
                        node.RemoveAll();
                    }

                    // Keys and values are escaped for XML, and the line breaks and spaces put the
                    // items on separate indented lines in the saved file.
                    node.InnerXml = $"{string.Join("\r\n    ", items.Select(kvp => $"<item key=\"{SecurityElement.Escape(kvp.Key)}\" value=\"{SecurityElement.Escape(kvp.Value)}\" />"))}\r\n  ";

                    doc.Save(xmlPath);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
