/*
 * Tests for the launcher's local settings, game folders, saved game accounts and client ini files,
 * all driven through the page calls that Page sends to the one Form1. Run expects only the
 * "called" acknowledgement, and Call returns the value after "return ". The settings and the Games
 * statics are shared by every test, so a test that changes a flag sets it back before it ends. The
 * ini checks write real files under fresh temp folders.
 */
using System.IO;
using JaldeNia;
using Xunit;

namespace launcher.Tests
{
    public class LocalJobsTests
    {
        /// <summary>
        /// Each call gets its own random folder under the temp path, with the "system" subfolder
        /// already created, because the client ini files the tests write live there.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "system"));
            return folder;
        }

        [Fact]
        public void LauncherSettingsAreKeptAndParsedByTheirRules()
        {
            // The upper-case "EN" is accepted and read back as "en", while the unknown "xx" is
            // ignored, so the earlier value stays.
            Page.Run("setLanguage [\"EN\"]");
            Page.Run("setLanguage [\"xx\"]");
            Assert.Equal("en", Page.Call("getLanguage"));
            // A fresh Settings instance sees the same language, so the page setter stores the
            // value rather than only holding it in the form.
            Assert.Equal(Settings.Language.en, new Settings().Lang);

            Page.Run("setGameStartAction [\"minimize\"]");
            Assert.Equal("Minimize", Page.Call("getGameStartAction"));

            // The expected 4464 is 70000 minus 65536.
            Page.Run("setMaxDownloadThreads [70000]");
            Assert.Equal("4464", Page.Call("getMaxDownloadThreads"));

            // An empty proxy string reads back as an empty JSON object, and a JSON text is
            // returned unchanged.
            Page.Run("setSelectedProxy [\"\"]");
            Assert.Equal("{}", Page.Call("getSelectedProxy"));
            Page.Run("setSelectedProxy [\"{\\\"host\\\":\\\"p\\\"}\"]");
            Assert.Equal("{\"host\":\"p\"}", Page.Call("getSelectedProxy"));

            // While CanDownloadGamePassword is false, the getter answers false even though true
            // was stored. Turning the flag on shows the stored true, and it is switched off again
            // because the static is shared.
            Games.CanDownloadGamePassword = false;
            Page.Run("setIsGameAutoLogin [true]");
            Assert.Equal("false", Page.Call("getIsGameAutoLogin"));
            Games.CanDownloadGamePassword = true;
            Assert.Equal("true", Page.Call("getIsGameAutoLogin"));
            Games.CanDownloadGamePassword = false;

            // The lower-case name comes back in the game type's own spelling.
            Page.Run("setSelectedGame [\"autofarmnew\"]");
            Assert.Equal("AutoFarmNew", Page.Call("getSelectedGame"));
            // Selecting a game must push an activeGameStatusChanged script to the page. Script
            // waits up to 20 seconds for it and takes that line out of the collected output.
            Page.Script("activeGameStatusChanged");
        }

        [Fact]
        public void GameSettingsAreKeptAndInterruptedWorkIsRestoredOnLoad()
        {
            string folder = NewFolder();
            // Game names are matched without regard to case, and the stored path is read back with
            // a trailing backslash added.
            Page.Run("setGamePath [\"asgardmidgard\", " + Newtonsoft.Json.JsonConvert.ToString(folder) + "]");
            Page.Run("setCommandLineArgs [\"AsgardMidgard\", \"-windowed\"]");
            Page.Run("setGameVersion [\"AsgardMidgard\", 7]");
            // An unknown game still acknowledges the setter, but its path reads back as an empty
            // string.
            Page.Run("setGamePath [\"nogame\", \"x\"]");
            Assert.Equal(folder + "\\", Page.Call("getGamePath [\"AsgardMidgard\"]"));
            Assert.Equal("", Page.Call("getGamePath [\"nogame\"]"));

            // LoadFromRegistry turns work that was in progress into a resumable state: downloading
            // becomes paused and checking becomes needupdate, while the arguments and the version
            // survive.
            Games.Status(Games.GameType.AsgardMidgard, Games.GameStatus.downloading);
            Games.Status(Games.GameType.AutoFarmBasic, Games.GameStatus.checking);
            Games.LoadFromRegistry();

            Assert.Equal(Games.GameStatus.paused, Games.Status(Games.GameType.AsgardMidgard));
            Assert.Equal(Games.GameStatus.needupdate, Games.Status(Games.GameType.AutoFarmBasic));
            Assert.Equal("-windowed", Page.Call("getCommandLineArgs [\"AsgardMidgard\"]"));
            Assert.Equal("7", Page.Call("getGameVersion [\"AsgardMidgard\"]"));
        }

