/*
 * Fetches notifications for one game and for the shared "all" feed from the notification server on
 * a background thread. It then passes both sets back to the page by running a named JavaScript
 * callback in the embedded browser. One request object and one answer object are reused for both
 * fetches. Each answer is serialized to JSON before the object is changed for the next part, and
 * the two JSON strings are joined into a two-element array.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading;
using static JaldeNia.FrontendAPI;
using Newtonsoft.Json;

namespace JaldeNia
{
    public partial class CallbackObjectForJs
    {
        public void getNotifications(string game, string lang, string callback_function)
        {
			Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(),  game, lang, callback_function);

			// All network work runs on this new thread, so the call from JavaScript returns at
			// once and the result reaches the page only through the callback.
			Thread thread = new Thread(delegate ()
			{
				NotificationAnswer notify_to_frontend = new NotificationAnswer();
				notify_to_frontend.status = "success";
				notify_to_frontend.game = game;

				string all_json = "";
				string game_json = "";



				ServerRequest.GetNotificationsRequest notification_request = new ServerRequest.GetNotificationsRequest();

				notification_request.method = "get_notifications";
				notification_request.game = game;
				notification_request.lang = lang;
				notification_request.hwid = UserFunctions.GetHardwareUid();




				string notification_info_to_serv = JObject.FromObject(notification_request).ToString(Newtonsoft.Json.Formatting.None);

				List<Notify> all_notifications = new List<Notify>();
				List<Notify> locale_notifications = new List<Notify>();
				/////////////////////////// game notifications //////////////////////////////////
				dynamic notifications;
				try
				{
					string response = ServerRequest.MakeRequest(notification_info_to_serv, ServerRequest.notification_server, "notification");
					// An empty response leaves the list empty while the status stays "success".
					if (response != "")
					{

						notifications = JObject.Parse(response);

						notify_to_frontend.status = "success";

						// Each server entry is copied field by field through dynamic access, so a
						// type mismatch or a missing "notifications" key fails here and is handled
						// by the catch below.
						foreach (var notification in notifications["notifications"])
						{
							Notify notification_tmp = new Notify();
							string content_html;
							notification_tmp.title = notification.title;
							content_html = notification.content_html;
							notification_tmp.content_html = content_html;
							notification_tmp.date = notification.date;
							notification_tmp.url = notification.url;
							notification_tmp.status = notification.status;
							notification_tmp.unique_id = notification.unique_id;
							locale_notifications.Add(notification_tmp);
						}
					}
				}
				catch (Exception e)
				{
					Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(),  e);
					notify_to_frontend.status = "error";
				}

				notify_to_frontend.all_notifications = locale_notifications;
				// This serialization snapshots the game answer before the same object is
				// overwritten with the "all" data.
				game_json = JObject.FromObject(notify_to_frontend).ToString(Newtonsoft.Json.Formatting.None);

				/////////////////////////////// all notification /////////////////////////////////////////
				notify_to_frontend.status = "success";
				notify_to_frontend.game = "all";

				// The same request object is reused, and only game changes to "all".
				notification_request.method = "get_notifications";
				notification_request.game = "all";
				notification_request.lang = lang;
				notification_request.hwid = UserFunctions.GetHardwareUid();

				string all_notification_info_to_serv = JObject.FromObject(notification_request).ToString(Newtonsoft.Json.Formatting.None);

				try
				{
					
					string response = ServerRequest.MakeRequest(all_notification_info_to_serv, ServerRequest.notification_server, "notification");
					if (response != "")
					{

						notifications = JObject.Parse(response);

						notify_to_frontend.status = "success";

						foreach (var notification in notifications["notifications"])
						{
							Notify notification_tmp = new Notify();
							notification_tmp.title = notification.title;
							string  content_html = notification.content_html;
							notification_tmp.content_html = content_html;
							notification_tmp.date = notification.date;
							notification_tmp.url = notification.url;
							notification_tmp.status = notification.status;
							notification_tmp.unique_id = notification.unique_id;
							all_notifications.Add(notification_tmp);
						}
					}
				}
				catch (Exception e)
				{
					Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(),  e);
				}

				// OrderBy uses the default string comparer, so dates come out in time order only
				// if their text sorts that way (for example "2021-03-05" before "2021-11-01").
				// Only the "all" list is sorted; the game list keeps server order.
				List<Notify> all_sorted_by_date = all_notifications.OrderBy((Notify o) => o.date).ToList(); //Date sorting by string in the default format
				notify_to_frontend.all_notifications = all_sorted_by_date;
				all_json = JObject.FromObject(notify_to_frontend).ToString(Newtonsoft.Json.Formatting.None);


				// For game "x" this produces [{"x": {...}},{"all": {...}}]. JsonConvert.ToString
				// quotes and escapes the game name so it is a valid JSON key.
				string answer_to_js = "[{" + JsonConvert.ToString(game) + ": " + game_json + "},{\"all\":" + all_json + "}]";

				try
				{
					// The whole array becomes one single-quoted JavaScript string literal with
					// non-ASCII characters escaped, so the callback receives a string to parse,
					// not an object.
					string escaped_answer = JsonConvert.ToString(answer_to_js, '\'', StringEscapeHandling.EscapeNonAscii);
					Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + escaped_answer + ")");
				}
				catch (Exception e)
				{
					Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(),  e);
					notify_to_frontend.status = "error";
				}
			});
			// The thread is not joined, so this method returns before the callback runs.
			thread.Start();
		}
    }
}
