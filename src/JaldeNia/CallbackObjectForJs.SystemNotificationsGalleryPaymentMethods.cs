/*
 * Three methods that page script can call each start a new thread, fetch data from a server and
 * return the result by running a named JavaScript function in the embedded browser.
 * getSystemNotifications sends two requests, one for the given game and one for "all", and joins
 * both answers into a two-element JSON array. getGallery returns a list of image links, and
 * getPaymentSystemMethods passes an API answer through unchanged. Each payload is JSON text that
 * ToJsStringLiteral turns into a single-quoted literal, so the callback receives a string and must
 * parse it itself. The public methods return at once, and the results arrive later through the
 * callback.
 */
using CefSharp;
using RestSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using static JaldeNia.FrontendAPI;

namespace JaldeNia
{
  public partial class CallbackObjectForJs
  {

    public void getSystemNotifications(string game, string lang, string callback_function)
    {
      Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, lang, callback_function);
      // The network calls run on their own thread so the caller is not blocked while the server
      // responds.
      Thread thread = new Thread(() =>
      {
        // Status starts as "error" and becomes "success" only after the whole list has been read,
        // so any parse failure leaves the answer marked as an error.
        SystemNotificationAnswer system_notification_answer = new SystemNotificationAnswer();
        system_notification_answer.status = "error";
        system_notification_answer.game = game;
        ServerRequest.GetSystemNotificationsRequest get_system_notifications_request = new ServerRequest.GetSystemNotificationsRequest();
        get_system_notifications_request.method = "get_notifications";
        get_system_notifications_request.game = game;
        get_system_notifications_request.lang = lang;
        get_system_notifications_request.hwid = UserFunctions.GetHardwareUid();
        try
        {
          string answer = ServerRequest.MakeRequest(Newtonsoft.Json.Linq.JObject.FromObject(get_system_notifications_request).ToString(Newtonsoft.Json.Formatting.None), ServerRequest.system_notification_server, "system_notification");
          // An empty answer skips parsing and leaves the status as "error".
          if (answer != "")
          {
            Newtonsoft.Json.Linq.JObject parsed = Newtonsoft.Json.Linq.JObject.Parse(answer);
            system_notification_answer.all_system_notifications = new List<SystemNotify>();
            // Each entry is read dynamically and copied field by field into a SystemNotify.
            foreach (dynamic notification in parsed["system_notifications"])
            {
              SystemNotify system_notify = new SystemNotify();
              string content_html = (string)notification.content_html;
              system_notify.title = (string)notification.title;
              system_notify.content_html = content_html;
              system_notify.date_start = (string)notification.date_start;
              system_notify.date_end = (string)notification.date_end;
              system_notify.unique_id = (string)notification.unique_id;
              system_notification_answer.all_system_notifications.Add(system_notify);
            }
            system_notification_answer.status = "success";

          }
        }
        catch (Exception ex)
        {
          Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
        }

        // The per-game answer is serialized here, before the same object is reset and reused for
        // the "all" request, so this snapshot keeps the game's results.
        string game_json = Newtonsoft.Json.Linq.JObject.FromObject(system_notification_answer).ToString(Newtonsoft.Json.Formatting.None);
        // Resetting the status and clearing the list means a failed "all" request reports an error
        // with an empty list instead of repeating the game's notifications.
        system_notification_answer.status = "error";
        system_notification_answer.game = "all";
        system_notification_answer.all_system_notifications.Clear();

        // The request object is reused, and only the game changes to "all".
        get_system_notifications_request.method = "get_notifications";
        get_system_notifications_request.game = "all";
        get_system_notifications_request.lang = lang;
        get_system_notifications_request.hwid = UserFunctions.GetHardwareUid();
        try
        {
          string answer = ServerRequest.MakeRequest(Newtonsoft.Json.Linq.JObject.FromObject(get_system_notifications_request).ToString(Newtonsoft.Json.Formatting.None), ServerRequest.system_notification_server, "system_notification");
          if (answer != "")
          {
            Newtonsoft.Json.Linq.JObject parsed = Newtonsoft.Json.Linq.JObject.Parse(answer);
            system_notification_answer.all_system_notifications = new List<SystemNotify>();
            foreach (dynamic notification in parsed["system_notifications"])
            {
              SystemNotify system_notify = new SystemNotify();
              string content_html = (string)notification.content_html;
              system_notify.title = (string)notification.title;
              system_notify.content_html = content_html;
              system_notify.date_start = (string)notification.date_start;
              system_notify.date_end = (string)notification.date_end;
              system_notify.unique_id = (string)notification.unique_id;
              system_notification_answer.all_system_notifications.Add(system_notify);
            }
            system_notification_answer.status = "success";

          }
        }
        catch (Exception ex)
        {
          Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
        }


        string all_json = Newtonsoft.Json.Linq.JObject.FromObject(system_notification_answer).ToString(Newtonsoft.Json.Formatting.None);

        // The array is built by hand, and the game name is escaped by JsonConvert so it forms a
        // valid key. For game "x" the result is [{"x":{...}},{"all":{...}}].
        string cb_full_string = "[{" + Newtonsoft.Json.JsonConvert.ToString(game) + ":" + game_json + "},{\"all\":" + all_json + "}]";
        try
        {
          // The combined array is passed as one string argument, so a call looks like
          // cb('[{...}]').
          Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(cb_full_string) + ")");
        }
        catch (Exception ex)
        {
          Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
        }
      });

