/*
 * Runs a console loop that splits each input line into words and hands them to Run, which calls
 * Api or Updater and prints the result. The session token lives in a static field. Login sets it,
 * while logout and any ApiException marked Unauthorized clear it. Other commands pass the token as
 * it stands. Main installs InlineContext before anything else, so awaited continuations and
 * progress reports run inline.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ElvaNix.Launcher
{
    /// <summary>Консольный запуск: читает команды по одной в строке, пока не придёт exit или конец ввода.</summary>
    internal static class Program
    {
        private const string Help = "Команды: login <ник> <пароль>, me, servers, play <id сервера>, news, socials, update, logout, exit";

        /// <summary>
        /// Null until a login succeeds; me, play and logout pass it to Api even when it is null.
        /// </summary>
        private static string token;

        private static async Task Main()
        {
            // Must come first, because await and Progress<T> capture the current context when they
            // start.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            Console.WriteLine("ElvaNix Launcher. " + Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // Splitting on single spaces with empty entries dropped turns "login  a  b" into
                // three words, so a password cannot contain a space.
                var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (args.Length == 0) continue;
                if (args[0] == "exit") break;
                try
                {
                    // False means an unknown command or wrong arguments, and the help line is
                    // printed.
                    if (!await Run(args)) Console.WriteLine(Help);
                }
                catch (ApiException ex)
                {
                    Console.WriteLine(ex.Message);
                    // Only an unauthorized error drops the token; other errors keep the session.
                    if (ex.Unauthorized)
                    {
                        token = null;
                        Console.WriteLine("Войдите снова: login <ник> <пароль>");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns false for an unrecognized first word or a bad argument count, leaving the help
        /// to Main. Errors from Api or Updater propagate to Main's handlers.
        /// </summary>
        private static async Task<bool> Run(string[] args)
        {
            switch (args[0])
            {
                case "login":
                    if (args.Length != 3) return false;
                    var login = await Api.Login(args[1], args[2]);
                    token = login.Key;
                    PrintProfile(login.Value);
                    return true;
                case "me":
                    PrintProfile(await Api.Me(token));
                    return true;
                case "servers":
                    foreach (var s in await Api.Servers())
                        Console.WriteLine(s.Id + ". " + s.Name + "  " + s.Ip + ":" + s.Port + "  статус: " + s.Status +
                                          (s.Online ? ", онлайн " : ", офлайн ") + s.Players + "/" + s.MaxPlayers);
                    return true;
                case "play":
                    int serverId;
                    // "play 2" yields id 2; "play x" or extra words return false.
                    if (args.Length != 2 || !int.TryParse(args[1], out serverId)) return false;
                    var play = await Api.Play(token, serverId);
                    Console.WriteLine("Игрок " + play.Nick + ", подключение к " + play.ServerIp + ":" + play.ServerPort);
                    return true;
                case "news":
                    foreach (var n in await Api.News())
                        Console.WriteLine(n.Date + "  " + n.Title + Environment.NewLine + n.Text);
                    return true;
                case "socials":
                    foreach (var s in await Api.Socials())
                        Console.WriteLine(s.Key + ": " + s.Value);
                    return true;
                case "update":
                    // The Progress is created after Main set InlineContext, so each report prints
                    // at once and in report order.
                    var updater = new Updater(Config.GameDir, new Progress<UpdateState>(s => Console.WriteLine(s.Text)));
                    var manifest = await Updater.FetchManifest(Config.ManifestUrl);
                    // Steps run in order: fetch the manifest, list the files whose local copy
                    // differs, then download only those.
                    var outdated = await updater.FindOutdated(manifest);
                    Console.WriteLine("Файлов к загрузке: " + outdated.Count + " из " + manifest.Files.Count);
                    await updater.Download(manifest, outdated);
                    return true;
                case "logout":
                    await Api.Logout(token);
                    token = null;
                    Console.WriteLine("Вы вышли из аккаунта");
                    return true;
            }
            return false;
        }

        private static void PrintProfile(Profile p)
        {
            Console.WriteLine("Игрок " + p.Name + ": уровень " + p.Level + " (опыт " + p.Exp + "/" + p.ExpNeed + "), админ " + p.Admin);
            Console.WriteLine("Деньги " + p.Money + ", банк " + p.Bank + ", донат " + p.Donate + ", VIP до " + p.VipUntil);
        }

        /// <summary>
        /// Выполняет продолжения и события WebClient сразу и по порядку, так что строки состояния
        /// печатаются в порядке отчётов и до конца команды.
        /// </summary>
        private class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                // Makes itself current during the callback so that awaits inside it capture this
                // context too. The previous context is restored in finally so the thread is not
                // left with it.
                var old = Current;
                SetSynchronizationContext(this);
                try { d(state); }
                finally { SetSynchronizationContext(old); }
            }
        }
    }
}
