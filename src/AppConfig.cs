/*
 * Holds the login, display and server-storage settings and persists them as JSON in config.json
 * beside the executable. LoadOrDefault and Save are the normal round trip. 이관용JSON and 이관용JSON복원
 * convert to and from a portable form in which 접속암호문 holds the plain password, which the restoring
 * account then re-protects with its own DPAPI key.
 */
using System;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace SmartSecurityChat
{
    // ════════════════════════════════════════════════════════════════
    //  AppConfig — 실행 폴더\config.json (로그인·화면·서버 보관 설정)
    //  접속암호문 = CryptoUtil.EncryptString(접속 비밀번호): 이 Windows 계정에서만 풀린다
    // ════════════════════════════════════════════════════════════════
    public class AppConfig
    {
        public string 이름 = "";
        public string 서버IP = "127.0.0.1";
        public int 포트 = 5400;
        public bool 서버모드;
        public string 접속암호문 = "";
        public bool 다크테마;
        public bool 서버전체대화저장 = true;

        private static string 파일경로
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json"); }
        }

        public static AppConfig LoadOrDefault()
        {
            try
            {
                // A missing file, unparsable JSON or a document that deserializes to null all
                // yield a fresh default instance instead of an exception.
                if (File.Exists(파일경로))
                    return new JavaScriptSerializer().Deserialize<AppConfig>(File.ReadAllText(파일경로, Encoding.UTF8)) ?? new AppConfig();
            }
            catch (Exception ex) { AppLog.오류("설정 읽기", ex); }
            return new AppConfig();
        }

        public static void Save(AppConfig 설정)
        {
            File.WriteAllText(파일경로, new JavaScriptSerializer().Serialize(설정), Encoding.UTF8);
        }

        // 이관용 백업 — 접속 비밀번호를 풀어 담아 다른 PC·계정에서도 읽히게 한다
        public static string 이관용JSON()
        {
            AppConfig 설정 = LoadOrDefault();
            // If the stored ciphertext cannot be unprotected, for example because it came from
            // another account, the exported password is left empty and the export still completes.
            try { 설정.접속암호문 = CryptoUtil.DecryptString(설정.접속암호문); }
            catch (Exception ex) { AppLog.오류("", ex); 설정.접속암호문 = ""; }
            return new JavaScriptSerializer().Serialize(설정);
        }

        // 이관용 복원 — 비밀번호를 이 계정 DPAPI 로 다시 암호화해 저장
        public static void 이관용JSON복원(string json)
        {
            AppConfig 설정 = new JavaScriptSerializer().Deserialize<AppConfig>(json) ?? new AppConfig();
            설정.접속암호문 = CryptoUtil.EncryptString(설정.접속암호문);
            Save(설정);
        }
    }
}
