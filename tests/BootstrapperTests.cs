/*
 * Checks how Option turns command-line switches into its Install, Uninstall and Silent flags; with
 * no arguments all three stay off.
 */
using Examples.Bootstrapper;
using Xunit;

namespace Tests
{
    public class BootstrapperTests
    {
        /// <summary>
        /// The cases use the /, -- and - prefixes and mixed case; /quiet sets install and silent,
        /// while --Update sets install alone.
        /// </summary>
        [Theory]
        [InlineData(new string[0], false, false, false)]
        [InlineData(new[] { "/quiet" }, true, false, true)]
        [InlineData(new[] { "--Update" }, true, false, false)]
        [InlineData(new[] { "-uninstall" }, false, true, false)]
        public void SwitchesSetTheInstallUninstallAndSilentOptions(string[] args, bool install, bool uninstall, bool silent)
        {
            var option = new Option(args);

            Assert.Equal(new[] { install, uninstall, silent }, new[] { option.Install, option.Uninstall, option.Silent });
        }
    }
}
