using System;
using NicoLib;

namespace NicoLibSample
{
    class Program
    {
        static void Main(string[] args) {
			Console.WriteLine("start");
			
			// The value "-1" picks the alert test; any other value is passed to Live.Start
			// instead.
			string nicoLive = "-1";
			
			if (nicoLive == "-1") {
				Console.WriteLine("---アラートテスト---");
				Alert alert = new Alert();
				// Each alert prints its broadcast, community and user IDs, then a separator line.
				alert.getAlertEvent += delegate(AlertInfo info) {
					Console.WriteLine("broadcastID : " + info.broadcastID);
					Console.WriteLine("communityID : " + info.communityID);
					Console.WriteLine("userID : " + info.userID);
					Console.WriteLine("---");
				};
				alert.Start();
			} else {
				Console.WriteLine("---コメントテスト---");
				Live live = new Live("user@mail.example", "PASSWORD_PLACEHOLDER");

				live.getCommentEvent += delegate(Comment comment) {
					Console.WriteLine(comment.no + " - " + comment.text);
				};

				Console.Write("接続中... ");
				// Start's bool result picks which message is printed.
				Console.WriteLine(live.Start(nicoLive) ? "成功" : "失敗");
			}

			// Waits for Enter so the program doesn't exit right after starting.
			Console.ReadLine();
        }
    }
}