        [Fact]
        public void LocalGameAccountsAreAddedOnceAndRemoved()
        {
            // The list is cleared first so earlier runs cannot leave a "hero" entry behind.
            Page.Run("delAllLocalGameAccounts [\"l2rOld\"]");
            Assert.Equal("{}", Page.Call("getLocalGameAccounts [\"l2rOld\"]"));
            Assert.Equal("true", Page.Call("addLocalGameAccount [\"l2rOld\", \"hero\", \"pw\", \"main\"]"));
            // A second add with the same login is refused, and the first password and description
            // are kept.
            Assert.Equal("false", Page.Call("addLocalGameAccount [\"l2rOld\", \"hero\", \"other\", \"\"]"));
            Assert.Contains("\"Login\":\"hero\",\"Password\":\"pw\",\"Description\":\"main\"", Page.Call("getLocalGameAccounts [\"l2rOld\"]"));
            Page.Run("delLocalGameAccount [\"l2rOld\", \"hero\"]");
            Assert.Equal("{}", Page.Call("getLocalGameAccounts [\"l2rOld\"]"));
        }

        [Fact]
        public void GameLanguageIsReadAndWrittenInTheClientsIni()
        {
            string folder = NewFolder();
            string option = Path.Combine(folder, "system", "option.ini");
            // With IsNative=True under [Control], the client's language reads as "ru".
            File.WriteAllLines(option, new[] { "[Video]", "Width=800", "[Control]", "IsNative=True", "Speed=2" });
            Page.Run("setGamePath [\"AutoFarmBasic\", " + Newtonsoft.Json.JsonConvert.ToString(folder) + "]");
            Assert.Equal("ru", Page.Call("getGameLanguage [\"AutoFarmBasic\"]"));
            // Writing "ko" sets IsNative=False, which then reads back as "en", and every other
            // line stays in its place.
            Page.Run("setGameLanguage [\"AutoFarmBasic\", \"ko\"]");
            Assert.Equal("en", Page.Call("getGameLanguage [\"AutoFarmBasic\"]"));
            Assert.Equal(new[] { "[Video]", "Width=800", "[Control]", "IsNative=False", "Speed=2" }, File.ReadAllLines(option));

            // No option.ini: the launcher's own language answers.
            File.Delete(option);
            Page.Run("setLanguage [\"cn\"]");
            Assert.Equal("cn", Page.Call("getGameLanguage [\"AutoFarmBasic\"]"));

            // l2rOld: no localization.ini counts as ru; codes 0, 1, 4, 8.
            string old = NewFolder();
            Page.Run("setGamePath [\"l2rOld\", " + Newtonsoft.Json.JsonConvert.ToString(old) + "]");
            Assert.Equal("ru", Page.Call("getGameLanguage [\"l2rOld\"]"));
            string localization = Path.Combine(old, "system", "localization.ini");
            // A value of 4 reads as "cn", and writing "ru" stores 8 in the same line.
            File.WriteAllLines(localization, new[] { "[LanguageSet]", "Language=4" });
            Assert.Equal("cn", Page.Call("getGameLanguage [\"l2rOld\"]"));
            Page.Run("setGameLanguage [\"l2rOld\", \"ru\"]");
            Assert.Equal(new[] { "[LanguageSet]", "Language=8" }, File.ReadAllLines(localization));
        }

        [Fact]
        public void IniFileAddsMissingKeysAndSectionsAndLeavesOtherLines()
        {
            string path = Path.Combine(NewFolder(), "a.ini");
            File.WriteAllLines(path, new[] { "; note", "[A]", "x = 1", "", "[B]", "y=2" });
            IniFile ini = new IniFile(path);
            // Both the key and the section name are matched without regard to case, and the spaces
            // around "=" are dropped. A key that exists only in another section reads as an empty
            // string.
            Assert.Equal("1", ini.Read("X", "a"));
            Assert.Equal("", ini.Read("y", "A"));
            // A new key goes after the last key of its section, before the blank line. A missing
            // section is appended at the end of the file with its key.
            ini.Write("z", "3", "A");
            ini.Write("w", "4", "C");
            Assert.Equal(new[] { "; note", "[A]", "x = 1", "z=3", "", "[B]", "y=2", "[C]", "w=4" }, File.ReadAllLines(path));
        }
    }
}
