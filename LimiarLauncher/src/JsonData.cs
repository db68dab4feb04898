namespace LimiarLauncher {
    /// <summary>
    /// A chunk's size is an int but its offset is a long, so one chunk stays within int range while
    /// its position inside a larger file may exceed it.
    /// </summary>
    public sealed class ReleaseChunk { public string sha256; public int size; public long offset; }
    /// <summary>
    /// The whole file's size is a long, unlike a chunk's int size.
    /// </summary>
    public sealed class ReleaseFile { public string name; public string sha256; public long size; public string url; public ReleaseChunk[] chunks; }
    public sealed class Release { public int schema; public string chunking; public int build; public string version; public string server_url; public ReleaseFile[] files; }
    /// <summary>
    /// Payload and signature are both plain strings held side by side.
    /// </summary>
    public sealed class Envelope { public string payload; public string signature; }
    public sealed class Bootstrap { public string update_url; public string host_start_script; public string local_game_server_url; }
    /// <summary>
    /// Holds an installed build number together with its directory.
    /// </summary>
    public sealed class Installed { public int build; public string directory; }
}
