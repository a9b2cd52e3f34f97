using LormeNix.Common.Properties;
using Xunit;

namespace LormeNix.Tests.Common
{
    public class ServerModeTests
    {
        [Fact]
        public void HelpSwitch_PrintsTheUsageAndExitsZero()
        {
            string output;
            // The help switch counts as a successful run, so the exit code is 0 and not the
            // usage-error code.
            Assert.Equal(0, ConnectorProcess.Run(out output, "/?"));
            Assert.Contains(LocalizableResourcesUI.CommandLineHelp_Header, output);
            Assert.Contains(LocalizableResourcesUI.CommandLineHelp_PressEnter, output);
        }

        [Fact]
        public void ServiceMode_WithoutConnectOrSelectString_PrintsEachMissingOneAndExitsOne()
        {
            string output;
            // Both missing strings are reported in one run, so validation does not stop at the
            // first one it finds.
            Assert.Equal(1, ConnectorProcess.Run(out output, "-mode", "service"));
            Assert.Contains(LocalizableResourcesUI.CommandLineConnectStringMustBeSpecified, output);
            Assert.Contains(LocalizableResourcesUI.CommandLineSelectStringMustBeSpecified, output);

            // The mode name is read without regard to case, and a given connect string is not reported.
            Assert.Equal(1, ConnectorProcess.Run(out output, "/mode", "SERVICE", "-connectstring", "url=http://127.0.0.1/;"));
            Assert.DoesNotContain(LocalizableResourcesUI.CommandLineConnectStringMustBeSpecified, output);
            Assert.Contains(LocalizableResourcesUI.CommandLineSelectStringMustBeSpecified, output);
        }
    }
}
