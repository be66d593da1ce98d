/*
 * Holds one server location's display data. When a best IP is given, it measures that IP's ping
 * latency right away and again every five minutes on the thread pool. Each result is stored in
 * pingTime and then pushed to the linked selector item on its UI thread, which refreshes the item
 * and re-sorts its selector.
 */
namespace GalneFen
{
    using System;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using System.Windows.Threading;

    public class Location
    {
        public string country;
        public string city;
        public int city_id;
        public bool favourite;
        public bool best;
        public bool connected;
        public string type;
        /// <summary>
        /// Assigned outside this class. While it is null, ping results are stored but nothing is
        /// redrawn.
        /// </summary>
        public SelectorItem selectorItem;

        public string bestIP;
        /// <summary>
        /// Round-trip time in milliseconds, or 999999 when the host did not answer. It stays 0
        /// until the first ping completes, or for good when no best IP was given.
        /// </summary>
        public long pingTime;

        public Location(string country, string city, int city_id, bool favourite = false, bool best = false, bool connected = false, string type = "normal", string bestIP = "")
        {
            this.country = country;
            this.city = city;
            this.city_id = city_id;
            this.favourite = favourite;
            this.best = best;
            this.connected = connected;
            this.type = type;

            // Set up a task to ping the best IP every 5 minutes
            this.bestIP = bestIP;

            if(bestIP != "")
            {
                Task.Run(() => PingTask());

                // A DispatcherTimer ticks on the dispatcher of the thread that constructs the
                // Location. That thread must run a dispatcher for the periodic pings to happen.
                DispatcherTimer pingTimer = new DispatcherTimer {
                        Interval = TimeSpan.FromSeconds(300),
                    };
                
                pingTimer.Tick += PingTimer_Tick;
                pingTimer.IsEnabled = true;
                pingTimer.Start();
            }
        }

        private void PingTimer_Tick(object sender, EventArgs e)
        {
            // The ping blocks, so it runs on the thread pool and leaves the dispatcher free.
            Task.Run(() => PingTask());
        }

        private void PingTask()
        {
            // Written from a thread-pool thread and then read on the UI thread during Update.
            this.pingTime = PingHost(this.bestIP);

            if (this.selectorItem != null)
            {
                // Invoke blocks this pool thread until the refresh and re-sort finish on the
                // item's UI thread.
                this.selectorItem.Dispatcher.Invoke(() => {
                    this.selectorItem.Update();
                    this.selectorItem.selector.resort(true);
                });
            }
        }
    
        /// <summary>
        /// Send uses Ping's default timeout. Any non-success status, such as TimedOut, and any
        /// PingException both give 999999, which is larger than any realistic round trip. For
        /// example, a reply in 42 ms returns 42.
        /// </summary>
        public static long PingHost(string nameOrAddress)
        {
            long roundtripTime = 0;
            Ping pinger = null;
            
            try
            {
                pinger = new Ping();
                PingReply reply = pinger.Send(nameOrAddress);
                roundtripTime = reply.Status == IPStatus.Success
                    ? reply.RoundtripTime : 999999;
            }
            catch (PingException)
            {
                // Discard PingExceptions and report an unreachable host
                return 999999;
            }
            finally
            {
                if (pinger != null) {
                    pinger.Dispose();
                }
            }

            return roundtripTime;
        }        
    }
}
