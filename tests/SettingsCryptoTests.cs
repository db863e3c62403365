/*
 * Round-trip tests for the encrypted settings, received-file and backup stores. Each test writes
 * data through the program's static APIs and checks that the bytes on disk do not contain the
 * plain text. It then reads the data back and compares it with what was written. The constructor
 * and Dispose both wipe the shared data folder, so every test starts from an empty folder, even
 * after a failed one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace SmartSecurityChat.Tests
{
    public class 설정암호테스트 : IDisposable
    {
        public 설정암호테스트() { 테스트도구.데이터비우기(); }
        public void Dispose() { 테스트도구.데이터비우기(); }

        static string 경로(string 이름) { return Path.Combine(테스트도구.앱폴더, 이름); }

        [Fact]
        public void 로그인설정은_암호화된_비밀번호와_함께_저장되고_다시_읽힌다()
        {
            var 설정 = AppConfig.LoadOrDefault();
            Assert.Equal("127.0.0.1", 설정.서버IP);
            Assert.Equal(5400, 설정.포트);
            설정.이름 = "alice";
            설정.포트 = 5500;
            설정.접속암호문 = CryptoUtil.EncryptString("비밀번호1");
            AppConfig.Save(설정);
            // The saved JSON may hold only the ciphertext of the connection password, never the
            // password text itself.
            Assert.DoesNotContain("비밀번호1", File.ReadAllText(경로("config.json")));

            var 읽음 = AppConfig.LoadOrDefault();
            Assert.Equal("alice", 읽음.이름);
            Assert.Equal(5500, 읽음.포트);
            Assert.Equal("비밀번호1", CryptoUtil.DecryptString(읽음.접속암호문));
            // A freshly constructed AppConfig's ciphertext must decrypt to an empty string rather
            // than fail.
            Assert.Equal("", CryptoUtil.DecryptString(new AppConfig().접속암호문));

            // Unparseable JSON makes LoadOrDefault fall back to defaults, so the port reads 5400
            // again instead of the saved 5500.
            File.WriteAllText(경로("config.json"), "{망가진");
            Assert.Equal(5400, AppConfig.LoadOrDefault().포트);
        }

        [Fact]
        public void 받은_파일은_암호화돼_저장되고_원래_바이트로_풀린다()
        {
            string 파일 = 경로("받은파일.txt.enc");
            // '가' is 3 UTF-8 bytes, so 5000 of them plus " 끝" give 15004 bytes. A split at byte
            // 4000 falls inside a character (4000/3 is not whole), which checks that the writer
            // does not rely on write boundaries.
            byte[] 원본 = Encoding.UTF8.GetBytes(new string('가', 5000) + " 끝");
            using (Stream s = FileCrypto.CreateEncryptWriter(파일))
            {
                s.Write(원본, 0, 4000);
                s.Write(원본, 4000, 원본.Length - 4000);
                s.Flush();
                s.Close();
            }
            // If the file were stored as plain text, runs of the repeated syllable would show up
            // when its bytes are decoded.
            Assert.DoesNotContain("가가가", Encoding.UTF8.GetString(File.ReadAllBytes(파일)));
            Assert.True(FileCrypto.IsEncrypted(파일));
            Assert.Equal(원본, FileCrypto.DecryptToBytes(파일));

            // The temporary plain copy drops the .enc suffix, and CleanupTemp must delete it.
            string 임시 = FileCrypto.DecryptToTempFile(파일);
            Assert.Equal("받은파일.txt", Path.GetFileName(임시));
            Assert.Equal(원본, File.ReadAllBytes(임시));
            FileCrypto.CleanupTemp();
            Assert.False(File.Exists(임시));
            File.Delete(파일);

            // A plain file holding the same bytes must not be reported as encrypted.
            string 평문 = 경로("내원본.txt");
            File.WriteAllBytes(평문, 원본);
            Assert.False(FileCrypto.IsEncrypted(평문));
            File.Delete(평문);
        }

        /// <summary>
        /// Runs once for a regular backup and once for a portable one; 이관백업인가 must tell the two
        /// kinds apart.
        /// </summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void 백업은_설정_메모_대화_받은파일을_복원하고_틀린_비밀번호는_거부한다(bool 이관용)
        {
            var 설정 = new AppConfig { 이름 = "alice", 접속암호문 = CryptoUtil.EncryptString("접속비번") };
            AppConfig.Save(설정);
            MemoStore.Save(new List<Memo> { new Memo { Id = "m1", 제목 = "메모제목", 내용 = "내용" } });
            ChatStorage.SaveLine("bob", "[bob] 백업할 대화");
            string 받은파일 = Path.Combine(ChatStorage.저장폴더경로, "bob", "20260101_000000_사진.png.enc");
            Directory.CreateDirectory(Path.GetDirectoryName(받은파일));
            byte[] 파일내용 = { 1, 2, 3, 4, 5, 6, 7, 8 };
            FileCrypto.EncryptBytesToFile(파일내용, 받은파일);

            string 백업 = Path.Combine(Path.GetTempPath(), "시험백업.sscbak");
            if (이관용) BackupManager.CreatePortable(백업, "백업비번");
            else BackupManager.Create(백업, "백업비번");
            Assert.Equal(이관용, BackupManager.이관백업인가(백업));
            테스트도구.데이터비우기();

            // A wrong password throws UnauthorizedAccessException and restores nothing, so
            // config.json is still missing after the wipe.
            Assert.Throws<UnauthorizedAccessException>(() => BackupManager.Restore(백업, "틀린비번"));
            Assert.False(File.Exists(경로("config.json")));

            // The right password brings back the settings (with a still-decryptable connection
            // password), the memo, the chat line and the received file under the bob folder.
            BackupManager.Restore(백업, "백업비번");
            var 읽음 = AppConfig.LoadOrDefault();
            Assert.Equal("alice", 읽음.이름);
            Assert.Equal("접속비번", CryptoUtil.DecryptString(읽음.접속암호문));
            Assert.Equal("메모제목", Assert.Single(MemoStore.Load()).제목);
            Assert.Contains("[bob] 백업할 대화", Assert.Single(ChatStorage.LoadLines("bob")));
            Assert.Equal(파일내용, FileCrypto.DecryptToBytes(받은파일));
            File.Delete(백업);
        }
    }
}
