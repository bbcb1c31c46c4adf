/*
 * Plain data shapes that the launcher hands to the page's scripts. Nothing renames the fields, so
 * each public field's own lowercase name is the key the page reads, and renaming one breaks the
 * page; the tests read percent, files_left, bytes_total, game_account_history, game_account and
 * count. Each answer class pairs a status, and usually a game, with a list, and the item classes
 * carry the fields of each entry.
 */
using System.Collections.Generic;

namespace JaldeNia
{
    /// <summary>
    /// The answers sent to the page, serialised to JSON under these field names.
    /// </summary>
    public class FrontendAPI
    {
        public class GetCurrentServer
        {
            /// <summary>
            /// Both id and name are strings here, whatever type the server id has elsewhere.
            /// </summary>
            public string id;
            public string name;
        }

        public class NewsAnswerAnswer
        {
            public string status;
            public string game;
            public List<News> all_news;
        }

        public class News
        {
            public string title;
            public string content_html;
            public string size;
            public string link;
            public string banner;
            public string unique_id;
        }

        public class MaccountsHistoryAnswer
        {
            public string status;
            public List<MaccountHistory> maccount_history;
        }

        public class MaccountHistory
        {
            public string maccount;
            /// <summary>
            /// The stored password goes to the page along with the login.
            /// </summary>
            public string password;
            public int count;
        }

        public class GameAccountHistoryAnswer
        {
            public string status;
            public string game;
            public List<GameAccountHistory> game_account_history;
        }

        public class GameAccountHistory
        {
            public string game_account;
            public int count;
        }

        public class NotificationAnswer
        {
            public string status;
            public string game;
            public List<Notify> all_notifications;
        }

        public class Notify
        {
            public string title;
            public string content_html;
            public string date;
            public string url;
            public string status;
            public string unique_id;
        }

        public class SystemNotificationAnswer
        {
            public string status;
            public string game;
            /// <summary>
            /// Starts as an empty list, unlike the other answers' lists, so it holds no null when
            /// nothing is added.
            /// </summary>
            public List<SystemNotify> all_system_notifications = new List<SystemNotify>();
        }

        public class SystemNotify
        {
            public string title;
            public string content_html;
            public string date_start;
            public string date_end;
            public string unique_id;
        }

        public class GalleryAnswer
        {
            public string status;
            public string game;
            public List<GalleryItem> gallery;
        }

        public class GalleryItem
        {
            public string link;
        }

        /// <summary>
        /// One progress report per downloaded file, as the tests read it.
        /// </summary>
        public class GameLoadPercent
        {
            /// <summary>
            /// By the end of an update the last report reaches 100 with files_left at 0. When only
            /// one file is fetched, bytes_total equals that file's size.
            /// </summary>
            public double percent;
            public double speed;
            public string time_left;
            public long bytes_downloaded;
            public long bytes_total;
            public int files_left;
        }
    }
}
