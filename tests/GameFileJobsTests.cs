/*
 * Drives the launcher through page-style calls (Page.Run, Call, Answer, Count, Script) and
 * compares a fresh temporary game folder with the copies in the served folder. Each test sets its
 * own game path, installs with updateGame, then changes files or state and checks what the next
 * call does. State kept in the registry, such as run counts and the signed-in account, carries
 * over between tests and between runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using JaldeNia;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace launcher.Tests
{
    /// <summary>Install or update, remove and run a game, with the files of stubs/server/games.</summary>
    public class GameFileJobsTests
    {
        /// <summary>
        /// Four levels up from the test output folder is taken as the repository root, where the
        /// served game files sit.
        /// </summary>
        private static readonly string served = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "server", "games"));

        /// <summary>Sets the game's path to a new empty folder and returns it.</summary>
        private static string NewGameFolder(string game)
        {
            // A random parent keeps each call's files apart, while the last segment is the game's
            // name.
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), game);
            Directory.CreateDirectory(folder);
            // JsonConvert.ToString quotes and escapes the path, so backslashes survive inside the
            // JSON argument array.
            Page.Run("setGamePath [\"" + game + "\", " + JsonConvert.ToString(folder) + "]");
            return folder;
        }

        /// <summary>Runs updateGame and returns the progress the page got for each downloaded file.</summary>
        private static JToken[] Update(string game, string mode)
        {
            // Random callback names, with the dot removed, so answers left by an earlier call
            // cannot be taken for this call's.
            string id = Path.GetRandomFileName().Replace(".", "");
            Page.Run("updateGame [\"" + game + "\", \"" + mode + "\", \"percent" + id + "\", \"done" + id + "\"]");
            // Waits for the done callback before counting, so every progress answer has already
            // arrived.
            Assert.Equal("done", Page.Answer("done" + id));
            // One entry per progress answer received under this call's percent name.
            JToken[] progress = new JToken[Page.Count("percent" + id)];
            for (int i = 0; i < progress.Length; i++) progress[i] = JToken.Parse(Page.Answer("percent" + id));
            return progress;
        }

        private static void Rewrite(string path, string text)
        {
            File.WriteAllText(path, text);
            // Ten minutes back gives a write time unlike the served file's. The callers upper-case
            // the text, which keeps its size.
            File.SetLastWriteTime(path, DateTime.Now.AddMinutes(-10));
        }

        /// <summary>
        /// A first Fast update fetches the three listed files and deletes old.dat. After readme.txt
        /// grows, only that file is fetched again.
        /// </summary>
        [Fact]
        public void UpdateInstallsEveryFileThenFetchesOnlyTheChangedOne()
        {
            string folder = NewGameFolder("AutoFarmNew");
            Directory.CreateDirectory(Path.Combine(folder, "system"));
            File.WriteAllText(Path.Combine(folder, "system", "old.dat"), "listed for delete");

            JToken[] install = Update("AutoFarmNew", "Fast");
            Assert.Equal(3, install.Length);
            // The third and last report reaches 100 with no files left.
            Assert.Equal(100, (double)install[2]["percent"]);
            Assert.Equal(0, (int)install[2]["files_left"]);
            Assert.Equal(Games.GameStatus.readytoplay, Games.Status(Games.GameType.AutoFarmNew));
            Assert.False(File.Exists(Path.Combine(folder, "system", "old.dat")));
            foreach (string file in new[] { "readme.txt", Path.Combine("system", "l2.exe"), Path.Combine("system", "option.ini") })
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, "AutoFarmNew", file)), File.ReadAllBytes(Path.Combine(folder, file)));
                // Times are compared as text, to the second, since each copy must carry the served
                // file's write time.
                Assert.Equal(File.GetLastWriteTime(Path.Combine(served, "AutoFarmNew", file)).ToString(), File.GetLastWriteTime(Path.Combine(folder, file)).ToString());
            }

            // The player's settings (option.ini, excepted on the server) are left as changed.
            Page.Run("setGameLanguage [\"AutoFarmNew\", \"en\"]");
            // Appending changes the size, so the next Fast update must fetch the file again.
            File.AppendAllText(Path.Combine(folder, "readme.txt"), "changed");
            JToken[] update = Update("AutoFarmNew", "Fast");
            Assert.Single(update);
            // Still "en", because the second update replaced only readme.txt.
            Assert.Equal("en", Page.Call("getGameLanguage [\"AutoFarmNew\"]"));
            Assert.Equal(new FileInfo(Path.Combine(served, "AutoFarmNew", "readme.txt")).Length, (long)update[0]["bytes_total"]);
            Assert.Equal(File.ReadAllText(Path.Combine(served, "AutoFarmNew", "readme.txt")), File.ReadAllText(Path.Combine(folder, "readme.txt")));
        }

        /// <summary>
        /// After a VeryFast install, Fast refetches only the important file whose content changed.
        /// Full then also restores readme.txt, and a second Full finds nothing left.
        /// </summary>
        [Fact]
        public void CheckModesCompareTimeAndHashOnlyWhereTheyShould()
        {
            string folder = NewGameFolder("AsgardMidgard");
            Update("AsgardMidgard", "VeryFast");
            string readme = File.ReadAllText(Path.Combine(folder, "readme.txt"));
            string option = File.ReadAllText(Path.Combine(folder, "system", "option.ini"));

            // Same sizes, other times: Fast compares the hash only of important files (system\).
            Rewrite(Path.Combine(folder, "readme.txt"), readme.ToUpper());
            Rewrite(Path.Combine(folder, "system", "option.ini"), option.ToUpper());
            // l2.exe gets a new time but unchanged bytes, so its hash still matches and it is not
            // fetched.
            File.SetLastWriteTime(Path.Combine(folder, "system", "l2.exe"), DateTime.Now);
            JToken[] fast = Update("AsgardMidgard", "Fast");
            // Only option.ini comes back. readme.txt differs in time and content, but Fast leaves
            // it because it is not important.
            Assert.Single(fast);
            Assert.Equal(option, File.ReadAllText(Path.Combine(folder, "system", "option.ini")));
            Assert.Equal(readme.ToUpper(), File.ReadAllText(Path.Combine(folder, "readme.txt")));

            // Full compares every hash.
            Assert.Single(Update("AsgardMidgard", "Full"));
            // Full hashed readme.txt as well and restored it, so a second Full has nothing to
            // fetch.
            Assert.Equal(readme, File.ReadAllText(Path.Combine(folder, "readme.txt")));
            Assert.Empty(Update("AsgardMidgard", "Full"));
        }

        /// <summary>
        /// removeGame deletes the listed files but keeps the player's own file. IsInsideFolder
        /// rejects paths that escape the folder, and DeleteTempFiles clears marked files at every
        /// depth.
        /// </summary>
        [Fact]
        public void RemoveDeletesTheListedFilesOnlyInsideTheGameFolder()
        {
            string folder = NewGameFolder("AutoFarmBasic");
            Update("AutoFarmBasic", "Fast");
            File.WriteAllText(Path.Combine(folder, "saved.txt"), "the player's own");

            Page.Run("removeGame [\"AutoFarmBasic\", \"removing\", \"removed\"]");
            Assert.Equal("done", Page.Answer("removed"));
            Assert.Equal(Games.GameStatus.needinstall, Games.Status(Games.GameType.AutoFarmBasic));
            // The player's unlisted file is the only one left.
            Assert.Equal(new[] { Path.Combine(folder, "saved.txt") }, Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            // Once the game is removed, getGamePath answers "null".
            Assert.Equal("null", Page.Call("getGamePath [\"AutoFarmBasic\"]"));

            // IsInsideFolder is private and static, so it is reached by reflection with no
            // instance.
            MethodInfo inside = typeof(CallbackObjectForJs).GetMethod("IsInsideFolder", BindingFlags.NonPublic | BindingFlags.Static);
            Assert.True((bool)inside.Invoke(null, new object[] { folder, Path.Combine(folder, "system", "x") }));
            // A path that climbs out through ".." counts as outside.
            Assert.False((bool)inside.Invoke(null, new object[] { folder, Path.Combine(folder, "..", "x") }));
            // A sibling whose name only starts with the folder's name, as in folder2, also counts
            // as outside.
            Assert.False((bool)inside.Invoke(null, new object[] { folder, folder + "2/x" }));

            // Temporary files, marked with $ or ~ or both, go in every folder below.
            Directory.CreateDirectory(Path.Combine(folder, "system"));
            // This file's name carries both markers, and the next file sits one folder down.
            File.WriteAllText(Path.Combine(folder, "$save~.tmp"), "");
            File.WriteAllText(Path.Combine(folder, "system", "l2~.tmp"), "");
            // DeleteTempFiles is a private instance method, so a fresh CallbackObjectForJs is
            // created to call it.
            typeof(CallbackObjectForJs).GetMethod("DeleteTempFiles", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new CallbackObjectForJs(), new object[] { folder });
            Assert.Equal(new[] { Path.Combine(folder, "saved.txt") }, Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
        }

        /// <summary>Runs the game and returns the lines its client stand-in wrote.</summary>
        private static string[] Run(string folder, string call, string expected)
        {
            // Mono takes the working directory literally: GamePath ends in a backslash.
            Process.Start("ln", "-s " + folder + " '" + folder + "\\'").WaitForExit();
            // The client writes run.txt beside its own path, in the system folder.
            string runFile = Path.Combine(folder, "system", "run.txt");
            // A stale run.txt from an earlier call is removed first, so the wait below sees only
            // this run's file.
            File.Delete(runFile);
            // runGame answers at once, before the client has written anything.
            Assert.Equal(expected, Page.Call(call));
            // Polls up to 200 times, 50 ms apart, which allows 10 seconds for the file to appear.
            for (int i = 0; i < 200 && !File.Exists(runFile); i++) Thread.Sleep(50);
            // A short extra wait lets the client finish writing the file it has just created.
            Thread.Sleep(100);
            return File.ReadAllLines(runFile);
        }

        /// <summary>
        /// runGame passes the account, password and working folder to the client and writes
        /// L2L.ini. It counts the run in the history, fills in a missing password from the server,
        /// and reports a moved account to the page.
        /// </summary>
        [Fact]
        public void RunGameStartsTheClientWithTheAccountAndCountsIt()
        {
            string folder = NewGameFolder("AutoFarmNew");
            Update("AutoFarmNew", "Fast");
            string[] run = Run(folder, "runGame [\"AutoFarmNew\", \"hero\", \"p w\", \"Frankfurt\"]", "true");
            // The arguments come one per line, with the spaced password kept as a single argument.
            // The last line is the working directory.
            Assert.Equal(new[] { "-ini=L2L.ini", "account=hero", "password=p w", folder }, run);
            // L2L.ini holds the host of the server address; every endpoint shares that host.
            Assert.Contains("ServerAddr=" + new Uri(ServerRequest.analytics_server).Host, File.ReadAllText(Path.Combine(folder, "system", "L2L.ini")));

            Page.Run("getGameAccountsHistory [\"AutoFarmNew\", \"history\"]");
            JToken history = JToken.Parse(Page.Answer("history"))["game_account_history"];
            Assert.Equal("hero", (string)history[0]["game_account"]);
            // At least 1 rather than exactly 1, since counts stay in the registry and other runs
            // of hero add to them.
            Assert.True((int)history[0]["count"] >= 1);

            // With game auto-login, a missing password comes from the server.
            ServerJobsTests.SignIn();
            // With an empty password for l2rOld, the server's password for hero is used, and an
            // empty proxy argument is passed.
            string old = NewGameFolder("l2rOld");
            Update("l2rOld", "Fast");
            Assert.Equal(new[] { "account=hero", "password=hero-pass", "proxy=", old }, Run(old, "runGame [\"l2rOld\", \"hero\", \"\", \"\"]", "true"));
            // For the account "moved", runGame answers false and the page gets a
            // changeTransferedAccountPassword script with that name.
            Assert.Equal("false", Page.Call("runGame [\"l2rOld\", \"moved\", \"\", \"\"]"));
            Assert.Equal("\"moved\"", Page.Script("changeTransferedAccountPassword"));
        }

        /// <summary>
        /// Every game's content block equals the default template file.
        /// </summary>
        [Fact]
        public void ContentBlockFallsBackToTheDefault()
        {
            // The template is read from the test output folder, which is where the launcher looks
            // for it.
            string block = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "content-templates", "default-content.txt"));
            foreach (Games.GameType game in Games.GetGames())
            {
                Assert.Equal(block, Page.Call("getGameContentBlock [\"" + game + "\"]"));
            }
        }
    }
}
