/*
 * Exercises the catalogue server through a TestHost. A fresh host offers only the Plain family,
 * and a registered session reads default media that carry parameter details. The host is then
 * restarted and is expected to show three media. The second test rewrites the persisted
 * persist.xml inside the callback it hands to Restart, so that a stored family name no longer
 * exists. It then expects every one of the three catalogue media to come back as Plain.
 */
using System.IO;
using System.Linq;
using Ixvera.IFace.Mcat;
using Xunit;

namespace Mcat2.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartsRegistersReadsDefaultMediaAndStopsKeepingTheCatalogue()
        {
            using var host = new TestHost();
            // A fresh data folder offers exactly one family, so any extra seeded family breaks
            // this array comparison.
            Assert.Equal(new[] { "Plain" }, host.Host.Server.MediaFamilyNames);
            var session = host.Register();
            var defaultMedia = session.GetDefaultMedia();
            Assert.Equal("Plain", defaultMedia.Media.ProductSpecificParameters.MediaFamily);
            Assert.Contains(defaultMedia.ParameterDetails, d => d.Key == "measured_x_sheet_size_lef");
            session.Unregister();

            host.Restart();
            // Three is the starting media count that the other tests also rely on.
            Assert.Equal(3, host.Host.Server.NumberOfMedia);
        }

        [Fact]
        public void MediaStoredWithAnUnknownFamilyComeBackWithTheDefaultFamily()
        {
            using var host = new TestHost();
            host.Restart(() =>
            {
                var file = Path.Combine(host.DataFolder, "persist.xml");
                var text = File.ReadAllText(file);
                // The expected text includes a newline and fixed indentation, so the match depends
                // on the exact layout of the persisted XML, not just its content.
                const string family = "<Attribute id=\"RA_KEY\">media_family</Attribute>\n              <Attribute id=\"RA_VALUE\">Plain</Attribute>";
                // Checking first makes a change of file format fail here instead of leaving Plain
                // in place and letting the test pass without testing anything.
                Assert.Contains(family, text);
                File.WriteAllText(file, text.Replace(family, family.Replace(">Plain<", ">Gone<")));
            });
            var it = host.Register().OpenCatalog();
            var families = Enumerable.Range(0, 3).Select(_ => { it.GetNextMedia(out var m); return m.ProductSpecificParameters.MediaFamily; });
            Assert.Equal(new[] { "Plain", "Plain", "Plain" }, families);
        }
    }
}
