/*
 * Holds one stored entry, either page HTML or event text, stamped with its creation time.
 */
using System;

namespace SeltaNo.Monitoring
{
    class MonitorData
    {
        #region Internals
        internal string _Data;
        internal bool _IsHtml;
        internal DateTime _RegisterDate = DateTime.Now;

        internal MonitorData(bool isHtml)
        {
            _IsHtml = isHtml;
        }
        #endregion
    }
}
