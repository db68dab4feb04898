/*
 * Runs setup's --extract-test twice into the same target. Each run must return 0 and leave every
 * file byte-equal to its embedded resource, so a second run over existing files still succeeds. A
 * target that is an existing file must make Main return 1.
 */
using System.IO;
using Xunit;

namespace LimiarTests
{
    public class SetupTests : Workspace
    {
        [Fact]
        public void ExtractTestUnpacksTheEmbeddedFilesAgainAndFailsOnAFile()
        {
            string target = Path.Combine(Work, "LIMIAR");
            for (int run = 0; run < 2; run++)
            {
                Assert.Equal(0, LimiarSetup.Program.Main(new[] { "--extract-test", target }));
                foreach (string name in new[] { "LimiarLauncher.exe", "bootstrap.json" })
                {
                    var embedded = new MemoryStream();
                    typeof(LimiarSetup.Program).Assembly.GetManifestResourceStream(name).CopyTo(embedded);
                    Assert.Equal(embedded.ToArray(), File.ReadAllBytes(Path.Combine(target, name)));
                }
            }
            Assert.Equal(1, LimiarSetup.Program.Main(new[] { "--extract-test", Path.Combine(target, "bootstrap.json") }));
        }
    }
}
