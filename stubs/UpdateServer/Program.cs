// Stand-in for LIMIAR's update server, which cannot be had here. It publishes a folder's
// Limiar.exe and Limiar.pck as one signed release, signed with the stand-ins' own key pair, and
// serves the manifest, the whole files and the blocks on loopback.
// Usage: mono UpdateServer.exe PORT FOLDER BUILD SCHEMA SERVER_URL
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LimiarLauncher;

namespace UpdateServer
{
    public sealed class Server : IDisposable
    {
        // Blocks are stored under their hash, so one folder serves every release.
        public static readonly string Objects = Path.Combine(Path.GetTempPath(), "limiar-update-objects");
        readonly HttpListener listener = new HttpListener();
        readonly Dictionary<string, string> routes = new Dictionary<string, string>(StringComparer.Ordinal);
        readonly byte[] manifest;

        public static int Main(string[] args)
        {
            Release release = Publish(args[1], int.Parse(args[2]), int.Parse(args[3]), args[4]);
            using (var server = new Server(int.Parse(args[0]), args[1], release))
            {
                Console.WriteLine("Publicando a versão " + release.build + " em http://127.0.0.1:" + args[0] + "/manifest.json");
                server.Run();
            }
            return 0;
        }

        public static Release Publish(string folder, int build, int schema, string serverUrl)
        {
            var release = new Release { schema = schema, build = build, server_url = serverUrl };
            if (schema == 2)
            {
                release.chunking = ChunkedUpdate.Algorithm;
            }
            release.files = UpdateEngine.Allowed.Select(name =>
            {
                string path = Path.Combine(folder, name);
                var file = new ReleaseFile { name = name, sha256 = UpdateEngine.Digest(path), size = new FileInfo(path).Length, url = "/files/" + name };
                if (schema == 2)
                {
                    file.url = "/releases/" + build + "/" + file.sha256 + "/" + name;
                    file.chunks = ChunkedUpdate.Index(path, Objects, CancellationToken.None).ToArray();
                }
                return file;
            }).ToArray();
            return release;
        }

        public static string Sign(Release release)
        {
            byte[] payload = Encoding.UTF8.GetBytes(UpdateEngine.Json.Serialize(release));
            using (var rsa = new RSACryptoServiceProvider())
            using (var key = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("UpdatePrivateKey")))
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(key.ReadToEnd());
                return UpdateEngine.Json.Serialize(new Envelope
                {
                    payload = Convert.ToBase64String(payload),
                    signature = Convert.ToBase64String(rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256")))
                });
            }
        }

        // Starts listening at once; Run answers requests until the server is disposed.
        public Server(int port, string folder, Release release)
        {
            manifest = Encoding.UTF8.GetBytes(Sign(release));
            foreach (ReleaseFile file in release.files)
            {
                routes[file.url] = Path.Combine(folder, file.name);
                foreach (ReleaseChunk chunk in file.chunks ?? new ReleaseChunk[0])
                {
                    routes["/chunks/" + chunk.sha256] = Path.Combine(Objects, chunk.sha256);
                }
            }
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
        }

        public void Run()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath, file;
                long sent = 0;
                try
                {
                    if (path == "/manifest.json")
                    {
                        context.Response.ContentLength64 = sent = manifest.Length;
                        context.Response.OutputStream.Write(manifest, 0, manifest.Length);
                    }
                    else if (routes.TryGetValue(path, out file))
                    {
                        using (FileStream input = File.OpenRead(file))
                        {
                            context.Response.ContentLength64 = sent = input.Length;
                            input.CopyTo(context.Response.OutputStream);
                        }
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (Exception error) when (error is IOException || error is HttpListenerException)
                {
                    // A client that leaves mid-answer does not stop the server.
                    context.Response.Abort();
                }
                Console.WriteLine(path + " " + context.Response.StatusCode + " " + sent);
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
