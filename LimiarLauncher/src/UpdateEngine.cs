/*
 * Fetches a signed release manifest, verifies it, and installs the two game files into a new
 * versioned directory under the launcher root. Update is the entry point: it reads the
 * installed.json pointer through ReadInstalled, downloads the manifest with a size cap and a short
 * timeout, and checks it with Verify. If the current files already match, only online.cfg and the
 * build number are rewritten; otherwise the files are staged in versions/<build>-<guid>, each one
 * checked by size and SHA-256, and installed.json is committed atomically before older versions
 * and cached chunks are pruned. Paths derived from data pass through SafeDirectory, and cleanup
 * refuses reparse points through ManagedPathWithoutLinks. LaunchInstalled starts the executable
 * from the directory that installed.json names.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace LimiarLauncher
{
    public static class UpdateEngine
    {
        /// <summary>
        /// 8 MiB (8,388,608). It caps the raw manifest bytes in Update, the character count in
        /// Verify and the serializer's MaxJsonLength.
        /// </summary>
        public const int ManifestLimit = 8 * 1024 * 1024;
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer
        { MaxJsonLength = ManifestLimit };
        /// <summary>
        /// Together with the exact file count of two and the duplicate check in Verify, a valid
        /// manifest lists each of these names exactly once.
        /// </summary>
        public static readonly string[] Allowed = new string[] { "Limiar.exe", "Limiar.pck" };

        /// <summary>
        /// Reads the embedded resource "UpdatePublicKey" as text; Verify feeds it to FromXmlString,
        /// so the resource must hold RSA key XML.
        /// </summary>
        public static string PublicKey()
        {
            using (var source = new StreamReader(
                Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePublicKey")))
            {
                return source.ReadToEnd();
            }
        }

        // Validates the signature, structure and confinement constraints of a manifest.
        public static Release Verify(string document)
        {
            // Length counts characters, and the check runs before any deserialization work.
            if (document.Length > ManifestLimit)
            {
                throw new InvalidDataException("Manifesto muito grande.");
            }
            var envelope = Json.Deserialize<Envelope>(document);
            if (envelope == null || envelope.payload == null || envelope.signature == null)
            {
                throw new InvalidDataException("Manifesto incompleto.");
            }
            // The signature covers the decoded payload bytes, not the envelope, and the release is
            // parsed only from these bytes after verification. Malformed base64 throws
            // FormatException rather than InvalidDataException.
            byte[] payload = Convert.FromBase64String(envelope.payload);
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key from being saved in a persistent key container.
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(PublicKey());
                // RSACryptoServiceProvider.VerifyData checks a PKCS#1 v1.5 signature over the
                // SHA-256 hash of the payload.
                if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"),
                    Convert.FromBase64String(envelope.signature)))
                {
                    throw new InvalidDataException("Assinatura da atualização inválida.");
                }
            }
            Release release = Json.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // Accepts only schema 0 (whole-file downloads) or schema 2 (chunked), a build of at
            // least 1, and exactly two file entries.
            if (release == null || release.build < 1 || release.files == null
                || release.files.Length != 2
                || (release.schema != 0 && release.schema != 2))
            {
                throw new InvalidDataException("Versão inválida.");
            }
            if (release.schema == 2 && release.chunking != ChunkedUpdate.Algorithm)
            {
                throw new InvalidDataException("Formato de atualização incompatível.");
            }
            // Ordinal set: because Allowed has two names and files has two entries, a duplicate
            // name would otherwise let one file go missing.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ReleaseFile file in release.files)
            {
                // Each size must be between 1 and 34,359,738,368 bytes (32 GiB), and each hash
                // must be 64 lowercase hex digits.
                if (file == null || !Allowed.Contains(file.name) || !seen.Add(file.name)
                    || file.size < 1 || file.size > 34359738368L || !ValidHash(file.sha256))
                {
                    throw new InvalidDataException("Arquivo de atualização inválido.");
                }
                // The URL must equal this exact string. For example, schema 2, build 7 gives
                // "/releases/7/<sha256>/Limiar.pck", and schema 0 gives "/files/Limiar.exe". The
                // leading slash makes Update resolve it against the manifest host's root.
                string url = release.schema == 2
                    ? "/releases/" + release.build + "/" + file.sha256 + "/" + file.name
                    : "/files/" + file.name;
                if (file.url != url)
                {
                    throw new InvalidDataException("Caminho de download inválido.");
                }
                if (release.schema == 2)
                {
                    // A schema 2 file needs between 1 and 65,536 chunk entries.
                    if (file.chunks == null || file.chunks.Length < 1
                        || file.chunks.Length > 65536)
                    {
                        throw new InvalidDataException("Índice de blocos inválido.");
                    }
                    // Chunks must tile the file contiguously from offset 0. For example, sizes 4
                    // and 6 need offsets 0 and 4, and their total of 10 must equal file.size.
                    long checkedBytes = 0;
                    foreach (ReleaseChunk chunk in file.chunks)
                    {
                        if (chunk == null || !ValidHash(chunk.sha256)
                            || chunk.size < 1 || chunk.size > ChunkedUpdate.Max
                            || chunk.offset != checkedBytes)
                        {
                            throw new InvalidDataException("Bloco de atualização inválido.");
                        }
                        checkedBytes += chunk.size;
                    }
                    if (checkedBytes != file.size)
                    {
                        throw new InvalidDataException("Tamanho do índice inválido.");
                    }
                }
            }
            Uri server;
            // The game server must use wss; plain ws is accepted only for a loopback host.
            if (!Uri.TryCreate(release.server_url, UriKind.Absolute, out server)
                || (server.Scheme != "wss"
                    && (server.Scheme != "ws" || !server.IsLoopback)))
            {
                throw new InvalidDataException("Servidor de jogo inválido.");
            }
            return release;
        }

        /// <summary>
        /// Produces 64 lowercase hex digits without dashes, the same form ValidHash accepts and the
        /// manifests carry.
        /// </summary>
        public static string Digest(string path)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(stream))
                    .Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Uppercase hex is rejected, so manifest hashes must be lowercase.
        /// </summary>
        public static bool ValidHash(string value)
        {
            return value != null && value.Length == 64
                && value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));
        }

        /// <summary>
        /// Returns true only when the directory lies strictly below the root (the root itself fails
        /// the prefix test) and no existing directory from it up to and including the root is a
        /// reparse point. For root C:\L and C:\L\versions\5-x, it checks C:\L\versions\5-x, then
        /// C:\L\versions, then C:\L, and returns true. Directories that don't exist yet are
        /// skipped.
        /// </summary>
        private static bool ManagedPathWithoutLinks(string root, string directory)
        {
            string rootPath = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(directory);
            // Appending the separator keeps a sibling such as C:\L2 from passing as inside C:\L.
            if (!path.StartsWith(rootPath + Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Walks upward one parent at a time until it reaches the root; a null parent means the
            // path ran out before reaching it.
            while (path.Length >= rootPath.Length)
            {
                if (Directory.Exists(path)
                    && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
                if (string.Equals(path, rootPath, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                path = Path.GetDirectoryName(path);
                if (path == null)
                {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Deletes a version directory only if it sits directly inside versions, passes the link
        /// check, has no subdirectories and holds nothing but the known file names, none of them
        /// reparse points. In any other case it returns silently and leaves the directory in place.
        /// </summary>
        private static void RemoveManagedVersion(string root, string directory)
        {
            string versions = SafeDirectory(root, "versions");
            if (!Directory.Exists(directory)
                || !string.Equals(Path.GetDirectoryName(Path.GetFullPath(directory)),
                    versions, StringComparison.OrdinalIgnoreCase)
                || !ManagedPathWithoutLinks(root, directory)
                || Directory.GetDirectories(directory).Length != 0)
            {
                return;
            }
            // The staged game files, their .part downloads, and the online.cfg files produced by
            // SetConnection and WriteAtomic.
            var allowed = new[]
            {
                "Limiar.exe", "Limiar.exe.part", "Limiar.pck", "Limiar.pck.part",
                "online.cfg", "online.cfg.tmp", "online.cfg.bak"
            };
            string[] files = Directory.GetFiles(directory);
            if (files.Any(file => !allowed.Contains(Path.GetFileName(file))
                || (File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0))
            {
                return;
            }
            foreach (string file in files)
            {
                File.Delete(file);
            }
            // Non-recursive, so the delete fails if anything appeared after the files were listed.
            Directory.Delete(directory, false);
        }

        /// <summary>
        /// Runs after installed.json is committed. It removes version directories other than the
        /// new one and the one it replaced, then deletes cache files named by a hash.
        /// </summary>
        private static void PruneManaged(string root, string current, string previous, string cache)
        {
            // Only IOException and UnauthorizedAccessException are absorbed, and the first one
            // raised ends the rest of the pruning pass.
            try
            {
                string versions = SafeDirectory(root, "versions");
                if (!ManagedPathWithoutLinks(root, versions))
                {
                    return;
                }
                foreach (string directory in Directory.GetDirectories(versions))
                {
                    string name = Path.GetFileName(directory);
                    // Exact string comparison against the full paths from Update. The pattern
                    // matches the names Update generates: a build with no leading zero, a dash and
                    // a 32-digit GUID, such as "12-" followed by 32 hex digits.
                    if (directory != current && directory != previous
                        && Regex.IsMatch(name, "^[1-9][0-9]*-[0-9a-f]{32}$"))
                    {
                        RemoveManagedVersion(root, directory);
                    }
                }
                if (Directory.Exists(cache) && ManagedPathWithoutLinks(root, cache))
                {
                    foreach (string file in Directory.GetFiles(cache))
                    {
                        // Only files whose whole name is a valid hash are deleted; other files in
                        // the cache stay.
                        if (ValidHash(Path.GetFileName(file))
                            && (File.GetAttributes(file) & FileAttributes.ReparsePoint) == 0)
                        {
                            File.Delete(file);
                        }
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
                // Managed cleanup is best-effort after the installation commits.
            }
        }

        /// <summary>
        /// The existence and length checks run before hashing, so a wrong-sized file is rejected
        /// without reading its contents.
        /// </summary>
        public static bool Matches(string path, ReleaseFile file)
        {
            return File.Exists(path)
                && new FileInfo(path).Length == file.size
                && string.Equals(Digest(path), file.sha256, StringComparison.OrdinalIgnoreCase);
        }

        // A directory name is data; it never becomes a path outside the launcher.
        public static string SafeDirectory(string root, string relative)
        {
            string path = Path.GetFullPath(Path.Combine(root, relative));
            string rootPath = Path.GetFullPath(root)
                .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (path != rootPath.TrimEnd(Path.DirectorySeparatorChar)
                && !path.StartsWith(rootPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Pasta inválida.");
            }
            return path;
        }

        // A damaged pointer must never keep the launcher from fixing itself.
        public static Installed ReadInstalled(string root)
        {
            // A missing file, bad JSON, a null pointer or directory, or a directory outside the
            // root all land in the catch.
            try
            {
                Installed installed = Json.Deserialize<Installed>(
                    File.ReadAllText(Path.Combine(root, "installed.json")));
                SafeDirectory(root, installed.directory);
                return installed;
            }
            catch
            {
                // Build 0 lets any verified release (build at least 1) pass the downgrade check in
                // Update, and "." resolves to the root itself.
                return new Installed { build = 0, directory = "." };
            }
        }

        /// <summary>
        /// Writes the text to target.tmp as UTF-8 without a BOM, then swaps it in. File.Replace
        /// keeps the old content as target.bak; a first write simply moves the file into place.
        /// </summary>
        public static void WriteAtomic(string target, string text)
        {
            string temporary = target + ".tmp";
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            if (File.Exists(target))
            {
                File.Replace(temporary, target, target + ".bak", true);
            }
            else
            {
                File.Move(temporary, target);
            }
        }

        public static void SetConnection(string directory, string endpoint)
        {
            // Newlines and quotes are rejected so the endpoint stays one quoted value on its own
            // line in the config file.
            if (endpoint.Contains("\n") || endpoint.Contains("\r") || endpoint.Contains("\""))
            {
                throw new InvalidDataException("Endereço inválido.");
            }
            WriteAtomic(Path.Combine(directory, "online.cfg"),
                "[connection]\nurl=\"" + endpoint + "\"\nenabled=true\n");
        }

        /// <summary>
        /// Resolves the directory from installed.json, requires both game files, and starts the
        /// executable with that directory as its working directory.
        /// </summary>
        public static Process LaunchInstalled(string root)
        {
            Installed installed = ReadInstalled(root);
            string directory = SafeDirectory(root, installed.directory);
            if (!File.Exists(Path.Combine(directory, "Limiar.exe"))
                || !File.Exists(Path.Combine(directory, "Limiar.pck")))
            {
                throw new FileNotFoundException("A instalação do jogo está incompleta.");
            }
            return Process.Start(new ProcessStartInfo(
                Path.Combine(directory, "Limiar.exe"))
            { WorkingDirectory = directory, UseShellExecute = true });
        }

        /// <summary>
        /// Returns the pointer that was written. Progress text goes to status, and cancel aborts
        /// the downloads and background hashing.
        /// </summary>
        public static async Task<Installed> Update(string root, string manifestUrl,
            Action<string> status, CancellationToken cancel)
        {
            Uri url;
            // The manifest URL must be https; plain http is allowed only for loopback. File URLs
            // are resolved against this URL later.
            if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out url)
                || (url.Scheme != "https"
                    && (url.Scheme != "http" || !url.IsLoopback)))
            {
                throw new InvalidDataException("Endereço de atualização inválido.");
            }
            Installed installed = ReadInstalled(root);
            string current = SafeDirectory(root, installed.directory);
            // With redirects disabled, a 3xx response is not followed and EnsureSuccessStatusCode
            // throws.
            var handler = new HttpClientHandler { AllowAutoRedirect = false };
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromMinutes(20);
                status("VERIFICANDO NOVAS VERSÕES…");
                string document;
                // The manifest request gets a 12-second limit on top of the caller's token. File
                // downloads use only the caller's token and the 20-minute client timeout.
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel))
                {
                    timeout.CancelAfter(TimeSpan.FromSeconds(12));
                    using (var response = await client.GetAsync(url,
                        HttpCompletionOption.ResponseHeadersRead, timeout.Token))
                    {
                        response.EnsureSuccessStatusCode();
                        // A missing Content-Length compares as false, so the streaming check below
                        // still enforces the cap.
                        if (response.Content.Headers.ContentLength > ManifestLimit)
                        {
                            throw new InvalidDataException("Manifesto muito grande.");
                        }
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var content = new MemoryStream())
                        {
                            var buffer = new byte[8192];
                            int received;
                            while ((received = await stream.ReadAsync(buffer, 0,
                                buffer.Length, timeout.Token)) > 0)
                            {
                                // For example, 8,386,000 bytes held plus an 8,192-byte read
                                // exceeds 8,388,608 and aborts.
                                if (content.Length + received > ManifestLimit)
                                {
                                    throw new InvalidDataException("Manifesto muito grande.");
                                }
                                content.Write(buffer, 0, received);
                            }
                            document = Encoding.UTF8.GetString(content.ToArray());
                        }
                    }
                }
                Release release = Verify(document);
                // An equal build passes, so the same release can repair or refresh an
                // installation.
                if (release.build < installed.build)
                {
                    throw new InvalidDataException("O servidor anunciou uma versão anterior.");
                }
                // If both current files already match, nothing is downloaded. Only online.cfg and
                // the build number are rewritten, and the directory is unchanged.
                if (await Task.Run(() => release.files.All(f =>
                        Matches(Path.Combine(current, f.name), f)), cancel))
                {
                    SetConnection(current, release.server_url);
                    installed.build = release.build;
                    WriteAtomic(Path.Combine(root, "installed.json"), Json.Serialize(installed));
                    return installed;
                }
                // Installation is refused while any Limiar process whose executable path starts
                // with the root is running. If its module can't be read (Win32Exception), it is
                // treated the same way.
                foreach (Process running in Process.GetProcessesByName("Limiar"))
                {
                    using (running)
                    {
                        try
                        {
                            if (running.MainModule.FileName.StartsWith(
                                Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
                            {
                                throw new IOException("Feche o jogo para instalar a atualização.");
                            }
                        }
                        catch (Win32Exception)
                        {
                            throw new IOException("Feche o jogo para instalar a atualização.");
                        }
                    }
                }
                // A fresh GUID per attempt gives a new directory name. installed.json stores this
                // relative path, and it matches the pattern PruneManaged removes.
                string generation = "versions/" + release.build + "-"
                    + Guid.NewGuid().ToString("N");
                string staging = SafeDirectory(root, generation);
                Directory.CreateDirectory(staging);
                string chunkCache = SafeDirectory(root, "update-cache/chunks");
                try
                {
                    foreach (ReleaseFile file in release.files)
                    {
                        string target = Path.Combine(staging, file.name);
                        string previous = Path.Combine(current, file.name);
                        // A file that is unchanged from the current installation is copied instead
                        // of downloaded.
                        if (await Task.Run(() => Matches(previous, file), cancel))
                        {
                            File.Copy(previous, target);
                            continue;
                        }
                        // For schema 2 with an existing old file, ChunkedUpdate.Assemble writes
                        // target.part from the old file, the chunk cache and the server. Otherwise
                        // the whole file is downloaded.
                        if (release.schema == 2 && File.Exists(previous))
                        {
                            await ChunkedUpdate.Assemble(client, url, file,
                                previous, target + ".part", chunkCache, status, cancel);
                        }
                        else
                        {
                            Uri fileUrl = new Uri(url, file.url);
                            using (var response = await client.GetAsync(fileUrl,
                                HttpCompletionOption.ResponseHeadersRead, cancel))
                            {
                                response.EnsureSuccessStatusCode();
                                // CreateNew fails if the .part file exists; the staging directory
                                // is freshly created, so it starts empty.
                                using (var input = await response.Content.ReadAsStreamAsync())
                                using (var output = new FileStream(target + ".part",
                                    FileMode.CreateNew, FileAccess.Write, FileShare.None,
                                    128 * 1024, true))
                                {
                                    var buffer = new byte[128 * 1024];
                                    long downloaded = 0;
                                    int read;
                                    while ((read = await input.ReadAsync(
                                        buffer, 0, buffer.Length, cancel)) > 0)
                                    {
                                        downloaded += read;
                                        // Stops as soon as the stream exceeds the size in the
                                        // manifest instead of writing the excess.
                                        if (downloaded > file.size)
                                        {
                                            throw new InvalidDataException(
                                                "Download maior que o manifesto.");
                                        }
                                        await output.WriteAsync(buffer, 0, read, cancel);
                                        // Integer percent. For example, 3,000,000 of 12,000,000
                                        // bytes shows 25%.
                                        status("ATUALIZANDO · " + (100 * downloaded / file.size) + "%");
                                    }
                                    if (downloaded != file.size)
                                    {
                                        throw new IOException("Download incompleto. Tente novamente.");
                                    }
                                    // Flushes the data to disk before the file is closed and
                                    // hashed.
                                    output.Flush(true);
                                }
                            }
                        }
                        status("CONFERINDO OS ARQUIVOS…");
                        // Both assembled and downloaded files must match the manifest's size and
                        // hash before getting their final name.
                        if (!await Task.Run(() => Matches(target + ".part", file), cancel))
                        {
                            throw new InvalidDataException("O arquivo recebido não passou na verificação.");
                        }
                        File.Move(target + ".part", target);
                    }
                    // installed.json is written only after every file is verified, so a failure
                    // earlier leaves the previous installation as the one launched.
                    SetConnection(staging, release.server_url);
                    installed = new Installed { build = release.build, directory = generation };
                    WriteAtomic(Path.Combine(root, "installed.json"), Json.Serialize(installed));
                    PruneManaged(root, staging, current, chunkCache);
                    return installed;
                }
                catch
                {
                    // Removes the staging directory only if it still holds just known file names.
                    // Cleanup errors are swallowed, and the original exception is rethrown.
                    try
                    {
                        RemoveManagedVersion(root, staging);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                    throw;
                }
            }
        }
    }
}
