/*
 * Checks that a remote system action runs only for a listed name and only while the permission
 * delegate returns true. desktop goes to its own callback, and cmd goes through launch with a path
 * ending in cmd.exe. It also checks that RelayClient turns an action deadline into a run time of
 * at most five seconds.
 */
using System;
using System.Collections.Generic;
using TelteLin.WindowsSupport;
using Xunit;

namespace TelteLin.Tests
{
    public class SystemActionTests
    {
        [Fact]
        public void RunStartsOnlyListedActionsWhileAllowed()
        {
            var launched = new List<string>();
            var desktops = 0;
            Action<string> launch = launched.Add;
            Action desktop = () => desktops++;
            // regedit is refused even when allowed, and cmd is refused when the delegate returns
            // false; neither reaches a callback, so the final counts are one each.
            Assert.False(RemoteSystemActions.Run("regedit", () => true, launch, desktop));
            Assert.False(RemoteSystemActions.Run("cmd", () => false, launch, desktop));
            Assert.True(RemoteSystemActions.Run("desktop", () => true, launch, desktop));
            Assert.True(RemoteSystemActions.Run("cmd", () => true, launch, desktop));
            Assert.Equal(1, desktops);
            Assert.Single(launched);
            Assert.EndsWith("cmd.exe", launched[0]);
        }

        [Fact]
        public void ActionWindowIsAtMostSixSecondsAndRunsAtMostFive()
        {
            var now = new DateTimeOffset(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
            TimeSpan duration;
            Assert.True(RelayClient.TrySystemActionDuration(now.AddSeconds(3).ToString("o"), now, out duration));
            Assert.Equal(TimeSpan.FromSeconds(3), duration);
            // A deadline 5.5 seconds ahead is accepted but capped to five; seven seconds ahead, or
            // one second in the past, is rejected.
            Assert.True(RelayClient.TrySystemActionDuration(now.AddSeconds(5.5).ToString("o"), now, out duration));
            Assert.Equal(TimeSpan.FromSeconds(5), duration);
            Assert.False(RelayClient.TrySystemActionDuration(now.AddSeconds(7).ToString("o"), now, out duration));
            Assert.False(RelayClient.TrySystemActionDuration(now.AddSeconds(-1).ToString("o"), now, out duration));
        }
    }
}
