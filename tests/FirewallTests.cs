/*
 * Tests FirewallHelper against a netsh stub instead of the real firewall. The stub is found by
 * walking up from the app folder to a directory containing stubs/netsh, and that folder goes first
 * on PATH so Process.Start resolves netsh to it. Each test instance gives the stub its own state
 * file through NETSH_STUB_STATE, and dispose clears the NETSH_STUB_OUTBOUND switch and deletes
 * that file.
 */
using System;
using System.IO;
using Xunit;

namespace SmartSecurityChat.Tests
{
    public class 방화벽테스트 : IDisposable
    {
        readonly string 상태파일 = Path.Combine(Path.GetTempPath(), "netsh-stub-test-" + Guid.NewGuid().ToString("N"));

        public 방화벽테스트()
        {
            // 저장소의 stubs/netsh 를 PATH 앞에 (Windows 방화벽 대역)
            string 폴더 = 테스트도구.앱폴더;
            while (!File.Exists(Path.Combine(폴더, "stubs", "netsh"))) 폴더 = Path.GetDirectoryName(폴더.TrimEnd(Path.DirectorySeparatorChar));
            Environment.SetEnvironmentVariable("PATH", Path.Combine(폴더, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("NETSH_STUB_STATE", 상태파일);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NETSH_STUB_OUTBOUND", null);
            File.Delete(상태파일);
        }

        [Fact]
        public void 없는_규칙은_등록한_뒤에야_찾아지고_아웃바운드_차단은_정책을_따른다()
        {
            Assert.False(FirewallHelper.InboundRuleExists(5400));
            Assert.True(FirewallHelper.AddInboundRule(5400));
            Assert.True(FirewallHelper.InboundRuleExists(5400));
            Assert.False(FirewallHelper.OutboundRuleExists(5400));
            Assert.False(FirewallHelper.InboundRuleExists(5401));

            // Before the NETSH_STUB_OUTBOUND switch is set, the policy check must report no
            // outbound block.
            Assert.False(FirewallHelper.IsOutboundBlocked());
            Environment.SetEnvironmentVariable("NETSH_STUB_OUTBOUND", "block");
            Assert.True(FirewallHelper.IsOutboundBlocked());
        }
    }
}
