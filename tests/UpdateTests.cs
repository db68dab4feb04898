using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LimiarLauncher;
using Xunit;

namespace LimiarTests
{
    public class UpdateTests : Workspace
    {
        /// <summary>
        /// Sorted folder names, so expected and found installs compare regardless of listing order.
        /// </summary>
        static string[] Versions(string root)
        {
            return Directory.GetDirectories(Path.Combine(root, "versions")).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        static string Cfg(string directory)
        {
            return File.ReadAllText(Path.Combine(directory, "online.cfg"));
        }

        [Fact]
        public async Task FirstInstallPutsTheFilesIntoANewVersionFolder()
        {
            string game = Game(1024 * 1024), root = Folder("root");
            await Update(root, game, 1, 0);
            Installed installed = UpdateEngine.ReadInstalled(root);
            Assert.Equal(1, installed.build);
            // The recorded directory is relative to root: the build number, a dash and 32 hex
            // digits.
            Assert.Matches("^versions/1-[0-9a-f]{32}$", installed.directory);
            string directory = Path.Combine(root, installed.directory);
            foreach (string name in UpdateEngine.Allowed)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(game, name)), File.ReadAllBytes(Path.Combine(directory, name)));
            }
            // online.cfg gets the release's server address, quoted.
            Assert.Contains("url=\"ws://127.0.0.1:8081\"", Cfg(directory));
        }

        [Fact]
        public async Task ChunkedUpdateDownloadsOnlyChangedBlocksAndKeepsThePreviousInstall()
        {
            const int size = 8 * 1024 * 1024;
            string game = Game(size), root = Folder("root"), pck = Path.Combine(game, "Limiar.pck");
            // The first install uses schema 0 (whole files), and the next two use schema 2
            // (blocks).
            string first = (await Update(root, game, 1, 0)).directory;
            using (var stream = new FileStream(pck, FileMode.Open))
            {
                stream.Position = size / 2;
                // Changes 4 bytes in the middle of the pck, so only the blocks around that point
                // differ.
                stream.Write(new byte[] { 1, 2, 3, 4 }, 0, 4);
            }
            // Cleared so the progress lines counted below come only from the second update.
            Status.Clear();
            string second = (await Update(root, game, 2, 2)).directory;
            Assert.Equal(File.ReadAllBytes(pck), File.ReadAllBytes(Path.Combine(root, second, "Limiar.pck")));
            // The last "N MB recebidos" line of the update; it must be below 8 (8 MiB / 1048576),
            // showing that fewer than all blocks were fetched.
            int received = Status.Select(line => Regex.Match(line, "(\\d+) MB recebidos")).Where(m => m.Success)
                .Select(m => int.Parse(m.Groups[1].Value)).Last();
            Assert.True(received < size / 1048576, received + " MB recebidos");
            // Both the previous and the new install are kept.
            Assert.Equal(new[] { first, second }.Select(Path.GetFileName).OrderBy(n => n), Versions(root));
            // Downloaded blocks are removed from update-cache/chunks once the install is done.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "update-cache", "chunks")));
            File.AppendAllText(pck, "3");
            string third = (await Update(root, game, 3, 2)).directory;
            // After a third build only the second and third installs remain, so the oldest one was
            // removed.
            Assert.Equal(new[] { second, third }.Select(Path.GetFileName).OrderBy(n => n), Versions(root));
        }

        [Fact]
        public async Task SameBuildRepairsADamagedInstallAndOnlyRefreshesAWholeOne()
        {
            string game = Game(1024 * 1024), root = Folder("root");
            string damaged = Path.Combine(root, (await Update(root, game, 1, 0)).directory);
            // Breaks the pck of the install that installed.json points at.
            File.WriteAllText(Path.Combine(damaged, "Limiar.pck"), "damaged");
            // Updating to the same build again must rebuild into a new folder with correct
            // content.
            string repaired = Path.Combine(root, (await Update(root, game, 1, 0)).directory);
            Assert.NotEqual(damaged, repaired);
            Assert.Equal(File.ReadAllBytes(Path.Combine(game, "Limiar.pck")), File.ReadAllBytes(Path.Combine(repaired, "Limiar.pck")));
            string[] before = Versions(root);
            // Build 2 with the same files but another server address must reuse the repaired
            // folder, adding no version folder. It must raise the recorded build to 2 and rewrite
            // online.cfg.
            Installed refreshed = await Update(root, game, 2, 0, "wss://game.example/");
            Assert.Equal(before, Versions(root));
            Assert.Equal(2, UpdateEngine.ReadInstalled(root).build);
            Assert.Equal(repaired, Path.Combine(root, refreshed.directory));
            Assert.Contains("url=\"wss://game.example/\"", Cfg(repaired));
        }

        [Fact]
        public async Task UpdateRefusesAnOlderBuildAndANonLoopbackHttpAddress()
        {
            string game = Game(1024), root = Folder("root");
            // Pretends build 5 is installed, so the release's build 4 is older.
            File.WriteAllText(Path.Combine(root, "installed.json"), "{\"build\":5,\"directory\":\".\"}");
            var older = await Assert.ThrowsAsync<InvalidDataException>(() => Update(root, game, 4, 0));
            Assert.Equal("O servidor anunciou uma versão anterior.", older.Message);
            Status.Clear();
            // A request would fail to resolve this host, so this error shows none was made.
            var address = await Assert.ThrowsAsync<InvalidDataException>(() => UpdateEngine.Update(root,
                "http://update.invalid/manifest.json", Status.Add, CancellationToken.None));
            Assert.Equal("Endereço de atualização inválido.", address.Message);
            // No progress text at all, so the address was refused before any work started.
            Assert.Empty(Status);
        }

        [Fact]
        public void LaunchInstalledNeedsBothFiles()
        {
            // Only Limiar.exe is written, so Limiar.pck is missing from the recorded install.
            string root = Folder("root"), directory = Folder("root/versions/1-0123456789abcdef0123456789abcdef");
            File.WriteAllText(Path.Combine(directory, "Limiar.exe"), "");
            UpdateEngine.WriteAtomic(Path.Combine(root, "installed.json"),
                UpdateEngine.Json.Serialize(new Installed { build = 1, directory = "versions/1-0123456789abcdef0123456789abcdef" }));
            Assert.Throws<FileNotFoundException>(() => UpdateEngine.LaunchInstalled(root));
        }
    }
}
