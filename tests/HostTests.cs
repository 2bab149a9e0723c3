using System.Linq;
using Xunit;

namespace Mcat2.Tests
{
    public class HostTests
    {
        [Fact]
        public void StartsRegistersReadsDefaultMediaAndStopsKeepingTheCatalogue()
        {
            using var host = new TestHost();
            Assert.Equal(new[] { "Plain" }, host.Host.Server.MediaFamilyNames);
            var session = host.Register();
            var defaultMedia = session.GetDefaultMedia();
            Assert.Equal("Plain", defaultMedia.Media.ProductSpecificParameters.MediaFamily);
            Assert.Contains(defaultMedia.ParameterDetails, d => d.Key == "measured_x_sheet_size_lef");
            session.Unregister();

            host.Restart();
            Assert.Equal(3, host.Host.Server.NumberOfMedia);
        }
    }
}
