/*
 * Tests that application state carries over to a new application for the same product. They also
 * check that activation refuses blank and malformed keys, and that remaining trial runs count down
 * from the total. The state test sets keys from two threads at once, waits until the saved state
 * file holds the last key, then reads everything back through a second application.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;
using Xunit;

namespace Cylerio.Support.Tests
{
    public class ApplicationTests : AppTest
    {
        private const int KeysPerThread = 2000;

        [Fact]
        public void StateIsKeptBetweenRuns()
        {
            CylerioApplication app = NewApp();
            DateTime when = new DateTime(2026, 12, 1, 8, 30, 0);
            app.SetState("Answer", 42);
            // As the background activation check does, another thread sets state at the same time.
            Thread checker = new Thread(() => SetKeys(app, "Other"));
            checker.Start();
            // Each loop writes KeysPerThread distinct keys, 4000 in all, so a lost update shows up
            // below as a missing or wrong value.
            SetKeys(app, "Key");
            checker.Join();
            app.SetState("When", when);
            // When is set only after both threads have joined, so finding it in the saved file is
            // the sign that saving has caught up; WaitFor allows about ten seconds for this.
            Assert.True(WaitFor(() => Saved(app.LocalPath + @"\state.txt", "When")));

            CylerioApplication next = NewApp(app.Product);
            Assert.Equal(42, next.GetState("Answer", 0));
            for (int i = 0; i < KeysPerThread; i++)
            {
                Assert.Equal(i, next.GetState("Key" + i, -1));
                Assert.Equal(i, next.GetState("Other" + i, -1));
            }
            Assert.Equal(when, next.GetState("When", DateTime.MinValue));
            Assert.Equal("none", next.GetState("Missing", "none"));

            MemoryStream other = new MemoryStream();
            ViewState.Serialize(other, new ViewState { State = { { "Version", new Version(1, 0) } } });
            // A saved state holding a Version must be refused on reading with a
            // SerializationException.
            Assert.Throws<SerializationException>(() => ViewState.Deserialize(new MemoryStream(other.ToArray())));
        }

        [Fact]
        public void ActivationStaysLocked()
        {
            CylerioApplication app = NewApp();
            Assert.Equal("Key cannot be blank.", app.Activate(""));
            Assert.Equal("Invalid key.", app.Activate("not a key!"));
            Assert.Equal("Invalid key.", app.Activate(Convert.ToBase64String(new byte[] { (byte)'X', (byte)'*', (byte)'q', 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 })));
            Assert.False(app.IsActivated);
            app.Deactivate();
            Assert.False(app.IsActivated);
        }

        [Fact]
        public void TrialRunsRemainingCountsDownToZero()
        {
            CylerioApplication app = NewApp();
            app.TrialTotalRuns = 10;
            Assert.Equal(10, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "3");
            // The expected count is the total less the stored runs, 10 - 3 = 7; with 12 stored
            // runs it stops at 0 rather than reaching -2.
            Assert.Equal(7, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "12");
            Assert.Equal(0, app.TrialRunsRemaining);
        }

        private static void SetKeys(CylerioApplication app, string prefix)
        {
            for (int i = 0; i < KeysPerThread; i++)
            {
                app.SetState(prefix + i, i);
            }
        }

        private static bool Saved(string file, string key)
        {
            try
            {
                // Open the file only once saving has rested: a save cannot open it while it is open here.
                if (!File.Exists(file) || DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(1))
                {
                    return false;
                }
                return ViewState.Deserialize(new MemoryStream(File.ReadAllBytes(file))).State.ContainsKey(key);
            }
            catch (Exception)
            {
                // Any failure, such as a file still being written, yields false, so WaitFor simply
                // tries again.
                return false;
            }
        }
    }
}
