/*
 * Keeps a process-wide set of monitored user names and gives each monitored user one
 * UserMonitorData. A user must be registered with StartMonitoring before Get or the indexer
 * returns anything; until then both return null. The user's data is created on first request and
 * lives until StopMonitoring removes the name and its data together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace SeltaNo.Monitoring
{
    [ComVisible(true)]
    [Guid("6BBAB81B-73EA-4402-955D-8190284DC140")]
    public class DataContainer
    {
        #region Internals
        /// <summary>
        /// Both collections are static, so every DataContainer created through COM shares the same
        /// monitored users and data. Concurrent requests may use them at once, so all access locks _Cache.
        /// </summary>
        static private SortedList<string, UserMonitorData> _Cache = new SortedList<string, UserMonitorData>();

        [ComVisible(true)]
        public UserMonitorData this[string user]
        {
            get
            {
                lock (_Cache)
                {
                    // IsBeingMonitored takes the same lock again, which does not deadlock because
                    // Monitor locks are re-entrant for the owning thread.
                    if (string.IsNullOrEmpty(user) || !IsBeingMonitored(user)) return null;

                    // Data is created lazily, so a user who is monitored but never asked for has
                    // no cache entry.
                    if (!_Cache.ContainsKey(user)) _Cache.Add(user, new UserMonitorData());
                    return _Cache[user];
                }
            }
        }
        /// <summary>
        /// StartMonitoring's Contains check keeps duplicates out, so one Remove in StopMonitoring
        /// fully clears a name.
        /// </summary>
        static private List<string> _MonitoredUsers = new List<string>();
        #endregion

        #region Public
        [ComVisible(true)]
        public UserMonitorData Get(string user)
        {
            return this[user];
        }

        [ComVisible(true)]
        public void StartMonitoring(string user)
        {
            if (string.IsNullOrEmpty(user)) return;
            lock (_Cache)
            {
                if (_MonitoredUsers.Contains(user)) return;
                _MonitoredUsers.Add(user);
            }
        }

        [ComVisible(true)]
        public bool IsBeingMonitored(string user)
        {
            if (string.IsNullOrEmpty(user)) return false;
            lock (_Cache) return _MonitoredUsers.Contains(user);
        }

        [ComVisible(true)]
        public void StopMonitoring(string user)
        {
            if (string.IsNullOrEmpty(user)) return;
            lock (_Cache)
            {
                if (_MonitoredUsers.Contains(user))
                {
                    // Dropping the cached data means a user monitored again later starts with an
                    // empty UserMonitorData.
                    _Cache.Remove(user);
                    _MonitoredUsers.Remove(user);
                }
            }
        }
        #endregion
    }
}
