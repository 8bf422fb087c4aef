/*
 * Checks how NPIMConfigReader turns task summary XML into MIME types and named applications, and
 * that a failed parse leaves the earlier result in place.
 */
using System.Linq;
using NClientSync;
using Xunit;

namespace NClientSync.Tests
{
    public class ConfigReaderTests
    {
        /// <summary>
        /// From these expectations, Tasks maps to no type and Notes to text/plain, and calendar and
        /// BOOKMARKS match despite their case. The nameless second application still adds its Notes
        /// type to the overall list, but GetApplications leaves it out.
        /// </summary>
        const string Summary =
            "<task-summary>" +
            "<pim-app name=\"Outlook\"><category name=\"Contacts\"/><category name=\"calendar\"/><category name=\"Tasks\"/></pim-app>" +
            "<pim-app><category name=\"Notes\"/></pim-app>" +
            "<pim-app name=\"Browser\"><category name=\"BOOKMARKS\"/></pim-app>" +
            "</task-summary>";

        [Fact]
        public void MapsKnownCategoriesAndSkipsNamelessApplications()
        {
            NPIMConfigReader reader = new NPIMConfigReader();
            Assert.True(reader.TryParse(Summary));

            Assert.Equal(new[] { "text/x-vcard", "text/x-vcalendar", "text/plain", "text/x-vbookmark" }, reader.GetMimeTypes());

            NPIMApplication[] apps = reader.GetApplications();
            Assert.Equal(new[] { "Outlook", "Browser" }, apps.Select(a => a.Name));
            Assert.Equal(new[] { "text/x-vcard", "text/x-vcalendar" }, apps[0].MimeTypes);
            Assert.Equal(new[] { "text/x-vbookmark" }, apps[1].MimeTypes);
        }

        [Fact]
        public void MalformedXmlDoesNotParse()
        {
            NPIMConfigReader reader = new NPIMConfigReader();
            Assert.False(reader.TryParse("<task-summary><pim-app>"));
            // Null is rejected like malformed XML. With nothing parsed yet, GetMimeTypes returns
            // an empty array rather than null.
            Assert.False(reader.TryParse(null));
            Assert.Empty(reader.GetMimeTypes());

            // A failed parse keeps the summary parsed before it.
            Assert.True(reader.TryParse(Summary));
            Assert.False(reader.TryParse("<task-summary><pim-app>"));
            // The four types from the good parse survive the failed one.
            Assert.Equal(4, reader.GetMimeTypes().Length);
        }
    }
}
