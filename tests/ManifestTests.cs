using System;
using System.IO;
using System.Linq;
using LimiarLauncher;
using UpdateServer;
using Xunit;

namespace LimiarTests
{
    public class ManifestTests : Workspace
    {
        [Theory]
        [InlineData("payload")]
        [InlineData("signature")]
        public void VerifyRejectsAChangedByte(string field)
        {
            var envelope = UpdateEngine.Json.Deserialize<Envelope>(Server.Sign(Server.Publish(Game(1024), 1, 0, "wss://game.example/")));
            byte[] bytes = Convert.FromBase64String(field == "payload" ? envelope.payload : envelope.signature);
            // Flips the low bit of the middle byte; the base64 round trip keeps the envelope
            // well-formed, so only the signature check can fail.
            bytes[bytes.Length / 2] ^= 1;
            if (field == "payload") envelope.payload = Convert.ToBase64String(bytes);
            else envelope.signature = Convert.ToBase64String(bytes);
            var error = Assert.Throws<InvalidDataException>(() => UpdateEngine.Verify(UpdateEngine.Json.Serialize(envelope)));
            Assert.Equal("Assinatura da atualização inválida.", error.Message);
        }

        [Theory]
        [InlineData("url", "Caminho de download inválido.")]
        [InlineData("gap", "Bloco de atualização inválido.")]
        [InlineData("third", "Versão inválida.")]
        [InlineData("ws", "Servidor de jogo inválido.")]
        public void VerifyRejectsASignedReleaseThatBreaksARule(string rule, string message)
        {
            // Schema 2 with an 8 MiB pck gives chunked files with at least two blocks, as
            // chunks[1] is used below.
            Release release = Server.Publish(Game(8 * 1024 * 1024), 1, 2, "ws://127.0.0.1:8081");
            ReleaseFile pck = release.files.Single(f => f.name == "Limiar.pck");
            // The unchanged release must pass first, so each later failure comes from the single
            // change.
            Assert.NotNull(UpdateEngine.Verify(Server.Sign(release)));
            if (rule == "url") pck.url = "/files/Limiar.pck";
            // Shifting the second block's offset leaves a gap after the first block.
            if (rule == "gap") pck.chunks[1].offset++;
            // Repeats the pck as a third file entry.
            if (rule == "third") release.files = release.files.Concat(new[] { pck }).ToArray();
            if (rule == "ws") release.server_url = "ws://game.example/";
            // Signed again, so the signature is valid and only the broken rule can fail.
            var error = Assert.Throws<InvalidDataException>(() => UpdateEngine.Verify(Server.Sign(release)));
            Assert.Equal(message, error.Message);
        }
    }
}
