using System;
using System.IO;
using Xunit;

namespace Cylerio.Support.Tests
{
    public class ApplicationTests : AppTest
    {
        [Fact]
        public void StateIsKeptBetweenRuns()
        {
            CylerioApplication app = NewApp();
            DateTime when = new DateTime(2026, 12, 1, 8, 30, 0);
            app.SetState("Answer", 42);
            app.SetState("When", when);
            Assert.True(WaitFor(() => Saved(app.LocalPath + @"\state.txt", "When")));

            CylerioApplication next = NewApp(app.Product);
            Assert.Equal(42, next.GetState("Answer", 0));
            Assert.Equal(when, next.GetState("When", DateTime.MinValue));
            Assert.Equal("none", next.GetState("Missing", "none"));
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
            Assert.Equal(7, app.TrialRunsRemaining);
            app.SetState("TrialRuns", "12");
            Assert.Equal(0, app.TrialRunsRemaining);
        }

        private static bool Saved(string file, string key)
        {
            try
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return ViewState.Deserialize(fs).State.ContainsKey(key);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
