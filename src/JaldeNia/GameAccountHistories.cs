/*
 * Counts, per game, how many times each game account was run. The counts are loaded once from a
 * JSON registry value when the singleton is built, and the whole dictionary is written back after
 * every counted run. Callers go through Instance(). GetAll and RunGame both lock the dictionary
 * itself.
 */
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;

namespace JaldeNia
{
    /// <summary>
    /// How often each game account was run, per game, kept as JSON in the launcher's registry key.
    /// </summary>
    public class GameAccountHistories
    {
        public class GameAccountHistory
        {
            public string GameAccount;
            public int RunGameCount;
        }

        private static readonly GameAccountHistories instance = new GameAccountHistories();
        private readonly Dictionary<Games.GameType, List<GameAccountHistory>> histories;

        private GameAccountHistories()
        {
            // Json.NET maps the enum names used as object keys back to GameType. A stored "null"
            // yields null, which is replaced by an empty dictionary.
            histories = JsonConvert.DeserializeObject<Dictionary<Games.GameType, List<GameAccountHistory>>>(Settings.ReadValue("game_account_histories", "{}"))
                ?? new Dictionary<Games.GameType, List<GameAccountHistory>>();
        }

        public static GameAccountHistories Instance()
        {
            return instance;
        }

        public List<GameAccountHistory> GetAll(Games.GameType game)
        {
            // Copies the list so callers can enumerate it outside the lock. The entries are
            // shared, though, so a count a caller holds can still change.
            lock (histories) return histories.TryGetValue(game, out var list) ? new List<GameAccountHistory>(list) : new List<GameAccountHistory>();
        }

        /// <summary>Counts one run of the game with the account.</summary>
        public void RunGame(Games.GameType game, string account)
        {
            Logger.Method(MethodBase.GetCurrentMethod(), game, account);
            lock (histories)
            {
                if (!histories.TryGetValue(game, out var list)) histories[game] = list = new List<GameAccountHistory>();
                // Accounts are matched by exact, case-sensitive text, so "Hero" and "hero" are
                // counted apart.
                GameAccountHistory history = list.Find(h => h.GameAccount == account);
                if (history == null) list.Add(history = new GameAccountHistory { GameAccount = account });
                history.RunGameCount++;
                // Saves inside the lock so two runs cannot interleave their writes. For example, a
                // first run of hero on AutoFarmNew stores
                // {"AutoFarmNew":[{"GameAccount":"hero","RunGameCount":1}]}.
                Settings.WriteValue("game_account_histories", JsonConvert.SerializeObject(histories));
            }
        }
    }
}
