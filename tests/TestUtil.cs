/*
 * Shared helpers for the tests: one wipes the program's data files from the run folder, and one
 * finds a free loopback port. A queue type gathers events raised on background threads so that a
 * test can wait for a matching one with a timeout.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// 프로그램은 모든 데이터를 실행 폴더(AppDomain BaseDirectory)에 둔다 — 테스트는 차례로
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartSecurityChat.Tests
{
    static class 테스트도구
    {
        public static string 앱폴더 { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        public static void 데이터비우기()
        {
            // File.Delete does nothing for a missing file, but Directory.Delete throws, so folders
            // are checked for existence first.
            foreach (string 이름 in new[] { "config.json", "memos.dat", "profile.png" })
                File.Delete(Path.Combine(앱폴더, 이름));
            foreach (string 옮긴메모 in Directory.GetFiles(앱폴더, "memos.dat.*.bad")) File.Delete(옮긴메모);
            foreach (string 폴더 in new[] { "chatlogs", "serverlogs" })
                if (Directory.Exists(Path.Combine(앱폴더, 폴더))) Directory.Delete(Path.Combine(앱폴더, 폴더), true);
        }

        public static int 빈포트()
        {
            // Port 0 lets the OS choose a free port; the listener is stopped at once so the test
            // can bind that port itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int 포트 = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return 포트;
        }
    }

    /// <summary>백그라운드 스레드 이벤트를 모아 두고 조건에 맞는 것을 기다린다.</summary>
    class 수신함<T>
    {
        readonly BlockingCollection<T> 큐 = new BlockingCollection<T>();

        /// <summary>
        /// The (sender, value) signature matches EventHandler&lt;T&gt;, so this can be subscribed
        /// to an event directly.
        /// </summary>
        public void 넣기(object sender, T 값) { 큐.Add(값); }

        public T 기다림(Func<T, bool> 조건 = null, int 밀리초 = 10000)
        {
            var sw = Stopwatch.StartNew();
            T 값;
            // The wait is recomputed from the elapsed time on every pass: with 10000 ms and 3000
            // ms gone, TryTake waits at most 7000 ms. Items that fail the condition are taken off
            // the queue and discarded.
            while (큐.TryTake(out 값, Math.Max(0, 밀리초 - (int)sw.ElapsedMilliseconds)))
                if (조건 == null || 조건(값)) return 값;
            throw new TimeoutException("기다린 이벤트가 오지 않았습니다: " + typeof(T).Name);
        }

        public bool 없음(Func<T, bool> 조건, int 밀리초 = 700)
        {
            // Returns true only if no matching event arrives within the window; a matching event
            // that does arrive is consumed.
            try { 기다림(조건, 밀리초); return false; }
            catch (TimeoutException) { return true; }
        }
    }
}
