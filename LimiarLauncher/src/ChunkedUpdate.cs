/*
 * Rebuilds a release file from a list of content-defined chunks, reusing bytes from the previously
 * installed copy and downloading only what is missing. Index cuts a file wherever a gear rolling
 * hash hits a bit pattern, names each chunk by its SHA-256, and can copy chunks into an object
 * directory. Assemble runs Index on the old file to build a hash lookup, then walks the manifest's
 * chunks in order. For each chunk, ReadBlock or Fetch supplies the bytes, and both check the hash
 * before any bytes are written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace LimiarLauncher
{
    public static class ChunkedUpdate
    {
        public const string Algorithm = "gear-v1-256k-1m-4m";
        /// <summary>
        /// Every chunk except the last lies between Min and Max bytes; the last chunk may be
        /// shorter than Min.
        /// </summary>
        public const int Min = 256 * 1024;
        public const int Max = 4 * 1024 * 1024;
        /// <summary>
        /// One fixed value per byte value, built the same way on every run, so identical content
        /// always produces identical cut points.
        /// </summary>
        static readonly ulong[] Gear = MakeGear();

        /// <summary>
        /// A xorshift sequence from a fixed seed, with each output multiplied. Changing any
        /// constant moves every boundary, so chunk hashes from earlier indexing would no longer
        /// match.
        /// </summary>
        static ulong[] MakeGear()
        {
            ulong[] result = new ulong[256];
            ulong state = 0x9e3779b97f4a7c15UL;
            for (int i = 0; i < result.Length; i++)
            {
                state ^= state >> 12;
                state ^= state << 25;
                state ^= state >> 27;
                result[i] = unchecked(state * 0x2545f4914f6cdd1dUL);
            }
            return result;
        }

        /// <summary>
        /// Returns lowercase hex with no separators (64 characters), which serves both as the chunk
        /// identifier and as the object or cache file name.
        /// </summary>
        static string Hash(byte[] data, int length)
        {
            using (SHA256 hash = SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(data, 0, length)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Input is read in 128 KiB pieces into a block buffer that holds up to Max bytes. For
        /// example, a 10 MiB file whose hash never matches gives chunks of 4, 4 and 2 MiB at
        /// offsets 0, 4 MiB and 8 MiB.
        /// </summary>
        public static List<ReleaseChunk> Index(string path, string objects, CancellationToken cancel)
        {
            List<ReleaseChunk> result = new List<ReleaseChunk>();
            byte[] block = new byte[Max];
            byte[] input = new byte[128 * 1024];
            int length = 0;
            long offset = 0;
            ulong rolling = 0;
            using (FileStream stream = File.OpenRead(path))
            {
                int read;
                while ((read = stream.Read(input, 0, input.Length)) > 0)
                {
                    cancel.ThrowIfCancellationRequested();
                    for (int i = 0; i < read; i++)
                    {
                        byte value = input[i];
                        block[length++] = value;
                        // Each byte's contribution is shifted out after 64 more bytes, so the
                        // boundary test depends on recent content only.
                        rolling = (rolling << 1) + Gear[value];
                        // A cut is forced at Max, or made once at least Min bytes are held and the
                        // low 20 bits of the hash are zero. The hash is reset after every cut.
                        bool boundary = length == Max || (length >= Min && (rolling & 0xfffffUL) == 0);
                        if (boundary)
                        {
                            Add(result, block, length, offset, objects);
                            offset += length;
                            length = 0;
                            rolling = 0;
                        }
                    }
                }
                // The trailing chunk may be smaller than Min. An empty file yields an empty list.
                if (length > 0) Add(result, block, length, offset, objects);
            }
            return result;
        }

        static void Add(List<ReleaseChunk> result, byte[] block, int length, long offset, string objects)
        {
            string hash = Hash(block, length);
            result.Add(new ReleaseChunk { sha256 = hash, size = length, offset = offset });
            // A null objects directory means the call only computes the chunk list.
            if (objects == null) return;
            Directory.CreateDirectory(objects);
            string stored = Path.Combine(objects, hash);
            // An object that already exists is checked by size and digest, not rewritten, and a
            // mismatch throws.
            if (File.Exists(stored))
            {
                if (new FileInfo(stored).Length != length || UpdateEngine.Digest(stored) != hash) throw new InvalidDataException("Bloco publicado corrompido.");
                return;
            }
            // The object is written under a unique temporary name, flushed to disk, then moved, so
            // its final hash name never points at a partial file.
            string temp = stored + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) { output.Write(block, 0, length); output.Flush(true); }
            File.Move(temp, stored);
        }

        static byte[] ReadBlock(FileStream input, ReleaseChunk chunk)
        {
            // Returns null instead of throwing when there is no old file, it is too short, or the
            // bytes do not match the hash, so Assemble falls back to downloading.
            if (input == null || input.Length < chunk.offset + chunk.size) return null;
            byte[] data = new byte[chunk.size];
            input.Position = chunk.offset;
            int read = 0, n;
            while (read < data.Length && (n = input.Read(data, read, data.Length - read)) > 0) read += n;
            return read == data.Length && Hash(data, data.Length) == chunk.sha256 ? data : null;
        }

        static async Task<byte[]> Fetch(HttpClient http, Uri manifest, ReleaseChunk chunk, string cache, CancellationToken cancel)
        {
            string cached = Path.Combine(cache, chunk.sha256);
            // A cached entry is used only if both its size and its hash match; otherwise it is
            // downloaded again and replaced.
            if (File.Exists(cached) && new FileInfo(cached).Length == chunk.size)
            {
                byte[] existing = File.ReadAllBytes(cached);
                if (Hash(existing, existing.Length) == chunk.sha256) return existing;
            }
            // The path starts with a slash, so it resolves against the manifest's host root, not
            // the manifest's directory.
            using (HttpResponseMessage response = await http.GetAsync(new Uri(manifest, "/chunks/" + chunk.sha256), HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                long? declared = response.Content.Headers.ContentLength;
                // A missing Content-Length is allowed; the exact byte count is enforced below.
                if (declared.HasValue && declared.Value != chunk.size) throw new InvalidDataException("Tamanho do bloco inválido.");
                byte[] data = new byte[chunk.size];
                int position = 0;
                using (Stream stream = await response.Content.ReadAsStreamAsync())
                {
                    int read;
                    while (position < data.Length && (read = await stream.ReadAsync(data, position, data.Length - position, cancel)) > 0) position += read;
                    // Reading one more byte detects a body longer than the chunk.
                    byte[] extra = new byte[1];
                    if (position != data.Length || await stream.ReadAsync(extra, 0, 1, cancel) != 0) throw new IOException("Bloco incompleto. Tente novamente.");
                }
                if (Hash(data, data.Length) != chunk.sha256) throw new InvalidDataException("O bloco recebido não passou na verificação.");
                // The cache is updated only after the hash check passes, through a .part file that
                // is then moved into place.
                string partial = cached + ".part";
                using (FileStream output = new FileStream(partial, FileMode.Create, FileAccess.Write)) { output.Write(data, 0, data.Length); output.Flush(true); }
                if (File.Exists(cached)) File.Delete(cached);
                File.Move(partial, cached);
                return data;
            }
        }

        public static async Task Assemble(HttpClient http, Uri manifest, ReleaseFile file, string previous, string target, string cache, Action<string> status, CancellationToken cancel)
        {
            status("ANALISANDO OS ARQUIVOS JÁ INSTALADOS…");
            // The old file is indexed without storing objects. When a hash appears more than once,
            // the first occurrence is kept.
            List<ReleaseChunk> local = File.Exists(previous) ? await Task.Run(() => Index(previous, null, cancel), cancel) : new List<ReleaseChunk>();
            Dictionary<string, ReleaseChunk> index = new Dictionary<string, ReleaseChunk>(StringComparer.Ordinal);
            foreach (ReleaseChunk item in local) if (!index.ContainsKey(item.sha256)) index.Add(item.sha256, item);
            Directory.CreateDirectory(cache);
            long downloaded = 0, reused = 0, assembledSize = 0;
            using (FileStream input = File.Exists(previous) ? File.OpenRead(previous) : null)
            using (FileStream output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024, true))
            {
                foreach (ReleaseChunk chunk in file.chunks)
                {
                    cancel.ThrowIfCancellationRequested();
                    byte[] data = null;
                    ReleaseChunk match;
                    // The size is compared as well as the hash before trying the old file's bytes.
                    if (index.TryGetValue(chunk.sha256, out match) && match.size == chunk.size)
                    {
                        data = await Task.Run(() => ReadBlock(input, match), cancel);
                    }
                    if (data == null)
                    {
                        data = await Fetch(http, manifest, chunk, cache, cancel);
                        downloaded += data.Length;
                    }
                    else reused += data.Length;
                    await output.WriteAsync(data, 0, data.Length, cancel);
                    assembledSize += data.Length;
                    // The counts use integer division. For example, 3 MiB assembled of 12 MiB
                    // shows 25%, and megabyte counts are truncated.
                    status("ATUALIZANDO · " + (100 * assembledSize / file.size) + "% · " + (downloaded / 1048576) + " MB recebidos · " + (reused / 1048576) + " MB reutilizados");
                }
                // Forces the assembled data to disk before the stream is closed.
                output.Flush(true);
            }
        }
    }
}
