/*
 * Checks Alert and AlertInfo against the shared LiveService that StandIn starts. Alerts should
 * reach getAlertEvent from Start until DisConnect, a burst of alerts should arrive whole while a
 * handler is slow, and AlertInfo should fetch a broadcast's details from getstreaminfo. Each test
 * feeds getAlertEvent into a BlockingCollection and takes items with Next, which fails after ten
 * seconds with nothing. The tests use distinct community numbers, so their alerts can be told
 * apart on the one shared alert thread.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using Xunit;
using static NicoLib.Tests.StandIn;

namespace NicoLib.Tests {
    public class AlertTests {
        [Fact]
        public void StartedBroadcastsReachTheAlertEventUntilDisConnect() {
            var alerts = new BlockingCollection<AlertInfo>();
            var alert = new Alert();
            // DisConnect before any Start is expected to return false.
            Assert.False(alert.DisConnect());
            alert.getAlertEvent += alerts.Add;
            // The last alert before Start comes as history, which tells that the watcher is connected.
            var earlier = Service.StartBroadcast("co10", "110", "t", "d", "c");
            Assert.True(alert.Start());
            Assert.Equal(earlier, Next(alerts).broadcastID);
            // A second Start while already connected is expected to return false.
            Assert.False(alert.Start());

            // LiveService posts this alert as number,community,user, for example 5,co11,111 for
            // lv5, and broadcastID is expected to carry the lv prefix again.
            var started = Service.StartBroadcast("co11", "111", "t", "d", "c");
            var info = Next(alerts);
            Assert.Equal(started, info.broadcastID);
            Assert.Equal("co11", info.communityID);
            Assert.Equal("111", info.userID);

            Assert.True(alert.DisConnect());
            Assert.False(alert.status);
            Service.StartBroadcast("co12", "112", "t", "d", "c");
            // Waits one second for an alert that must not arrive after DisConnect.
            Assert.False(alerts.TryTake(out info, 1000));
            // Unhandled collects exceptions that ended any thread in the process, so this checks
            // that no reader thread failed.
            Assert.Empty(Unhandled);
        }

        [Fact]
        public void BurstOfAlertsArrivesWhole() {
            var alerts = new BlockingCollection<AlertInfo>();
            var alert = new Alert();
            var earlier = Service.StartBroadcast("co13", "113", "t", "d", "c");
            // The watcher waits on the first alert while ten more pile up, so later reads cut messages.
            alert.getAlertEvent += info => { alerts.Add(info); if (info.broadcastID == earlier) Thread.Sleep(500); };
            Assert.True(alert.Start());
            Assert.Equal(earlier, Next(alerts).broadcastID);
            // For i = 0 the entry reads like lv14,co100,20, matched below against broadcastID,
            // communityID and userID joined by commas.
            var expected = new List<string>();
            for (int i = 0; i < 10; i++) {
                var id = Service.StartBroadcast("co" + (100 + i), "2" + i, "t", "d", "c");
                expected.Add(id + ",co" + (100 + i) + ",2" + i);
            }
            // The alerts must come in posting order, none lost or merged while the handler slept.
            foreach (var id in expected) {
                var info = Next(alerts);
                Assert.Equal(id, info.broadcastID + "," + info.communityID + "," + info.userID);
            }
            alert.DisConnect();
        }

        [Fact]
        public void FirstReadOfTitleFetchesTheDetails() {
            var id = Service.StartBroadcast("co20", "120", "初配信 <1>", "説明 & more", "テストコミュ");
            // id.Substring(2) drops the lv prefix (lv7 becomes 7), as an alert's text carries it.
            var info = new AlertInfo(id.Substring(2), "co20", "120");
            // LiveService escapes <, > and & with SecurityElement.Escape, so the reply must be
            // unescaped to match.
            Assert.Equal("初配信 <1>", info.title);
            Assert.Equal("説明 & more", info.description);
            // LiveService echoes the path's id as request_id.
            Assert.Equal(id, info.requestID);
            Assert.Equal("テストコミュ", info.communityName);
            // LiveService builds the thumbnail URL from the community id.
            Assert.Contains("co20", info.thumbnailURL);
            Assert.False(info.GetMore());
        }
    }
}
