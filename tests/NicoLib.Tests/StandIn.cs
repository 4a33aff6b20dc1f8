using System;
using System.Collections.Concurrent;
using System.Net;
using NicoLiveServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NicoLib.Tests {
    /// <summary>The stand-in in stubs/, started once in the test process; every HttpWebRequest goes through it.</summary>
    static class StandIn {
        public const string Mail = "viewer@mail.example";
        public const string Password = "secret";
        /// <summary>What ended a thread unhandled; the test host keeps running, where a program would end.</summary>
        public static readonly ConcurrentQueue<object> Unhandled = new ConcurrentQueue<object>();
        public static readonly LiveService Service = Begin();

        static LiveService Begin() {
            var service = new LiveService(0, Mail, Password);
            service.Start();
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Unhandled.Enqueue(e.ExceptionObject);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", service.Port);
            return service;
        }

        public static T Next<T>(BlockingCollection<T> items) {
            T item;
            Assert.True(items.TryTake(out item, 10000), "nothing arrived");
            return item;
        }
    }
}
