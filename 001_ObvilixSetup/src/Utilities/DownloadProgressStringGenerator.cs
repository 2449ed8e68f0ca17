/*
 * Turns raw download byte counts into localized status strings for one named download.
 * GenerateNext handles the pending and finished cases directly. Otherwise it feeds the counts to a
 * private DownloadStats, which averages the rate and estimates the time left. It then scales sizes
 * and speed to bytes, KB, MB or GB for the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Obvilix.Setup.Utilities
{
    public class DownloadProgressStringGenerator
    {
        /// <summary>
        /// Each unit's size in bytes. GB is 1,073,741,824, which still fits in an int.
        /// </summary>
        private enum Scale
        {
            GB = 1024 * 1024 * 1024,
            MB = 1024 * 1024,
            KB = 1024,
            Bytes = 1,
        }

        private class DownloadStats
        {
            /// <summary>
            /// At most this many rate samples are averaged, and the oldest ones are dropped first.
            /// </summary>
            private const int RateSamples = 100;

            private Queue<Double> Rates { get; set; }
            private DateTime StartTime { get; set; }
            private DateTime LastUpdate { get; set; }
            private long LastReceived { get; set; }

            public Double Rate
            {
                get
                {
                    // Returns the latest sample, not the average. GenerateNext always calls Update
                    // first, and the first Update always records a sample, so the queue isn't
                    // empty when read there.
                    lock (Rates) { return Rates.Last(); }
                }
            }

            public long RoundedRate
            {
                get
                {
                    return (long)Rate;
                }
            }
            public TimeSpan Timeleft { get; set; }

            public DownloadStats() 
            {
                Rates = new Queue<Double>();
                StartTime = DateTime.Now;
                LastUpdate = DateTime.MinValue;
            }

            public void Update(long received, long total, long rate)
            {
                var now = DateTime.Now;
                var updatePeriod = GetUpdatePeriod(received, total);
                // LastUpdate starts at DateTime.MinValue, so the first call always records a
                // sample. Later calls within the one-second period are ignored.
                if (now - LastUpdate > updatePeriod)
                {
                    DateTime previous = LastUpdate == DateTime.MinValue ? StartTime  : LastUpdate;
                    var elapsed = now - previous;

                    double avgRate;
                    lock (Rates) 
                    {
                        Rates.Enqueue(rate);
                        if (Rates.Count > RateSamples)
                            Rates.Dequeue();
                        avgRate = Rates.Average();
                    }

                    // A zero average keeps the previous estimate, which starts as TimeSpan.Zero.
                    // For example, 6,000,000 bytes left at an average of 500,000 per second gives
                    // 12 seconds.
                    if (avgRate != 0)
                        Timeleft = TimeSpan.FromSeconds((total - received) / avgRate);

                    LastReceived = received;
                    LastUpdate = now;
                }
            }

            private TimeSpan GetUpdatePeriod(long received, long total)
            {
                // The period is fixed at one second whatever the counts.
                return TimeSpan.FromSeconds(1);
            }
        }

        private DownloadStats Stats { get; set; }
        private String Name { get; set; }

        public DownloadProgressStringGenerator(String downloadName)
        {
            Stats = new DownloadStats();
            Name = downloadName;
        }

        public String GenerateNext(long received, long total, long speed)
        {
            // A zero total gets the pending text and records no sample.
            if (total == 0)
                return Localize.GetString("download_pending", Name, Localize.GetString("download_starting"));

            // When received equals total, the completion text is returned without touching the
            // stats.
            if (total - received == 0)
                return Localize.GetString("download_complete_success", Name);

            Stats.Update(received, total, speed);

            var timeString = GetTimeLeftString(Stats.Timeleft);
            // Received bytes use the total's unit so both numbers share one scale. For example,
            // 5,242,880 of 20,971,520 bytes reads "5.0" of "20.0" MB.
            var downloadedString = GetScaledBytes(received, total);
            var totalString = GetScaledBytes(total, total);
            var scaleString = GetScaleText(GetScale(total));
            // Speed is scaled by its own size, so 300,000 bytes per second falls in KB and shows
            // "293.0".
            var speedString = GetScaledBytes(Stats.RoundedRate, Stats.RoundedRate);
            var speedScaleString = GetScaleText(GetScale(Stats.RoundedRate)) + Localize.GetString("download_per_second");
            var msg = Localize.GetString("download_in_progress",
                Name, timeString, downloadedString, totalString, scaleString, speedString, speedScaleString);

            return msg;
        }

        private Scale GetScale(long total)
        {
            // The comparisons are strict, so a total of exactly 1,048,576 bytes stays in KB and
            // shows "1024.0".
            if (total > ((long)Scale.GB))
                return Scale.GB;
            else if (total > ((long)Scale.MB))
                return Scale.MB;
            else if (total > (long)Scale.KB)
                return Scale.KB;
            else
                return Scale.Bytes;
        }

        private String GetScaleText(Scale scale)
        {
            switch (scale)
            {
                case Scale.MB:
                    return Localize.GetString("download_file_mb");
                case Scale.KB:
                    return Localize.GetString("download_file_kb");
                case Scale.GB:
                    return Localize.GetString("download_file_gb");
                default:
                    return Localize.GetString("download_file_bytes");
            }
        }

        private String GetScaledBytes(long count, long total)
        {
            var scale = GetScale(total);
            var value = ((double)count  / (int)scale);
            // Values show one rounded decimal place, using the current culture's decimal
            // separator.
            var str = String.Format("{0:0.0}", value);
            return str;
        }

        private string GetTimeLeftString(TimeSpan timeleft)
        {
            // Under a minute shows truncated seconds, and 60 to 119 seconds always shows 2
            // minutes. Up to an hour shows truncated minutes, so 150 s gives 2. Beyond an hour,
            // the fractional TotalHours is passed to the resource format as a double.
            if (timeleft < TimeSpan.FromSeconds(60))
                return Localize.GetString("download_remaining_seconds", (int)timeleft.TotalSeconds);
            else if (timeleft < TimeSpan.FromSeconds(120))
                return Localize.GetString("download_remaining_minutes", 2);
            else if (timeleft < TimeSpan.FromMinutes(60))
                return Localize.GetString("download_remaining_minutes", (int)timeleft.TotalMinutes);
            else
                return Localize.GetString("download_remaining_hours", timeleft.TotalHours);
        }
    }
}
