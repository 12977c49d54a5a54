/*
 * Runs each launcher job against the local server started by StubServer, calling Api and Updater
 * the same way Program does. The constructor points Config.ApiUrl at that server for every test.
 * NewUpdater gives each updater test an empty temporary game folder. Tests check the returned
 * data, the message and Unauthorized flag of ApiException, and what the updater finds and writes
 * on disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace ElvaNix.Launcher.Tests
{
    /// <summary>Each job through Api and Updater, as Program calls them, against the stand-in server.</summary>
    public class JobTests : IClassFixture<StubServer>
    {
        private readonly StubServer server;

        public JobTests(StubServer server)
        {
            this.server = server;
            // Config is static and shared, and xUnit builds a new instance per test, so this
            // resets any URL an earlier test changed.
            Config.ApiUrl = server.Url;
        }

        private Updater NewUpdater(out string dir)
        {
            // A random name under the temp folder gives each call its own empty game folder.
            dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // A Progress with no handler lets the updater report without printing anything.
            return new Updater(dir, new Progress<UpdateState>());
        }

        [Fact]
        public async Task SignInProfileAndSignOut()
        {
            // A Cyrillic nick and password also check that the body's length is counted in bytes.
            var login = await Api.Login("Анна_Смирнова", "пароль");
            Assert.Equal("Анна_Смирнова", login.Value.Name);
            Assert.Equal(1, login.Value.Admin);
            // Me with the fresh token must return the same profile as the login did.
            Assert.Equal("Анна_Смирнова", (await Api.Me(login.Key)).Name);

            await Api.Logout(login.Key);
            // After Logout, the same token is expected to be refused as unauthorized.
            var ex = await Assert.ThrowsAsync<ApiException>(() => Api.Me(login.Key));
            Assert.True(ex.Unauthorized);
        }

        [Fact]
        public async Task ServerList()
        {
            var servers = await Api.Servers();
            Assert.Equal(new[] { 1, 2 }, servers.Select(s => s.Id));
            Assert.Equal("ElvaNix #2", servers[1].Name);
            Assert.Equal(7778, servers[1].Port);
            Assert.Equal("maintenance", servers[1].Status);
            Assert.True(servers[0].Online);
            Assert.Equal(123, servers[0].Players);
            Assert.Equal(1000, servers[0].MaxPlayers);
        }

        [Fact]
        public async Task News()
        {
            var news = await Api.News();
            Assert.Equal(new[] { "Зимнее обновление", "Открыт второй сервер" }, news.Select(n => n.Title));
            Assert.Equal("2026-12-01", news[0].Date);
            Assert.Equal("Новые машины и снег на улицах.", news[0].Text);
        }

        [Fact]
        public async Task SocialLinks()
        {
            var socials = await Api.Socials();
            Assert.Equal(new[] { "VK", "Discord" }, socials.Select(s => s.Key));
            Assert.Equal("https://discord.example.org/elvanix", socials[1].Value);
        }

        [Fact]
        public async Task PlayOnOpenServerAndRefusedOnClosedOne()
        {
            var token = (await Api.Login("Ivan_Petrov", "qwerty123")).Key;
            var play = await Api.Play(token, 1);
            Assert.Equal("Ivan_Petrov", play.Nick);
            Assert.Equal("127.0.0.1", play.ServerIp);
            Assert.Equal(7777, play.ServerPort);

            // Server 2 is the one ServerList shows in maintenance; playing there fails with a
            // message and must not be flagged as unauthorized.
            var ex = await Assert.ThrowsAsync<ApiException>(() => Api.Play(token, 2));
            Assert.Equal("Сервер «ElvaNix #2» закрыт", ex.Message);
            Assert.False(ex.Unauthorized);
        }

        [Fact]
        public async Task CheckAndRepairGameFolder()
        {
            string dir;
            var updater = NewUpdater(out dir);
            var manifest = await Updater.FetchManifest(server.Url + "/game/manifest.json");
            var outdated = await updater.FindOutdated(manifest);
            // Starting from an empty folder, three files are expected to need downloading.
            Assert.Equal(3, outdated.Count);

            await updater.Download(manifest, outdated);
            var settings = Path.Combine(dir, "data", "settings.ini");
            Assert.Equal(File.ReadAllText(Path.Combine(server.Game, "data", "settings.ini")), File.ReadAllText(settings));
            // After the download, a second check must find nothing left to fetch.
            Assert.Empty(await updater.FindOutdated(manifest));

            // Same length, later write time: the cached hash must not be trusted.
            File.WriteAllText(settings, new string('x', (int)new FileInfo(settings).Length));
            // The length is kept equal so only content and write time differ. Moving the time a
            // minute ahead makes the change visible even if the write fell within the same clock
            // tick.
            File.SetLastWriteTimeUtc(settings, DateTime.UtcNow.AddMinutes(1));
            Assert.Equal("data/settings.ini", Assert.Single(await updater.FindOutdated(manifest)).Path);
        }

        [Fact]
        public async Task UpdaterRefusesPathOutsideGameFolderAndCorruptDownload()
        {
            string dir;
            var updater = NewUpdater(out dir);
            var url = server.Url + "/game/manifest.json";
            var outside = Manifest.Parse("{\"files\":[{\"path\":\"../evil.txt\",\"size\":1,\"sha256\":\"00\"}]}", url);
            // "../evil.txt" points above the game folder and must be refused with IOException.
            await Assert.ThrowsAsync<IOException>(() => updater.FindOutdated(outside));

            var corrupt = Manifest.Parse("{\"files\":[{\"path\":\"readme.txt\",\"size\":1,\"sha256\":\"00\"}]}", url);
            // A two-character hash cannot match a SHA-256 of the downloaded bytes, so the download
            // must fail.
            await Assert.ThrowsAsync<IOException>(() => updater.Download(corrupt, corrupt.Files));
            // No file may be left in the folder after the failed download.
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public async Task RequestErrorsBecomeApiException()
        {
            var wrong = await Assert.ThrowsAsync<ApiException>(() => Api.Login("Ivan_Petrov", "nope"));
            Assert.Equal("Неверный ник или пароль", wrong.Message);
            Assert.True(wrong.Unauthorized);

            // A path the server does not serve returns 404, expected as a server error rather than
            // unauthorized.
            Config.ApiUrl = server.Url + "/nowhere";
            var notJson = await Assert.ThrowsAsync<ApiException>(() => Api.Servers());
            Assert.Equal("Ошибка сервера (404)", notJson.Message);
            Assert.False(notJson.Unauthorized);

            // A POST to a closed port fails while its body is written.
            Config.ApiUrl = "http://127.0.0.1:" + StubServer.FreePort();
            var refused = await Assert.ThrowsAsync<ApiException>(() => Api.Login("Ivan_Petrov", "qwerty123"));
            Assert.Equal("Нет связи с сервером ElvaNix. Проверьте интернет.", refused.Message);
            Assert.False(refused.Unauthorized);
        }
    }
}
