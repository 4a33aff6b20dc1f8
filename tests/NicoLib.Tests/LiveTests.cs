/*
 * Drives Live through the shared LiveService of StandIn. The tests cover reading comment history,
 * posting a comment that another Live sees, Start failing on a bad password or an unknown
 * broadcast, and both Live and Alert ending when the message server goes away. Comments go from
 * getCommentEvent into BlockingCollections and are taken with Next. The last test points the
 * process-wide WebRequest.DefaultWebProxy at a second LiveService, and its finally block restores
 * the shared proxy so later tests still reach the shared service.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using NicoLiveServer;
using Xunit;
using static NicoLib.Tests.StandIn;

namespace NicoLib.Tests {
    public class LiveTests {
        [Fact]
        public void PostedCommentReachesAnotherWatcherUntilDisConnect() {
            var id = Service.StartBroadcast("co30", "130", "t", "d", "c");
            // This comment is posted before either Live starts, so it can only arrive as history.
            Service.Messages.Post(Service.ThreadOf(id), "最初", "", "130", "0");
            var watcherSeen = new BlockingCollection<Comment>();
            var posterSeen = new BlockingCollection<Comment>();
            var watcher = new Live(Mail, Password);
            var poster = new Live(Mail, Password);
            watcher.getCommentEvent += watcherSeen.Add;
            poster.getCommentEvent += posterSeen.Add;
            Assert.True(watcher.Start(id));
            Assert.True(poster.Start(id));
            // The last comment comes as history once each is connected and holds its ticket and post key.
            Assert.Equal("最初", Next(watcherSeen).text);
            Next(posterSeen);

            // MessageServer accepts a chat only with the thread's ticket and the post key of block
            // messages.Count / 100, here block 0 (1 / 100). Mail 184 makes it add anonymity="1".
            // The <, & in the text are escaped in the chat element and must come back unescaped.
            poster.SendComment(new Comment("こんにちは <3 & よろしく", "184"));
            var comment = Next(watcherSeen);
            // MessageServer numbers a message as the thread's count plus one, and one comment came
            // before.
            Assert.Equal(2, comment.no);
            Assert.Equal("こんにちは <3 & よろしく", comment.text);
            Assert.Equal("184", comment.mail);
            Assert.True(comment.anonymity);
            // LiveService numbers accounts from 1 in the order given, and Mail is the first, so
            // getplayerstatus gives user 1.
            Assert.Equal("1", comment.user_id);

            Assert.True(watcher.DisConnect());
            Assert.True(poster.DisConnect());
            Assert.False(watcher.status);
            Service.Messages.Post(Service.ThreadOf(id), "後", "", "130", "0");
            // Waits one second for a comment that must not arrive after DisConnect.
            Assert.False(watcherSeen.TryTake(out comment, 1000));
            Assert.Empty(Unhandled);
        }

        [Fact]
        public void HistoryOfManyJapaneseCommentsArrivesWhole() {
            var id = Service.StartBroadcast("co32", "132", "t", "d", "c");
            // Twelve comments of multibyte UTF-8 text, each sent as history and ended by a NUL
            // byte.
            for (int i = 1; i <= 12; i++)
                Service.Messages.Post(Service.ThreadOf(id), "日本語のコメントその" + i, "", "132", "0");
            var seen = new BlockingCollection<Comment>();
            var live = new Live(Mail, Password);
            Assert.False(live.DisConnect());
            live.getCommentEvent += seen.Add;
            // With 1 all twelve are expected from comment 1 on; MessageServer replays from comment
            // n when res_from is a positive n.
            Assert.True(live.Start(id, 1));
            for (int i = 1; i <= 12; i++) {
                var comment = Next(seen);
                Assert.Equal(i, comment.no);
                Assert.Equal("日本語のコメントその" + i, comment.text);
            }
            live.DisConnect();
        }

        [Fact]
        public void StartFailsWhereGetPlayerStatusFails() {
            var id = Service.StartBroadcast("co31", "131", "t", "d", "c");
            // With a wrong password login fails, so no session cookie is set and getplayerstatus
            // answers notlogin.
            Assert.False(new Live(Mail, "wrong").Start(id));
            // No broadcast lv999999 exists, so getplayerstatus answers notfound.
            Assert.False(new Live(Mail, Password).Start("lv999999"));
        }

        [Fact]
        public void ServiceThatGoesAwayEndsAlertAndLiveQuietly() {
            // Kept to restore in finally, since DefaultWebProxy is shared by the whole process.
            var proxy = new WebProxy("127.0.0.1", Service.Port);
            // Port 0 lets the system choose a free port, and stopping this service's message
            // server leaves the shared one running.
            var service = new LiveService(0, Mail, Password);
            service.Start();
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", service.Port);
            try {
                // Nothing handles the alert event when the broadcast's alert arrives.
                var alert = new Alert();
                Assert.True(alert.Start());
                var id = service.StartBroadcast("co40", "140", "t", "d", "c");
                service.Messages.Post(service.ThreadOf(id), "前", "", "140", "0");
                var seen = new BlockingCollection<Comment>();
                var live = new Live(Mail, Password);
                live.getCommentEvent += seen.Add;
                Assert.True(live.Start(id));
                Next(seen);

                // Stop closes every watcher's stream on every thread, the alert thread included,
                // so both Live and Alert lose their connection.
                service.Messages.Stop();
                live.SendComment(new Comment("届かない", ""));
                // Polls up to 50 times at 100 ms, five seconds in all, for both status flags to
                // drop.
                for (int i = 0; i < 50 && (live.status || alert.status); i++)
                    Thread.Sleep(100);
                Assert.False(live.status);
                Assert.False(alert.status);

                // With no network both Starts say so; once the API answers again, a refused message server ends the new watch.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 1);
                // With the proxy on port 1 the API request is expected to fail.
                Assert.False(alert.Start());
                Assert.False(live.Start(id));
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", service.Port);
                // The API answers again, but the message server's listener stays stopped, so the
                // watch starts and then ends by itself.
                Assert.True(live.Start(id));
                for (int i = 0; i < 50 && live.status; i++)
                    Thread.Sleep(100);
                Assert.False(live.status);
                Assert.Empty(Unhandled);
            } finally {
                WebRequest.DefaultWebProxy = proxy;
            }
        }
    }
}
