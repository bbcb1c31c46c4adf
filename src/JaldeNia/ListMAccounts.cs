/*
 * Keeps the master accounts, each with its password, session id, last server answer and use count,
 * together with the login of the active account. Both values live in the registry and are loaded
 * once into the singleton. Every change happens under the lock and rewrites both values through
 * Save, which is only called with that lock held.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace JaldeNia
{
    /// <summary>
    /// The master accounts signed in with, kept as JSON in the launcher's registry key.
    /// </summary>
    public class ListMAccounts
    {
        public class MAAccount
        {
            public string Login = "";
            public string Password = "";
            public string SessionId = "";
            public string ServerAnswer = "";
            public int UseCount;
        }

        private static readonly ListMAccounts instance = new ListMAccounts();
        private readonly object locker = new object();
        private List<MAAccount> accounts;
        private string active;

        private ListMAccounts()
        {
            // An absent value reads as "[]", an empty list; a stored "null" also ends as an empty
            // list.
            accounts = JsonConvert.DeserializeObject<List<MAAccount>>(Settings.ReadValue("maccounts", "[]")) ?? new List<MAAccount>();
            active = Settings.ReadValue("active_maccount", "");
        }

        public static ListMAccounts Instance()
        {
            return instance;
        }

        public List<MAAccount> GetAll()
        {
            lock (locker) return new List<MAAccount>(accounts);
        }

        /// <summary>Adds or updates the account, counts the use and makes it the active one.</summary>
        public void Used(string login, string password, string session_id, string server_answer)
        {
            // The password is logged as "***", never as its value.
            Logger.Method(MethodBase.GetCurrentMethod(), login, "***", session_id);
            lock (locker)
            {
                // Logins match case-sensitively.
                MAAccount account = accounts.Find(a => a.Login == login);
                // A new account starts with empty strings and UseCount 0, so after this call it
                // reads 1.
                if (account == null) accounts.Add(account = new MAAccount { Login = login });
                account.Password = password;
                account.SessionId = session_id;
                account.ServerAnswer = server_answer;
                account.UseCount++;
                active = login;
                Save();
            }
        }

        /// <summary>The active account, or an empty one before any sign-in.</summary>
        public MAAccount GetActiveMA()
        {
            // Returns the stored object itself, not a copy. A caller's changes to it reach the
            // list but are not saved until the next Save.
            lock (locker) return accounts.Find(a => a.Login == active) ?? new MAAccount();
        }

        public void Remove(string login)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), login);
            lock (locker)
            {
                // Leaves active unchanged. If the removed login was the active one, GetActiveMA
                // then returns a fresh empty account.
                accounts.RemoveAll(a => a.Login == login);
                Save();
            }
        }

        public void Reset()
        {
            Logger.Method(MethodBase.GetCurrentMethod());
            lock (locker)
            {
                accounts.Clear();
                active = "";
                Save();
            }
        }

        /// <summary>
        /// Two separate registry writes: the list first, then the active login.
        /// </summary>
        private void Save()
        {
            Settings.WriteValue("maccounts", JsonConvert.SerializeObject(accounts));
            Settings.WriteValue("active_maccount", active);
        }
    }
}
