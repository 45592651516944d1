using System.Linq;
using WindowsUpdate;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// The update version list (WindowsUpdate.VersionLib): versions are kept newest first by their
    /// dotted numbers, and one name is kept once.
    /// </summary>
    public class AccountsUpdatesTests
    {
        [Fact]
        public void VersionsAreKeptNewestFirstByNumberNotByText()
        {
            var lib = new VersionLib();
            lib.AddVersion("1.2.10");
            lib.AddVersion("1.10.0");
            lib.AddVersion("1.2.9");
            lib.AddVersion(" 1.2.10 ");

            Assert.Equal(new[] { "1.10.0", "1.2.10", "1.2.9" }, lib.versions.Select(v => v.name).ToArray());
        }
    }
}
