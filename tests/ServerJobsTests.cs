/*
 * Tests for the page calls that reach the launcher's server. Each call names a callback as its
 * last argument, and the reply comes back as a script calling that function. Page.Answer waits for
 * that script, decodes its string literal, and the test parses the text as JSON. The tests share
 * static state, such as the active master account, its history and offline mode. SignIn is also
 * used by the other test classes that need a signed-in account.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using JaldeNia;
using Newtonsoft.Json.Linq;
using Xunit;

namespace launcher.Tests
{
    /// <summary>The jobs that go to the launcher's server, here its stand-in in stubs/server.</summary>
    public class ServerJobsTests
    {
        /// <summary>
        /// Each test gives every call its own callback name, because Page takes the first matching
        /// line and removes it, and a shared name could pick up the reply to an earlier call.
        /// </summary>
        private static JToken Answer(string call, string callback)
        {
            Page.Run(call);
            return JToken.Parse(Page.Answer(callback));
        }

        /// <summary>
        /// The third argument is true here, whereas the plain sign-ins below pass false.
        /// </summary>
        internal static void SignIn()
        {
            Assert.Equal("success", (string)Answer("authorization [\"player@example.com\", \"secret\", true, \"signedIn\"]", "signedIn")["status"]);
        }

        [Fact]
        public void SignInWithEmailPhoneAndTwoFactorOrGetDanger()
        {
            JToken email = Answer("authorization [\"player@example.com\", \"secret\", false, \"byEmail\"]", "byEmail");
            Assert.Equal("success", (string)email["status"]);
            Assert.Equal(101, (int)email["mid"]);
            // A phone sign-in sends an empty email and adds the number and the country code as two
            // more arguments.
            Assert.Equal("success", (string)Answer("authorization [\"\", \"secret\", false, \"byPhone\", \"5550101\", \"+1\"]", "byPhone")["status"]);

            JToken wrong = Answer("authorization [\"player@example.com\", \"nope\", false, \"wrong\"]", "wrong");
            // The "input" field names the form field the page should mark.
            Assert.Equal("danger", (string)wrong["status"]);
            Assert.Equal("password", (string)wrong["input"]);

            // This account needs a second factor. The auth_token from the first reply must be
            // passed to both get2FACode and verify2FA. A wrong code gives "error", and 424242
            // completes the sign-in.
            JToken required = Answer("authorization [\"guarded@example.com\", \"guard\", false, \"twoFactor\"]", "twoFactor");
            Assert.Equal("2fa_required", (string)required["status"]);
            string token = (string)required["auth_token"];
            Assert.Equal(60, (int)Answer("get2FACode [\"guarded@example.com\", \"" + token + "\", \"email\", \"codeSent\"]", "codeSent")["time_show"]);
            Assert.Equal("error", (string)Answer("verify2FA [\"guarded@example.com\", \"guard\", \"" + token + "\", \"000000\", \"email\", \"badCode\", true]", "badCode")["status"]);
            JToken verified = Answer("verify2FA [\"guarded@example.com\", \"guard\", \"" + token + "\", \"424242\", \"email\", \"goodCode\", true]", "goodCode");
            Assert.Equal("success", (string)verified["status"]);
            Assert.Equal(102, (int)verified["mid"]);
            // After verification, the active master account holds the login and password used for
            // it.
            Assert.Equal("guarded@example.com", ListMAccounts.Instance().GetActiveMA().Login);
            Assert.Equal("guard", ListMAccounts.Instance().GetActiveMA().Password);

            // A failed sign-in whose reply has no user or master account data still answers the page.
            typeof(CallbackObjectForJs).GetMethod("parseSignIn", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new CallbackObjectForJs(), new object[] { "player@example.com", "secret", "{\"status\":\"error\",\"text\":\"blocked\"}", "failed", false });
            // The "text" of a failed reply is passed on to the page under the callback name that
            // was given.
            Assert.Equal("blocked", (string)JToken.Parse(Page.Answer("failed"))["text"]);
        }

        [Fact]
        public void MasterAccountHistoryCountsSignInsAndForgets()
        {
            // The history is cleared first so the count starts from zero. The two sign-ins then
            // make a count of 2, and removing the account leaves the history empty.
            Answer("clearMAccounts [\"cleared\"]", "cleared");
            SignIn();
            SignIn();
            JToken history = Answer("getMAccounts [\"history\"]", "history")["maccount_history"];
            Assert.Equal("player@example.com", (string)history[0]["maccount"]);
            Assert.Equal("secret", (string)history[0]["password"]);
            Assert.Equal(2, (int)history[0]["count"]);
            Assert.Empty(Answer("removeMAccount [\"player@example.com\", \"removed\"]", "removed")["maccount_history"]);
        }

        [Fact]
        public void OfflineSignInAnswersFromTheSavedAccountAndCaches()
        {
            SignIn();
            // The translations are fetched while online so the offline answer can be compared with
            // them.
            JToken online = JToken.Parse(Page.Call("backendGetTranslations [\"en\"]"));
            Assert.Equal("Sign in", (string)online["login.title"]);
            ServerRequest.SetOfflineMode(true);
            try
            {
                // In offline mode one sign-in sends two scripts to the same callback: first the
                // "bad.internet.connection" notice, then the saved account answer. They are read
                // in that order.
                Page.Run("authorization [\"player@example.com\", \"secret\", true, \"offline\"]");
                Assert.Equal("bad.internet.connection", (string)JToken.Parse(Page.Answer("offline"))["text"]);
                JToken saved = JToken.Parse(Page.Answer("offline"));
                Assert.Equal("success", (string)saved["status"]);
                Assert.Equal(101, (int)saved["master_account"]["mid"]);

                // The offline translations must equal the ones cached online. The balance reports
                // "offline", and news fails with "error".
                Assert.Equal(online.ToString(), JToken.Parse(Page.Call("backendGetTranslations [\"en\"]")).ToString());
                Assert.Equal("offline", (string)Answer("getUserBalanceAmount [\"offlineBalance\"]", "offlineBalance")["status"]);
                Assert.Equal("error", (string)Answer("getNews [\"l2rOld\", \"en\", \"offlineNews\"]", "offlineNews")["status"]);
                // The sign-in switches offline mode on itself ten seconds after the saved answer.
                Thread.Sleep(11000);
            }
            finally
            {
                // The mode is switched back on the finally path so a failed assertion cannot leave
                // the other tests offline.
                ServerRequest.SetOfflineMode(false);
            }
        }

        [Fact]
        public void ServerDataOfTheSignedInAccount()
        {
            SignIn();
            JToken current = Answer("getCurrentServer [\"current\"]", "current");
            Assert.Equal("1", (string)current["id"]);
            Assert.Equal("Asgard", (string)current["name"]);
            // Server lists are nested by region, then by rate, then by server id.
            Assert.Equal("Vanaheim", (string)Answer("getListServers [\"servers\"]", "servers")["asia"]["x10"]["3"]["name"]);
            Assert.Equal("Midgard", (string)Answer("getGameServers [\"l2rOld\", \"gameServers\"]", "gameServers")["europe"]["x50"]["2"]["name"]);
            Assert.Equal("Coins", (string)Answer("getInGameCurrency [\"currency\"]", "currency")["currency"][0]["name"]);
            Assert.Equal("Mage", (string)Answer("getChars [\"l2rOld\", \"hero\", \"chars\"]", "chars")["accounts"][0]["chars"][1]);
            Assert.Equal("success", (string)Answer("getUserBalanceAmount [\"balance\"]", "balance")["status"]);
            // The version is returned at once through Call, not through a callback.
            Assert.Equal("1.0.0.0", Page.Call("getLauncherInfo [\"version\"]"));

            // A random login keeps repeated runs from colliding with accounts the server already
            // holds.
            string login = "n" + Path.GetRandomFileName().Substring(0, 6);
            // The prefix "x_" is put before the login. Creating the same login again gives
            // "danger", and the analytics server records the event name.
            Assert.Equal("x_" + login, (string)Answer("createGameAccount [\"l2rOld\", \"" + login + "\", \"pw\", \"x_\", \"created\"]", "created")["login"]);
            Assert.Equal("danger", (string)Answer("createGameAccount [\"l2rOld\", \"" + login + "\", \"pw\", \"x_\", \"again\"]", "again")["status"]);
            Assert.Contains("create_game_account_l2rOld", new WebClient().DownloadString(ServerRequest.analytics_server));
        }

        [Fact]
        public void ContentOfTheGameAndOfAll()
        {
            JToken news = Answer("getNews [\"l2rOld\", \"en\", \"news\"]", "news");
            Assert.Equal("success", (string)news["status"]);
            Assert.Equal("<p>It's here</p>", (string)news["all_news"][0]["content_html"]);
            // A game with no news still answers, with an empty list.
            Assert.Empty(Answer("getNews [\"AutoFarmNew\", \"en\", \"noNews\"]", "noNews")["all_news"]);

            JToken notifications = Answer("getNotifications [\"l2rOld\", \"en\", \"notifications\"]", "notifications");
            // The notifications array holds the game's own entry first and the entry for all games
            // second.
            Assert.Equal("l2rOld", (string)notifications[0]["l2rOld"]["game"]);
            Assert.Equal("g1", (string)notifications[0]["l2rOld"]["all_notifications"].Single()["unique_id"]);
            Assert.Equal("a1", (string)notifications[1]["all"]["all_notifications"].Single()["unique_id"]);
            JToken system = Answer("getSystemNotifications [\"l2rOld\", \"en\", \"system\"]", "system");
            Assert.Equal("s1", (string)system[0]["l2rOld"]["all_system_notifications"][0]["unique_id"]);
            Assert.Equal("success", (string)system[1]["all"]["status"]);
            Assert.Equal(2, Answer("getGallery [\"l2rOld\", \"en\", \"gallery\"]", "gallery")["gallery"].Count());
            Assert.Equal("Frankfurt", (string)Answer("getProxyInfo [\"l2rOld\", \"proxies\"]", "proxies")["proxies"][0]["name"]);
        }

        [Fact]
        public void PaymentsRedirectAndSpendNoMoreThanTheBalance()
        {
            // The apostrophe in the address tests the escaping in both the script literal and the
            // HTML.
            Assert.Equal("success", (string)Answer("authorization [\"o'hara@example.com\", \"secret\", false, \"signedIn\"]", "signedIn")["status"]);
            Assert.Equal("card", (string)Answer("getPaymentSystemMethods [\"methods\"]", "methods")["methods"][0]["id"]);

            string redirect = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "temp", "htm_redirect.html");
            Page.Run("makePayment [\"card\", \"100\", \"paidByCard\"]");
            // The answer is sent as a string literal that the page can read, apostrophes included.
            JToken card = JToken.Parse((string)JToken.Parse(Page.Script("paidByCard")));
            Assert.Equal("100", (string)card["post"]["sum"]);
            // The redirect page is written after the callback, so the short wait gives the file
            // time to appear.
            Thread.Sleep(500);
            Assert.Contains("<form action='" + (string)card["location"] + "' id='redirect_form' method='POST'><input type='hidden' name='sum' value='100'>", File.ReadAllText(redirect));
            // In the HTML form the apostrophe is written as &#39;.
            Assert.Contains("<input type='hidden' name='email' value='o&#39;hara@example.com'>", File.ReadAllText(redirect));
            JToken wallet = Answer("makePayment [\"wallet\", \"5\", \"paidByWallet\"]", "paidByWallet");
            Thread.Sleep(500);
            // The wallet method redirects through window.location.href instead of a POST form.
            Assert.Contains("window.location.href='" + (string)wallet["location"] + "'", File.ReadAllText(redirect));
            Assert.Equal("danger", (string)Answer("makePayment [\"none\", \"5\", \"noMethod\"]", "noMethod")["status"]);

            // An amount above the balance is refused with "danger", while buying for 1 succeeds.
            Assert.Equal("danger", (string)Answer("buyInGame [\"100000\", \"hero\", \"Archer\", 1, \"tooMuch\"]", "tooMuch")["status"]);
            JToken bought = Answer("buyInGame [\"1\", \"hero\", \"Archer\", 1, \"bought\"]", "bought");
            Assert.Equal("success", (string)bought["status"]);
        }
    }
}
