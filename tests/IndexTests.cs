/*
 * Indexes 12 MiB of seeded random data with ChunkedUpdate.Index and checks the output. The split
 * must give more than two blocks, be the same with or without an objects folder, and keep all but
 * the first block when 100 bytes are inserted early. Each stored object must match its block's
 * size and hash, and a stored object with wrong content must make indexing fail.
 */
using System.IO;
using System.Linq;
using System.Threading;
using LimiarLauncher;
using Xunit;

namespace LimiarTests
{
    public class IndexTests : Workspace
    {
        [Fact]
        public void IndexSplitsByContentAndStoresEachBlockUnderItsHash()
        {
            string path = Path.Combine(Work, "a"), shifted = Path.Combine(Work, "b"), objects = Folder("objects");
            byte[] data = Random(12 * 1024 * 1024, 7);
            File.WriteAllBytes(path, data);
            // Same data with 100 zero bytes inserted after byte 1000.
            File.WriteAllBytes(shifted, data.Take(1000).Concat(new byte[100]).Concat(data.Skip(1000)).ToArray());
            var blocks = ChunkedUpdate.Index(path, objects, CancellationToken.None);
            Assert.True(blocks.Count > 2);
            string Describe(ReleaseChunk c) => c.sha256 + " " + c.size + " " + c.offset;
            // A null objects folder indexes without storing, and must still give the same hash,
            // size and offset for each block.
            Assert.Equal(blocks.Select(Describe), ChunkedUpdate.Index(path, null, CancellationToken.None).Select(Describe));
            // Every block after the first must also occur in the shifted file, since boundaries
            // follow content rather than fixed offsets.
            Assert.Subset(ChunkedUpdate.Index(shifted, null, CancellationToken.None).Select(c => c.sha256).ToHashSet(),
                blocks.Skip(1).Select(c => c.sha256).ToHashSet());
            foreach (ReleaseChunk block in blocks)
            {
                string stored = Path.Combine(objects, block.sha256);
                Assert.Equal(block.size, new FileInfo(stored).Length);
                Assert.Equal(block.sha256, UpdateEngine.Digest(stored));
            }
            // Same length but wrong content, so a later index must throw instead of reusing the
            // stored block.
            File.WriteAllBytes(Path.Combine(objects, blocks[1].sha256), new byte[blocks[1].size]);
            Assert.Throws<InvalidDataException>(() => ChunkedUpdate.Index(path, objects, CancellationToken.None));
        }
    }
}
