/*
 * Stores a user's page snapshots and events under rising numeric indexes and returns them by index
 * string. A page is built by PreparePage, then any number of AppendHtml calls, then CompletePage,
 * which publishes the page's index through LatestHtmlIndex. Events are added directly by
 * AppendEvents. Entries older than a minute are pruned only when a new page is prepared.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SeltaNo.Monitoring
{
    [ComVisible(true)]
    [Guid("F5E22AC6-8D8A-4424-A68F-3CCB12EC82DE")]
    public class UserMonitorData
    {
        #region Internals
        /// <summary>
        /// Indexes start at 1 and rise by one, so live keys run contiguously above
        /// _LastDeletedEventIndex. The store is shared by concurrent requests, so entries are used under
        /// a lock on _EventData.
        /// </summary>
        internal long _IndexProvider = 0;
        /// <summary>
        /// Stays 0 until a page completes, so LatestHtmlIndex reads "0" before then.
        /// </summary>
        internal long _LatestHtmlIndex = 0;
        internal long _LastDeletedEventIndex = 0;
        internal SortedList<long, MonitorData> _EventData = new SortedList<long, MonitorData>();
        internal long _TemporaryHtmlIndex;

        private long LastOutdatedEventIndex
        {
            get
            {
                // Scans from the newest index down and stops at the first entry more than a minute
                // old, since entries are created in index order. For example, with keys 1 to 5
                // where 1 to 3 are old, it checks 5 and 4 and returns 3.
                for (long i = _IndexProvider; i > _LastDeletedEventIndex; i -= 1) if (_EventData[i]._RegisterDate.AddMinutes(1d) < DateTime.Now) return i;
                return 0;
            }
        }
        #endregion

        #region Public

        [ComVisible(true)]
        public void PreparePage()
        {
            lock (_EventData)
            {
                long lastOutdated;
                if ((lastOutdated = LastOutdatedEventIndex) > 0)
                {
                    // Starting at the last deleted index (or 0) is harmless, because removing an
                    // absent key just returns false. With lastOutdated 3, keys 1 to 3 go and
                    // _LastDeletedEventIndex becomes 3.
                    for (long i = _LastDeletedEventIndex; i <= lastOutdated; i += 1) _EventData.Remove(i);
                    _LastDeletedEventIndex = lastOutdated;
                }

                _IndexProvider += 1;
                _EventData.Add(_IndexProvider, new MonitorData(true));
                _TemporaryHtmlIndex = _IndexProvider;
            }
        }

        [ComVisible(true)]
        public void AppendHtml(string html)
        {
            // Before any PreparePage the index is 0, and the HTML is dropped.
            if (_TemporaryHtmlIndex == 0) return;
            // _Data starts null, and concatenating null with html gives html, so the first append
            // needs no special case.
            lock (_EventData) _EventData[_TemporaryHtmlIndex]._Data += html;
        }

        [ComVisible(true)]
        public void CompletePage()
        {
            _LatestHtmlIndex = _TemporaryHtmlIndex;
        }

        [ComVisible(true)]
        public string LatestHtmlIndex
        {
            get { return _LatestHtmlIndex.ToString(); }
        }

        [ComVisible(true)]
        public void AppendEvents(string eventData)
        {
            lock (_EventData)
            {
                _IndexProvider += 1;
                _EventData.Add(_IndexProvider, new MonitorData(false) { _Data = eventData });
            }
        }

        [ComVisible(true)]
        public bool IsHtml(string dataIndex)
        {
            // Convert.ToInt64 throws on a non-numeric string, and the lookup throws for an index
            // already pruned. IsDataAvailable reports the latter beforehand.
            lock (_EventData) return _EventData[Convert.ToInt64(dataIndex)]._IsHtml;
        }

        [ComVisible(true)]
        public string GetData(string dataIndex)
        {
            lock (_EventData) return _EventData[Convert.ToInt64(dataIndex)]._Data;
        }

        [ComVisible(true)]
        public bool IsDataAvailable(string dataIndex)
        {
            lock (_EventData) return _EventData.ContainsKey(Convert.ToInt64(dataIndex));
        }
        #endregion
    }
}
