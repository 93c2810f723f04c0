/*
 * Calls Program's self-check entry points and checks their summary strings, or the message of the
 * exception they throw. Each test gets its own new temporary folder.
 */
using System.IO;
using Xunit;

namespace RenbeRix.Tests {
    public class PackageTests {
        [Fact]
        public void SelfTestFindsEveryPackagedFileWithItsHash() {
            Assert.EndsWith("EXE/resource checks passed. No installer, cleanup, startup task or reboot executed.", Program.SelfTest());
        }
        [Fact]
        public void ProgressMigrationKeepsStateAndLogsButNotOldCode() {
            Assert.StartsWith("7 migration checks passed", Program.TestProgressCopy(WindowTests.NewFolder()));
        }
        [Fact]
        public void PreviousRunOutsideTheRootIsRefused() {
            // A new temporary folder lies outside the allowed root, so it must be refused with
            // this exact message.
            var error = Assert.Throws<IOException>(() => Program.CheckPreviousRun(WindowTests.NewFolder()));
            Assert.Equal("Devam klasörü kapsam dışı.", error.Message);
        }
    }
}
