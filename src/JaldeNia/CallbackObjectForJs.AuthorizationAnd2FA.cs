/*
 * Runs the launcher's sign-in and two-factor steps on worker threads: each public method posts a
 * form request to an API endpoint, reads the JSON reply and hands the result to a JavaScript
 * callback in the embedded browser. A reply arrives as one JS string argument built by
 * ToScriptString. When the password step answers 2fa_required, its auth_token and methods go to
 * the page, which can then ask for a code and submit it. Successful replies from authorization and
 * verify2FA go to parseSignIn with the raw reply text. Connection failures are reported with the
 * text bad.internet.connection.
 */
using CefSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace JaldeNia
{
	public partial class CallbackObjectForJs
	{
		/// <summary>
		/// Puts a backslash before every slash, backslash, double quote and single quote and copies
		/// all other characters unchanged. For example a"b/c becomes a\"b\/c. The input must not be
		/// null, because value.Length is read.
		/// </summary>
		public static string EscapeStringValue(string value)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), value);
			StringBuilder stringBuilder = new StringBuilder(value.Length);
			for (int i = 0; i < value.Length; i++)
			{
				char c = value[i];
				switch (c)
				{
					case '/':
						stringBuilder.AppendFormat("{0}{1}", '\\', '/');
						continue;
					case '\\':
						stringBuilder.AppendFormat("{0}{0}", '\\');
						continue;
					case '"':
						stringBuilder.AppendFormat("{0}{1}", '\\', '"');
						continue;
					case '\'':
						stringBuilder.AppendFormat("{0}{1}", '\\', '\'');
						continue;
				}
				stringBuilder.Append(c);
			}
			return stringBuilder.ToString();
		}

		/// <summary>
		/// Turns any text into a quoted JavaScript string literal through JSON serialization,
		/// escaping quotes, backslashes and non-ASCII characters, so it can be pasted into a script
		/// call. For example {"a":1} becomes "{\"a\":1}", so the callback receives the JSON as a
		/// string and not as an object. A null value becomes "".
		/// </summary>
		private static string ToScriptString(string value)
		{
			return JsonConvert.SerializeObject(value ?? "", new JsonSerializerSettings
			{
				StringEscapeHandling = StringEscapeHandling.EscapeNonAscii
			});
		}

		public void authorization(string email, string password, bool save_password, string callback_function, string phone = "", string phone_code = "")
		{
			Logger.Method(MethodBase.GetCurrentMethod(), email, "*****", save_password, callback_function, phone, phone_code);
			// The request runs on its own thread so the browser's calling thread is not blocked.
			// All results go back through ExecuteScriptAsync, never through a return value.
			Thread thread = new Thread(delegate()
			{
                try
                {
                    Logger.Debug("запуск авторизации");
                    RestRequest restRequest = new RestRequest("app/signin");
                    restRequest.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    restRequest.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    // An empty phone selects email login. Any other value sends phone and
                    // phone_code instead of the email, and type_login tells the server which pair
                    // to read.
                    if (phone == "")
                    {
                        restRequest.AddParameter("email", email);
                        restRequest.AddParameter("type_login", "email");
                    }
                    else
                    {
                        restRequest.AddParameter("phone", phone);
                        restRequest.AddParameter("phone_code", phone_code);
                        restRequest.AddParameter("type_login", "phone");
                    }
                    restRequest.AddParameter("password", password);
                    restRequest.AddParameter("sid", Form1.global_game_server);
                    restRequest.AddParameter("remember-me", "on");
                    restRequest.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    // Both cookies take the session id of a stored account whose Login equals
                    // email. If there is no such account, the null-conditional yields null for the
                    // cookie value.
                    restRequest.AddCookie("session_id", ListMAccounts.Instance().GetAll().Find((ListMAccounts.MAAccount x) => x.Login == email)?.SessionId);
                    restRequest.AddCookie("id_mw", ListMAccounts.Instance().GetAll().Find((ListMAccounts.MAAccount x) => x.Login == email)?.SessionId);
                    string text = ServerRequest.MakeApiRequest(restRequest, "");
                    // Every single quote is removed from the reply before it is parsed.
                    text = text.Replace("'", "");
                    // An empty reply is treated as a lost connection. The page is told at once,
                    // and the throw then sends control into the catch block and its offline
                    // fallback.
                    if (text == "")
                    {

                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            text = "bad.internet.connection",
                            input = ""
                        })) + ")");
                        throw new Exception("bad.internet.connection");
                    }
                    // JObject.Parse throws on text that is not JSON, so a malformed reply also
                    // ends in the catch block. Reading a property the reply lacks gives null
                    // through the dynamic object.
                    dynamic reply = JObject.Parse(text);
                    // Only the 2FA data is passed on here, and no sign-in is completed. The page
                    // needs auth_token and one of available_methods for get2FACode and verify2FA.
                    if ((string)reply.status == "2fa_required")
                    {
                        string value = JsonConvert.SerializeObject(new
                        {
                            status = reply.status,
                            text = "2fa.required",
                            available_methods = reply.available_methods,
                            auth_token = reply.auth_token
                        });
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(value) + ")");
                    }
                    else if ((string)reply.status == "danger")
                    {
                        string value = JsonConvert.SerializeObject(new
                        {
                            status = reply.status,
                            text = reply.text,
                            input = reply.input
                        });
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(value) + ")");
                    }
                    else
                    {
                        // Any status other than 2fa_required or danger is handed to parseSignIn
                        // with the full reply text.
                        parseSignIn(email, password, text, callback_function, save_password);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                    // The fallback needs a stored account whose login and password both match the
                    // ones entered. The page then gets that account's saved ServerAnswer, as if
                    // the server had replied.
                    ListMAccounts.MAAccount savedAccount = ListMAccounts.Instance().GetAll().Find((ListMAccounts.MAAccount x) => x.Login == email && x.Password == password);
                    if (savedAccount != null)
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(savedAccount.ServerAnswer) + ")");
                        // This blocks the worker thread for ten seconds after the saved answer is
                        // sent. Only then is offline mode switched on.
                        Task.Delay(10000).Wait();
                        ServerRequest.SetOfflineMode(offline: true);
                    }
                    else
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            text = "bad.internet.connection",
                            input = ""
                        })) + ")");
                    }
                }
            });
			thread.Start();
		}

		/// <summary>
		/// Asks the server to send a confirmation code by the chosen method, using the auth_token
		/// from a 2fa_required reply. Unlike the other logging calls, this one leaves out the
		/// login.
		/// </summary>
		public void get2FACode(string login, string auth_token, string method, string callback_function)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), auth_token, method, callback_function);
			Thread thread = new Thread(delegate()
			{
                try
                {
                    RestRequest restRequest = new RestRequest("app/send_2fa_confirm_code");
                    restRequest.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    restRequest.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    restRequest.AddParameter("login", login);
                    restRequest.AddParameter("auth_token", auth_token);
                    restRequest.AddParameter("method", method);
                    restRequest.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    string text = ServerRequest.MakeApiRequest(restRequest, "").Replace("'", "");
                    // The empty reply returns here instead of throwing, so this step has no
                    // offline fallback.
                    if (text == "")
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            text = "bad.internet.connection",
                            input = ""
                        })) + ")");
                        return;
                    }
                    dynamic reply = JObject.Parse(text);
                    // Only status, text and time_show are forwarded. Fields missing from the reply
                    // become null in the JSON.
                    string value = JsonConvert.SerializeObject(new
                    {
                        status = reply.status,
                        text = reply.text,
                        time_show = reply.time_show
                    });
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(value) + ")");
                }
                catch (Exception ex)
                {
                    Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                    {
                        status = "error",
                        text = "bad.internet.connection",
                        input = ""
                    })) + ")");
                }
            });
			thread.Start();
		}

		/// <summary>
		/// Submits the code the user received together with the same auth_token and method. Login
		/// and password are needed again only so that a success can be passed to parseSignIn.
		/// </summary>
		public void verify2FA(string login, string password, string auth_token, string code, string method, string callback_function, bool save_password)
		{
			Logger.Method(MethodBase.GetCurrentMethod(), login, "*****", auth_token, code, method, callback_function, save_password);
			Thread thread = new Thread(delegate()
			{
                try
                {
                    RestRequest restRequest = new RestRequest("app/login_with_2fa_code");
                    restRequest.AddParameter("launcher_key", Settings.ApiLauncherKey);
                    restRequest.AddParameter("hwid", UserFunctions.GetHardwareUid());
                    restRequest.AddParameter("login", login);
                    restRequest.AddParameter("auth_token", auth_token);
                    restRequest.AddParameter("code", code);
                    restRequest.AddParameter("method", method);
                    restRequest.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
                    string text = ServerRequest.MakeApiRequest(restRequest, "");
                    text = text.Replace("'", "");
                    if (text == "")
                    {
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                        {
                            status = "error",
                            text = "bad.internet.connection",
                            input = ""
                        })) + ")");
                        return;
                    }
                    dynamic reply = JObject.Parse(text);
                    // Any status except exactly success is forwarded as status and text. A reply
                    // with no status field also takes this branch.
                    if ((string)reply.status != "success")
                    {
                        string value = JsonConvert.SerializeObject(new
                        {
                            status = reply.status,
                            text = reply.text
                        });
                        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(value) + ")");
                    }
                    else
                    {
                        // Only a success reply finishes the sign-in, and parseSignIn gets the
                        // whole reply, not the reduced object.
                        parseSignIn(login, password, text, callback_function, save_password);
                    }
                }
                catch (Exception ex)
                {
                    // Parse and request errors are reported as a connection error, with no
                    // saved-account fallback.
                    Logger.Exception(MethodBase.GetCurrentMethod(), ex);
                    Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToScriptString(JsonConvert.SerializeObject(new
                    {
                        status = "error",
                        text = "bad.internet.connection",
                        input = ""
                    })) + ")");
                }
            });
			thread.Start();
		}
	}
}
