/*
 * Checks for and adds Windows Firewall allow rules for the chat's TCP port by running netsh.
 * Lookups and the outbound-policy check run netsh directly and capture its output. Rule creation
 * goes through an elevated runas launch that reports success only through the exit code. Rule
 * names are built from the port alone, so a check and an addition for the same port always use the
 * same name.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;

namespace SmartSecurityChat
{
    // ════════════════════════════════════════════════════════════════
    //  FirewallHelper — Windows 방화벽 규칙 확인·등록 (netsh advfirewall)
    //  규칙은 포트·방향마다 하나: "SmartSecurityChat TCP 5400 In" / "… Out"
    // ════════════════════════════════════════════════════════════════
    public static class FirewallHelper
    {
        public static string InboundRuleName(int port) { return "SmartSecurityChat TCP " + port + " In"; }
        public static string OutboundRuleName(int port) { return "SmartSecurityChat TCP " + port + " Out"; }

        public static bool InboundRuleExists(int port) { return 규칙있음(InboundRuleName(port)); }
        public static bool OutboundRuleExists(int port) { return 규칙있음(OutboundRuleName(port)); }

        public static bool AddInboundRule(int port)
        {
            // Inbound rules match the local port the server listens on, whereas AddOutboundRule
            // matches the remote port a client connects to.
            return 관리자실행("advfirewall firewall add rule name=\"" + InboundRuleName(port) +
                              "\" dir=in action=allow protocol=TCP localport=" + port);
        }

        public static bool AddOutboundRule(int port)
        {
            return 관리자실행("advfirewall firewall add rule name=\"" + OutboundRuleName(port) +
                              "\" dir=out action=allow protocol=TCP remoteport=" + port);
        }

        // 현재 프로필의 방화벽 정책이 "…,BlockOutbound" 이면 아웃바운드 기본 차단
        public static bool IsOutboundBlocked()
        {
            string 출력;
            실행("advfirewall show currentprofile", out 출력);
            // Only the substring is tested, case-insensitively, so any output that mentions
            // BlockOutbound counts as blocked, and empty output counts as not blocked.
            return 출력.IndexOf("BlockOutbound", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        // 규칙이 없으면 netsh 가 "No rules match …" 와 함께 0 이 아닌 종료 코드를 낸다
        private static bool 규칙있음(string 이름)
        {
            string 출력;
            return 실행("advfirewall firewall show rule name=\"" + 이름 + "\"", out 출력) == 0;
        }

        private static int 실행(string 인수, out string 출력)
        {
            ProcessStartInfo psi = new ProcessStartInfo("netsh", 인수)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            using (Process p = Process.Start(psi))
            {
                // Reading stdout to the end before WaitForExit keeps a full output pipe from
                // stalling netsh.
                출력 = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        // 관리자 권한(UAC) 으로 netsh 실행. 확인 창을 거부하면 Win32Exception
        private static bool 관리자실행(string 인수)
        {
            try
            {
                // The runas verb requires UseShellExecute, which rules out redirecting output, so
                // only the exit code is available here.
                ProcessStartInfo psi = new ProcessStartInfo("netsh", 인수)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                using (Process p = Process.Start(psi))
                {
                    p.WaitForExit();
                    return p.ExitCode == 0;
                }
            }
            catch (Win32Exception ex)
            {
                AppLog.오류("방화벽 규칙 등록", ex);
                return false;
            }
        }
    }
}
