/*
 * Starts the WinForms app, sends unhandled exceptions to AppLog, then cycles between the login
 * form and the main form until the user quits.
 */
using System;
using System.Windows.Forms;

namespace SmartSecurityChat
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException sends UI-thread exceptions to the ThreadException handler below, so
            // they are logged and shown without ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (s, e) =>
            {
                AppLog.오류("UI 스레드 미처리 예외", e.Exception);
                MessageBox.Show("예상하지 못한 오류가 발생했습니다.\n\n" + e.Exception.Message +
                                "\n\n자세한 내용은 실행 폴더의 logs 로그 파일을 확인하세요.",
                                "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                // Exceptions on other threads are only logged, not shown. If ExceptionObject is
                // not an Exception, null is passed.
                AppLog.오류("백그라운드 미처리 예외", e.ExceptionObject as Exception);
            };

            // 로그아웃(로그인 화면 복귀) 후에도 프로세스를 유지하기 위한 바깥 루프
            for (; ; )
            {
                using (var login = new LoginForm())
                {
                    // Cancelling login leaves the loop and ends Main. Each pass creates a fresh
                    // LoginForm, which is disposed by the using block.
                    if (login.ShowDialog() != DialogResult.OK) break;
                    var main = new MainForm(login.사용자이름, login.접속비밀번호, login.서버모드);
                    Application.Run(main);
                    // After the main window closes, the loop repeats only when the main form asked
                    // to return to the login screen.
                    if (!main.로그인화면복귀요청) break;
                }
            }
        }
    }
}
