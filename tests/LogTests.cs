/*
 * Checks that LogStorage keeps only the newest entries in order, and how ManagementOutputEventArgs
 * picks its LogTime.
 */
using System;
using velnoTro;
using Xunit;

namespace velnoTro.Tests
{
    public class LogTests
    {
        [Fact]
        public void StoreLogDropsTheOldestPastItsBound()
        {
            // Forty entries must exceed the bound; the test does not fix the bound itself.
            for (int i = 0; i < 40; i++)
            {
                LogStorage.StoreLog("2026-12-14", "Info", "test", "entry " + i, string.Empty);
            }
            LogEntry[] logs = LogStorage.Logs.ToArray();
            Assert.True(logs.Length < 40);
            // E.g. if 30 survive, the oldest kept is entry 10.
            Assert.Equal("entry " + (40 - logs.Length), logs[0].Message);
            Assert.Equal("entry 39", logs[logs.Length - 1].Message);
        }

        [Fact]
        public void OutputLogTimeIsTheUnixTimeOrNow()
        {
            Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1797217757).LocalDateTime, new ManagementOutputEventArgs("r", 1797217757, "W", "m").LogTime);
            DateTime before = DateTime.Now;
            // A Unix time of 0 means the current local time is used.
            DateTime logTime = new ManagementOutputEventArgs("r", 0, "0", "m").LogTime;
            Assert.InRange(logTime, before, DateTime.Now);
        }
    }
}
