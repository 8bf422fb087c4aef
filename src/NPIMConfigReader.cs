/*
 * Parses the task-summary XML returned by the task-access session and maps its category names to
 * MIME types through a fixed table. TryParse must succeed first. Until then the navigator is null,
 * and GetApplications and GetMimeTypes return empty arrays. GetApplications groups the MIME types
 * by application, while GetMimeTypes flattens them across all applications.
 */
using System;
using System.Xml.XPath;
using System.Xml;
using System.Collections.Generic;
using Nokia.MPlatform.MSynchronizationService;
using Nokia.MPlatform.MItems;
using Nokia.NLib;

namespace NClientSync
{
    internal class NPIMConfigReader
    {
        private XmlDocument _document;
        private XPathNavigator _navigator;
        /// <summary>
        /// Names are matched ordinal and case-insensitively. A name not in this table maps to null,
        /// and that category is dropped.
        /// </summary>
        protected static readonly NPIMCategoryItem[] CategoryMap = new NPIMCategoryItem[]
        {
            new NPIMCategoryItem("Calendar", "text/x-vcalendar"),
            new NPIMCategoryItem("Contacts", "text/x-vcard"),
            new NPIMCategoryItem("Notes", "text/plain"),
            new NPIMCategoryItem("Bookmarks", "text/x-vbookmark")
        };

        public bool TryParse(string xmlConfig)
        {
            try
            {
                // A new document each time: LoadXml empties the one it loads into even when it
                // fails, and the previous navigator still reads the old one.
                _document = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities that
                // the XML refers to.
                _document.XmlResolver = null;
                _document.LoadXml(xmlConfig);
                _navigator = _document.CreateNavigator();
            }
            catch (Exception)
            {
                // Null, empty or malformed input returns false. The navigator from an earlier
                // successful parse stays in place.
                return false;
            }
            return true;
        }

        public NPIMApplication[] GetApplications()
        {
            List<NPIMApplication> appList = new List<NPIMApplication>();
            if (null != _navigator)
            {
                // This path is relative to the document root, so the root element must be
                // task-summary for anything to match.
                string expression = "task-summary/pim-app";
                XPathNodeIterator appIterator = _navigator.Select(expression);
                while (appIterator.MoveNext())
                {
                    // An application without a name is skipped. One whose categories are all
                    // unknown is still added, with an empty MIME type array.
                    string name = appIterator.Current.GetAttribute("name", "");
                    if (!String.IsNullOrEmpty(name))
                    {
                        List<string> mimeTypeList = new List<string>();

                        XPathNodeIterator categoryIterator = appIterator.Current.Select("category");
                        while (categoryIterator.MoveNext())
                        {
                            string categoryName = categoryIterator.Current.GetAttribute("name", "");
                            if (!String.IsNullOrEmpty(categoryName))
                            {
                                string mimeType = GetMimeTypeFromCategoryName(categoryName);
                                if (!String.IsNullOrEmpty(mimeType))
                                {
                                    mimeTypeList.Add(mimeType);
                                }
                            }
                        }

                        appList.Add(new NPIMApplication(name, mimeTypeList.ToArray()));

                    }
                }
            }

            return appList.ToArray();
        }

        /// <summary>
        /// Returns array of supported mime types
        /// </summary>
        public string[] GetMimeTypes()
        {
            List<string> retArr = new List<string>();
            if (null != _navigator)
            {
                // Duplicates are kept. Two applications that both list Contacts yield
                // "text/x-vcard" twice.
                string expression = "task-summary/pim-app/category";
                XPathNodeIterator categoryIterator = _navigator.Select(expression);
                while (categoryIterator.MoveNext())
                {
                    string name = categoryIterator.Current.GetAttribute("name", "");
                    if (!String.IsNullOrEmpty(name))
                    {
                        string mimeType = GetMimeTypeFromCategoryName(name);
                        if (!String.IsNullOrEmpty(mimeType))
                        {
                            retArr.Add(mimeType);
                        }

                    }
                }
            }

            return retArr.ToArray();
        }

        /// <summary>
        /// Returns the first table entry that matches, or null when no entry matches.
        /// </summary>
        protected string GetMimeTypeFromCategoryName(string name)
        {
            foreach (NPIMCategoryItem item in CategoryMap)
            {
                if (item.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return item.MimeType;
                }
            }

            return null;
        }
    }
}