      thread.Start();
    }

    public void getGallery(string game, string lang, string callback_function)
    {
      Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), game, lang, callback_function);
      Thread thread = new Thread(() =>
      {
        GalleryAnswer gallery_answer = new GalleryAnswer();
        gallery_answer.status = "error";
        gallery_answer.game = game;
        // The request is made outside the try block, so only parsing failures are caught and
        // logged here.
        string answer = ServerRequest.MakeRequest(Newtonsoft.Json.Linq.JObject.FromObject(new ServerRequest.GetGalleryRequest
        {
          method = "get_gallery",
          game = game,
          lang = lang,
          hwid = UserFunctions.GetHardwareUid()
        }).ToString(Newtonsoft.Json.Formatting.None), ServerRequest.gallery_server, "");
        if (answer != "")
        {
          try
          {
            var resp_obj = Newtonsoft.Json.Linq.JObject.Parse(answer);
            gallery_answer.gallery = new List<GalleryItem>();
            // Only the link of each gallery entry is kept.
            foreach (dynamic gallery in resp_obj["gallery"])
            {
              gallery_answer.gallery.Add(new GalleryItem
              {
                link = (string)gallery.link
              });
            }
            gallery_answer.status = "success";
          }
          catch (Exception ex)
          {
            Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
          }
        }
        string gallery_json = Newtonsoft.Json.Linq.JObject.FromObject(gallery_answer).ToString(Newtonsoft.Json.Formatting.None);
        // The callback also runs when the answer is empty or parsing failed, and in that case it
        // receives the object with status "error" and no gallery.
        Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(gallery_json) + ")");
      });

      thread.Start();
    }

    public void getPaymentSystemMethods(string callback_function)
    {
      Logger.Method(System.Reflection.MethodBase.GetCurrentMethod(), callback_function);

      Thread thread = new Thread(() =>
      {
        try
        {
          var request = new RestRequest("app/get_payment_system_methods");
          // Both the session_id and id_mw cookies carry the active account's session id.
          request.AddCookie("session_id", ListMAccounts.Instance().GetActiveMA().SessionId);
          request.AddCookie("id_mw", ListMAccounts.Instance().GetActiveMA().SessionId);
          request.AddCookie("mw_lang", Settings.Instance().Lang.ToString());
          request.AddParameter("launcher_key", Settings.ApiLauncherKey);
          request.AddParameter("secret_key", Settings.ApiSecretKey);
          request.AddParameter("hwid", UserFunctions.GetHardwareUid());
          request.AddParameter("sid", Form1.global_game_server);
          // The raw answer is forwarded without parsing, and an exception anywhere in this block
          // means the callback is not invoked.
          string answer = ServerRequest.MakeApiRequest(request, "");
          Form1.chromeBrowser.ExecuteScriptAsync(callback_function + "(" + ToJsStringLiteral(answer) + ")");
        }
        catch (Exception ex)
        {
          Logger.Exception(System.Reflection.MethodBase.GetCurrentMethod(), ex);
        }

      });

      thread.Start();
    }

    private static string ToJsStringLiteral(string value)
    {
      return Newtonsoft.Json.JsonConvert.ToString(value ?? "", '\'', Newtonsoft.Json.StringEscapeHandling.EscapeHtml);
    }

  }
}
