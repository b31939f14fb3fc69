/*
 * Walks a single user through a monitoring session. It starts monitoring, publishes one page from
 * two HTML fragments, logs two events, prints every stored entry in index order and then stops.
 * The data store is fetched from the container only after StartMonitoring, because before that Get
 * returns null.
 */
using System;

namespace SeltaNo.Monitoring.Example
{
    /// <summary>
    /// Plays the COM client's part: there is no COM here, so the classes are called directly.
    /// </summary>
    class Program
    {
        static void Main()
        {
            DataContainer container = new DataContainer();
            Console.WriteLine("Not monitored: " + (container.Get("alice") == null ? "null" : "a store"));

            container.StartMonitoring("alice");
            UserMonitorData data = container.Get("alice");
            // PreparePage must come before AppendHtml; text appended outside a prepared page is
            // dropped.
            data.PreparePage();
            data.AppendHtml("<html><body>");
            data.AppendHtml("Hello</body></html>");
            data.CompletePage();
            data.AppendEvents("click #button1");
            data.AppendEvents("keypress Enter");
            Console.WriteLine("Latest page index: " + data.LatestHtmlIndex);

            // Indexes start at 1 and run without gaps, so the loop ends at the first unused one:
            // here 1 is the page, and 2 and 3 are the two events.
            for (long i = 1; data.IsDataAvailable(i.ToString()); i += 1)
            {
                string index = i.ToString();
                Console.WriteLine(index + (data.IsHtml(index) ? " page:  " : " event: ") + data.GetData(index));
            }

            container.StopMonitoring("alice");
            Console.WriteLine("Monitoring alice: " + container.IsBeingMonitored("alice"));
        }
    }
}
