/*
 * Runs the built xMYCep.dll as a child process and checks its console output. GENKEY prints a
 * random 32-character key of letters and digits. A missing parameter stops startup before the host
 * starts.
 */
using System.Text.RegularExpressions;
using Xunit;

namespace xMYCep.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void GenKey_PrintsAFreshKeyOfLettersAndDigits()
        {
            string Key()
            {
                using var run = new Proc("xMYCep.dll", AppContext.BaseDirectory, "GENKEY");
                Assert.True(run.Exited(30));
                return Regex.Match(run.Output, "^Key is: ([A-Za-z0-9]{32})$", RegexOptions.Multiline).Groups[1].Value;
            }

            var first = Key();
            Assert.Equal(32, first.Length);
            // A second run must print a different key.
            Assert.NotEqual(first, Key());
        }

        [Fact]
        public void ParameterError_StopsTheStartBeforeTheHostRuns()
        {
            using var run = new Proc("xMYCep.dll", AppContext.BaseDirectory, "--GatewayDomain", "gw.corp.example", "--GatewayPort", "7001", "--ConnsDomain", "conns.corp.example");
            Assert.True(run.Exited(30));
            Assert.Contains("Parameter errors in Service init:", run.Output);
            Assert.Contains(" • Missing required parameter: --ConnsPort", run.Output);
            // Only the missing --ConnsPort is reported, because the given domains pass validation.
            // The missing "Gateway:" text shows the start stopped before that point.
            Assert.DoesNotContain("must be a valid IP address or domain name", run.Output);
            Assert.DoesNotContain("Gateway:", run.Output);
        }
    }
}
