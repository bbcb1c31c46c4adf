/*
 * Parses a sign-in response given as JSON. It stores the session IP, the daily-rewards info and
 * the auto-login flag in shared static fields. On success it records the account. It then passes a
 * reduced JSON result to a JavaScript callback in the embedded browser.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Net;

namespace JaldeNia
{
    /// <summary>
    /// The callback from JS to C#
    /// </summary>
    public partial class CallbackObjectForJs
    {
        /// <summary>
        /// Parses the sign in.
        /// </summary>
        /// <param name="login">The login.</param>
        /// <param name="password">The password.</param>
        /// <param name="content">The content.</param>
        /// <param name="callback_function">The callback function.</param>
        /// <param name="save_password">if set to <c>true</c> Save password.</param>
        private void parseSignIn(String login, String password, String content, String callback_function, Boolean save_password)
        {
            // The password and the raw content are logged as "*****" so neither reaches the log.
            Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), login, "*****", "*****", callback_function, save_password);

            // Malformed content throws here, outside any try, so the callback is never invoked.
            dynamic obj = JObject.Parse(content);

            try
            {
                // This runs whatever the status is. A missing or invalid IP is only logged, and
                // Form1.ip keeps its earlier value.
                Form1.ip = IPAddress.Parse((string)obj.session_data.ip);
            }
            catch (Exception e)
            {
                Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), e);
            }

            String result = "";

            if ("success" == (string)obj.status)
            {
                try
                {
                    // Any value other than "false" is re-serialized as compact JSON.
                    if (obj.user_data.daily_rewards != "false")
                    {
                        Form1.daily_rewards_info = JObject.FromObject(obj.user_data.daily_rewards).ToString(Formatting.None);
                    }
                    else
                    {
                        Form1.daily_rewards_info = "false";
                    }

                    Games.CanDownloadGamePassword = obj.user_data.game_auto_login == "true";
                }
                catch (Exception e)
                {
                    Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), e);

                    // Missing user_data fields fall back to "no rewards" and no auto-login.
                    Form1.daily_rewards_info = "false";
                    Games.CanDownloadGamePassword = false;
                }

                Logger.Debug("daily_rewards_info: " + Form1.daily_rewards_info);

                send_analytic("login_launcher", login);
                // The password is stored only when saving is requested; otherwise an empty string
                // is stored.
                ListMAccounts.Instance().Used(login, (save_password ? password : ""), (string)obj.session_data.session_id, content);
            }
            // The null-conditional reads let failure responses without user_data or master_account
            // serialize those fields as null.
            result = JsonConvert.SerializeObject(new { status = obj.status, text = obj.text, input = obj.input, two_factor = obj.user_data?.two_factor, mid = obj.master_account?.mid });

            // Backslashes are escaped before quotes so the JSON fits inside a single-quoted
            // JavaScript string, for example it's becomes it\'s.
            Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "('" + result.Replace("\\", "\\\\").Replace("'", "\\'") + "')");
        }
    }
}
