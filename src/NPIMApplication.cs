/*
 * Holds a PIM application name and the MIME types that NPIMConfigReader.GetApplications mapped
 * from its categories. The array is returned exactly as it was passed in.
 */
using System;

namespace NClientSync
{
    internal class NPIMApplication
    {
        private String _name;
        private String[] _mimeTypes;

        public NPIMApplication(String name, String[] mimeTypes)
        {
            _name = name;
            _mimeTypes = mimeTypes;
        }

        public String Name { get { return _name; } }
        public String[] MimeTypes { get { return _mimeTypes; } }
    }
}
