/*
 * Pairs a category name with its MIME type for NPIMConfigReader's lookup table. Both getters
 * return an empty string in place of null.
 */
namespace NClientSync
{
    internal class NPIMCategoryItem
    {
        private string _name;
        private string _mimeType;

        public NPIMCategoryItem(string name, string mimeType)
        {
            _name = name;
            _mimeType = mimeType;
        }

        public string Name { get { return _name ?? ""; } }
        public string MimeType { get { return _mimeType ?? ""; } }
    }

}
