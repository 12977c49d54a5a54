/*
 * Checks that Manifest.Parse reads two entries and that FileUri resolves a path beside the
 * manifest with the space escaped: "data/b c.txt" under /game/manifest.json becomes
 * /game/data/b%20c.txt.
 */
using System;
using Xunit;

namespace ElvaNix.Launcher.Tests
{
    public class ManifestTests
    {
        [Fact]
        public void ParseReadsFilesAndResolvesTheirUrisBesideTheManifest()
        {
            var m = Manifest.Parse("{\"files\":[{\"path\":\"a.txt\",\"size\":3,\"sha256\":\"aa\"},{\"path\":\"data/b c.txt\",\"size\":12,\"sha256\":\"bb\"}]}",
                                   "http://127.0.0.1:1/game/manifest.json");

            Assert.Equal(2, m.Files.Count);
            Assert.Equal("data/b c.txt", m.Files[1].Path);
            Assert.Equal(12, m.Files[1].Size);
            Assert.Equal("bb", m.Files[1].Sha256);
            Assert.Equal(new Uri("http://127.0.0.1:1/game/data/b%20c.txt"), m.FileUri(m.Files[1]));
        }
    }
}
