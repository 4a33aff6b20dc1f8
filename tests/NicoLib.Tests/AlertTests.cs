using System.Collections.Concurrent;
using Xunit;
using static NicoLib.Tests.StandIn;

namespace NicoLib.Tests {
    public class AlertTests {
        [Fact]
        public void StartedBroadcastsReachTheAlertEvent() {
            var alerts = new BlockingCollection<AlertInfo>();
            var alert = new Alert();
            alert.getAlertEvent += alerts.Add;
            // The last alert before Start comes as history, which tells that the watcher is connected.
            var earlier = Service.StartBroadcast("co10", "110", "t", "d", "c");
            Assert.True(alert.Start());
            Assert.Equal(earlier, Next(alerts).broadcastID);
            Assert.False(alert.Start());

            var started = Service.StartBroadcast("co11", "111", "t", "d", "c");
            var info = Next(alerts);
            Assert.Equal(started, info.broadcastID);
            Assert.Equal("co11", info.communityID);
            Assert.Equal("111", info.userID);
        }

        [Fact]
        public void FirstReadOfTitleFetchesTheDetails() {
            var id = Service.StartBroadcast("co20", "120", "初配信 <1>", "説明 & more", "テストコミュ");
            var info = new AlertInfo(id.Substring(2), "co20", "120");
            Assert.Equal("初配信 <1>", info.title);
            Assert.Equal("説明 & more", info.description);
            Assert.Equal(id, info.requestID);
            Assert.Equal("テストコミュ", info.communityName);
            Assert.Contains("co20", info.thumbnailURL);
            Assert.False(info.GetMore());
        }
    }
}
