/*
 * xUnit tests for DataContainer and the UserMonitorData stores it hands out. They cover sharing
 * between instances, restarts, page publishing, index numbering and expiry. Each test monitors its
 * own user names because monitoring state outlives container instances. The Concurrently helper
 * runs an action across two threads to check that starts and appends from parallel requests lose
 * no entries.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SeltaNo.Monitoring.Tests
{
    /// <summary>
    /// DataContainer's state is static, so every test uses its own user and all stay in this one class.
    /// </summary>
    public class DataContainerTests
    {
        /// <summary>
        /// Runs the action for the even numbers below count on one thread and for the odd ones on another.
        /// </summary>
        private static void Concurrently(int count, Action<int> action)
        {
            // The barrier holds both threads until each has arrived, so their loops overlap
            // instead of one finishing before the other starts.
            Barrier start = new Barrier(2);
            Action<int> run = first => { start.SignalAndWait(); for (int i = first; i < count; i += 2) action(i); };
            // LongRunning asks for dedicated threads, so the two halves are not queued one after
            // the other on a busy pool.
            Task.WaitAll(Task.Factory.StartNew(() => run(0), TaskCreationOptions.LongRunning), Task.Factory.StartNew(() => run(1), TaskCreationOptions.LongRunning));
        }

        #region Monitoring
        [Fact]
        public void MonitoringIsSharedAndOneStopEndsIt()
        {
            DataContainer first = new DataContainer();
            DataContainer second = new DataContainer();

            first.StartMonitoring("j1");
            // Starting twice is not counted: the single stop below still ends monitoring.
            first.StartMonitoring("j1");
            Assert.True(second.IsBeingMonitored("j1"));

            second.StopMonitoring("j1");
            Assert.False(first.IsBeingMonitored("j1"));

            // Empty and null user names are accepted without error but never become monitored.
            first.StartMonitoring("");
            first.StartMonitoring(null);
            Assert.False(first.IsBeingMonitored(""));
            Assert.False(first.IsBeingMonitored(null));
        }

        [Fact]
        public void StoreIsSharedUntilMonitoringRestarts()
        {
            DataContainer first = new DataContainer();
            DataContainer second = new DataContainer();
            Assert.Null(first.Get("j2"));
            Assert.Null(first[""]);

            first.StartMonitoring("j2");
            UserMonitorData store = first.Get("j2");
            Assert.Same(store, second["j2"]);

            store.AppendEvents("old");
            first.StopMonitoring("j2");

            // A restart after a stop gives a new store, so "old" is gone and numbering begins
            // again at 1.
            first.StartMonitoring("j2");
            UserMonitorData renewed = first.Get("j2");
            Assert.NotSame(store, renewed);
            renewed.AppendEvents("new");
            Assert.Equal("new", renewed.GetData("1"));

            // Concurrent requests start and reach users through separate instances.
            UserMonitorData[] stores = new UserMonitorData[10000];
            // Each iteration uses a fresh container, yet the store it gets must match the one the
            // shared instance returns later.
            Concurrently(stores.Length, i => { first.StartMonitoring("j2-" + i); Assert.NotNull(stores[i] = new DataContainer()["j2-" + i]); });
            for (int i = 0; i < stores.Length; i += 1) Assert.Same(stores[i], second.Get("j2-" + i));
        }
        #endregion

        #region Pages and events
        /// <summary>
        /// Starts monitoring user and returns that user's newly created store.
        /// </summary>
        private static UserMonitorData Monitor(string user)
        {
            DataContainer container = new DataContainer();
            container.StartMonitoring(user);
            return container.Get(user);
        }

        [Fact]
        public void PageIsPublishedOnlyWhenComplete()
        {
            UserMonitorData data = Monitor("j3");
            // No page is prepared yet, so this text is discarded and index 1 stays unused.
            data.AppendHtml("ignored");
            Assert.False(data.IsDataAvailable("1"));

            data.PreparePage();
            data.AppendHtml("<p>");
            data.AppendHtml("text</p>");
            // The prepared page already holds index 1, but LatestHtmlIndex reports "0" until
            // CompletePage publishes it.
            Assert.Equal("0", data.LatestHtmlIndex);
            data.CompletePage();
            Assert.Equal("1", data.LatestHtmlIndex);

            // Preparing the next page leaves the latest index and the finished page's text
            // unchanged.
            data.PreparePage();
            Assert.Equal("1", data.LatestHtmlIndex);
            Assert.Equal("<p>text</p>", data.GetData("1"));
        }

        [Fact]
        public void PreparePageRemovesEntriesOlderThanAMinute()
        {
            UserMonitorData data = Monitor("j3-expiry");
            data.AppendEvents("a");
            data.AppendEvents("b");
            data.AppendEvents("c");
            // Backdating the stored register dates of events 1 and 2 past the one-minute limit
            // lets PreparePage remove them.
            data._EventData[1]._RegisterDate = DateTime.Now.AddMinutes(-2);
            data._EventData[2]._RegisterDate = DateTime.Now.AddMinutes(-2);

            data.PreparePage();
            Assert.False(data.IsDataAvailable("1"));
            Assert.False(data.IsDataAvailable("2"));
            Assert.Equal("c", data.GetData("3"));

            data.PreparePage();
            data._EventData[3]._RegisterDate = DateTime.Now.AddMinutes(-2);
            // Only the backdated event 3 goes; index 4, the page slot from the first PreparePage,
            // keeps its current date and survives.
            data.PreparePage();
            Assert.False(data.IsDataAvailable("3"));
            Assert.True(data.IsDataAvailable("4"));
        }

        [Fact]
        public void EventsTakeTheNextIndexes()
        {
            UserMonitorData data = Monitor("j4");
            // The page takes index 1, so the events get 2 and 3.
            data.PreparePage();
            data.AppendEvents("click");
            data.AppendEvents("key");

            Assert.False(data.IsHtml("2"));
            Assert.Equal("click", data.GetData("2"));
            Assert.Equal("key", data.GetData("3"));

            // Concurrent requests append to the same store.
            Concurrently(200000, i => data.AppendEvents("event"));
            // The 200,000 parallel appends must fill indexes 4 to 200003 exactly, with no index
            // lost or reused.
            for (int i = 4; i <= 200003; i += 1) Assert.Equal("event", data.GetData(i.ToString()));
        }

        [Fact]
        public void OnlyUsedIndexesAreAvailable()
        {
            UserMonitorData data = Monitor("j5");
            // A new store has no entries, so even index 1 is unavailable.
            Assert.False(data.IsDataAvailable("1"));
            data.PreparePage();
            data.AppendEvents("event");

            Assert.True(data.IsDataAvailable("1"));
            Assert.True(data.IsHtml("1"));
            Assert.True(data.IsDataAvailable("2"));
            Assert.False(data.IsDataAvailable("3"));
        }
        #endregion
    }
}
