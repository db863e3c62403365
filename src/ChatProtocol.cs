/*
 * Keeps the app's local data under the executable's folder. AppLog appends timestamped diagnostic
 * lines to a daily file. ChatStorage stores each chat line in a per-contact or per-room .log file
 * as one DPAPI-protected Base64 line, and it reads, searches, summarizes, renames and deletes
 * those logs. BackupManager packs settings, memos, the profile picture and the log folders into a
 * ZIP and encrypts it with a password-derived AES key. Its portable variant first unprotects logs
 * and received files into plaintext entries, and on restore it protects them again on this machine
 * through ChatStorage.로그평문복원 and FileCrypto. The remaining classes are plain property bags for
 * chat, file, rename, avatar, transfer-progress and group messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace SmartSecurityChat
{
    // ════════════════════════════════════════════════════════════════
    //  AppLog — 진단 로그
    //  앱 폴더/logs/app_yyyyMMdd.log 에 오류를 남긴다
    // ════════════════════════════════════════════════════════════════
    public static class AppLog
    {
        /// <summary>
        /// Shared by every caller in this process, so concurrent writers append whole lines one at
        /// a time instead of interleaving them.
        /// </summary>
        private static readonly object 락 = new object();

        private static string 로그폴더
        {
            // Recomputed on each access; the folder itself is created only when 기록 runs.
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"); }
        }

        /// <summary>
        /// Records only the exception's type name and message, not the stack trace; a null
        /// exception becomes a fixed placeholder text.
        /// </summary>
        public static void 오류(string 위치, Exception ex)
        {
            기록("ERROR", 위치, ex == null ? "(예외 정보 없음)" :
                ex.GetType().Name + ": " + ex.Message);
        }

        public static void 오류(string 위치, string 메시지)
        {
            기록("ERROR", 위치, 메시지);
        }

        public static void 정보(string 위치, string 메시지)
        {
            기록("INFO", 위치, 메시지);
        }

        /// <summary>
        /// Creates the folder if needed and appends one line of the form "time [level] location —
        /// text" to a file named after today's local date, so output rolls over to a new file each
        /// day.
        /// </summary>
        private static void 기록(string 수준, string 위치, string 내용)
        {
            // Every failure is swallowed here, including IO errors and file contention with other
            // processes, so logging never throws into the caller.
            try
            {
                lock (락)
                {
                    Directory.CreateDirectory(로그폴더);
                    string 경로 = Path.Combine(로그폴더,
                        "app_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    File.AppendAllText(경로,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")
                        + " [" + 수준 + "] " + 위치 + " — " + 내용 + Environment.NewLine,
                        Encoding.UTF8);
                }
            }
            catch
            {
                // 로그 기록 실패가 앱 동작을 막아서는 안 된다
            }
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  BackupManager — 데이터 백업/복원
    //  설정·메모를 비밀번호 암호화(AES-256)한 단일 파일로 내보내고 되돌린다
    //  (서버 저장 아님)
    //  포맷: "SSCBAK1"(7) + salt(16) + iv(16) + AES-CBC 암호문
    //        평문 = ZIP(config.json, memos.dat, profile.png, chatlogs/*, serverlogs/*)
    // ════════════════════════════════════════════════════════════════
    public static class BackupManager
    {
        /// <summary>
        /// Both headers are exactly 7 ASCII bytes; Restore relies on that fixed length for its
        /// offsets 7, 23 and 39.
        /// </summary>
        private static readonly byte[] 매직 = Encoding.ASCII.GetBytes("SSCBAK1"); // 현재 포맷
        /// <summary>
        /// Marks a backup whose ZIP holds plaintext entries; Restore sends such files through
        /// ZIP복원이관 instead of ZIP복원.
        /// </summary>
        private static readonly byte[] 매직P = Encoding.ASCII.GetBytes("SSCBAKP"); // 이관용(로그 평문) 포맷
        private const string 이관표식파일 = "_portable_.flag";

        // 100,000회 + salt 16B + 32B 키
        private const int 반복 = 100_000;

        private static string 앱폴더
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        /// <summary>
        /// Builds the whole ZIP in memory first, then encrypts it to the output path under the
        /// current header.
        /// </summary>
        public static void Create(string 출력경로, string 비밀번호)
        {
            암호쓰기(출력경로, 매직, ZIP생성(), 비밀번호);
        }

        /// <summary>
        /// Same flow as Create, but the archive comes from ZIP생성이관 and carries the portable header.
        /// </summary>
        public static void CreatePortable(string 출력경로, string 비밀번호)
        {
            암호쓰기(출력경로, 매직P, ZIP생성이관(), 비밀번호);
        }

        /// <summary>
        /// The header is 7 magic bytes, then 16 salt bytes at offset 7, then 16 IV bytes at offset
        /// 23, so 7 + 16 + 16 = 39 bytes come before the ciphertext; shorter files are rejected
        /// before any parsing.
        /// </summary>
        public static void Restore(string 입력경로, string 비밀번호)
        {
            byte[] 전체 = File.ReadAllBytes(입력경로);
            if (전체.Length < 39) throw new InvalidDataException("백업 파일이 아닙니다.");

            // The portable header is tested first, and the result picks the unpack routine at the
            // end.
            bool 이관 = 매직일치(전체, 매직P);
            if (!이관 && !매직일치(전체, 매직))
                throw new InvalidDataException("백업 파일 형식이 아닙니다.");

            byte[] salt = new byte[16];
            byte[] iv = new byte[16];
            Buffer.BlockCopy(전체, 7, salt, 0, 16);
            Buffer.BlockCopy(전체, 23, iv, 0, 16);
            int 암호오프셋 = 39;
            // Everything after byte 39 is ciphertext; for CBC decryption to succeed its length has
            // to be a multiple of the 16-byte block.
            byte[] 암호 = new byte[전체.Length - 암호오프셋];
            Buffer.BlockCopy(전체, 암호오프셋, 암호, 0, 암호.Length);

            // The same password with the stored salt reproduces the 32-byte key used when the file
            // was written.
            byte[] key = 키파생(비밀번호, salt);
            byte[] zip;
            // Any exception from decryption, usually a PKCS7 padding mismatch under a wrong key,
            // is reported as a wrong password.
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.KeySize = 256;
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        zip = dec.TransformFinalBlock(암호, 0, 암호.Length);
                    }
                }
            }
            catch
            {
                // 잘못된 비밀번호면 패딩 검증에서 여기로
                throw new UnauthorizedAccessException("비밀번호가 올바르지 않습니다.");
            }

            // 복호화 성공해도 ZIP이 아닐 수 있으니 확인
            if (zip.Length < 2 || zip[0] != 0x50 || zip[1] != 0x4B)
                throw new UnauthorizedAccessException("비밀번호가 올바르지 않습니다.");

            // Only one routine runs, chosen by the header; each overwrites files under the app
            // folder as it goes.
            if (이관) ZIP복원이관(zip);
            else ZIP복원(zip);
        }

        /// <summary>
        /// A fresh random salt and IV for every backup mean two backups made with the same password
        /// still get different keys and ciphertext.
        /// </summary>
        private static void 암호쓰기(string 출력경로, byte[] 매직값, byte[] zip, string 비밀번호)
        {
            byte[] salt = 랜덤(16);
            byte[] iv = 랜덤(16);
            byte[] key = 키파생(비밀번호, salt);
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = key;
                aes.IV = iv;
                // FileMode.Create overwrites an existing file at the output path.
                using (FileStream 출력 = new FileStream(출력경로, FileMode.Create, FileAccess.Write))
                {
                    // The header goes out unencrypted before the CryptoStream wraps the file,
                    // matching the offsets Restore reads.
                    출력.Write(매직값, 0, 매직값.Length);
                    출력.Write(salt, 0, salt.Length);
                    출력.Write(iv, 0, iv.Length);
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                    using (CryptoStream cs = new CryptoStream(출력, enc, CryptoStreamMode.Write))
                    {
                        // Disposing the CryptoStream writes the final padded block; it also closes
                        // the FileStream under it.
                        cs.Write(zip, 0, zip.Length);
                    }
                }
            }
        }

        /// <summary>
        /// Peeks only at the first 7 bytes; a missing, unreadable or shorter file answers false
        /// instead of throwing.
        /// </summary>
        public static bool 이관백업인가(string 경로)
        {
            try
            {
                byte[] 앞 = new byte[7];
                using (FileStream fs = File.OpenRead(경로))
                    if (fs.Read(앞, 0, 7) < 7) return false;
                return 매직일치(앞, 매직P);
            }
            catch { return false; }
        }

        /// <summary>
        /// Compares only as many leading bytes as the magic has; callers make sure the array is
        /// long enough (Restore checks for 39 bytes, 이관백업인가 reads 7).
        /// </summary>
        private static bool 매직일치(byte[] 전체, byte[] 매직값)
        {
            for (int i = 0; i < 매직값.Length; i++) if (전체[i] != 매직값[i]) return false;
            return true;
        }

        // =========== ZIP ===========
        private static byte[] ZIP생성()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen is true so the MemoryStream survives the archive's disposal; disposal
                // writes the central directory, which is why ToArray runs after this block.
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    파일추가(zip, "config.json");
                    파일추가(zip, "memos.dat");
                    파일추가(zip, "profile.png");
                    폴더추가(zip, "chatlogs");
                    폴더추가(zip, "serverlogs");
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A missing file is skipped without notice, so a backup can hold any subset of the three
        /// files.
        /// </summary>
        private static void 파일추가(ZipArchive zip, string 이름)
        {
            string 경로 = Path.Combine(앱폴더, 이름);
            if (!File.Exists(경로)) return;
            using (Stream s = zip.CreateEntry(이름, CompressionLevel.Optimal).Open())
            using (FileStream fs = File.OpenRead(경로)) fs.CopyTo(s);
        }

        /// <summary>
        /// Recurses into subfolders and copies files in their stored form, so DPAPI-protected logs
        /// stay protected inside the backup.
        /// </summary>
        private static void 폴더추가(ZipArchive zip, string 폴더명)
        {
            string 폴더 = Path.Combine(앱폴더, 폴더명);
            if (!Directory.Exists(폴더)) return;
            foreach (string 파일 in Directory.GetFiles(폴더, "*", SearchOption.AllDirectories))
            {
                // Builds an entry name relative to the app folder with forward slashes, e.g.
                // <app>\chatlogs\A\f.txt becomes chatlogs/A/f.txt; TrimStart covers a base
                // directory with or without a trailing separator.
                string 상대 = 파일.Substring(앱폴더.Length).Replace('\\', '/').TrimStart('/');
                using (Stream s = zip.CreateEntry(상대, CompressionLevel.Optimal).Open())
                using (FileStream fs = File.OpenRead(파일)) fs.CopyTo(s);
            }
        }

        // =========== 이관용 백업 (로그·수신 파일까지 평문으로 담아 다른 PC에서 복원) ===========
        private static byte[] ZIP생성이관()
        {
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    // 설정·메모·프로필: 평문 이관 버전으로 담는다
                    try { 텍스트엔트리(zip, "config.portable.json", AppConfig.이관용JSON()); } catch (Exception ex) { AppLog.오류("", ex); }
                    try { 텍스트엔트리(zip, "memos.portable.json", MemoStore.평문JSON()); } catch (Exception ex) { AppLog.오류("", ex); }
                    // The profile picture is stored raw under the "plain/" prefix, which ZIP복원이관
                    // writes back byte for byte.
                    파일평문엔트리(zip, "profile.png");
                    // 대화 로그: DPAPI 암호화 로그를 평문으로 풀어 담기
                    로그폴더평문화(zip, "chatlogs");
                    로그폴더평문화(zip, "serverlogs");
                    // 받은 파일도 복호화해 담기 (원본 파일명 유지)
                    수신파일평문화(zip);
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Writes UTF-8 without a BOM; null content becomes an empty entry.
        /// </summary>
        private static void 텍스트엔트리(ZipArchive zip, string 이름, string 내용)
        {
            using (Stream s = zip.CreateEntry(이름, CompressionLevel.Optimal).Open())
            using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(false))) w.Write(내용 ?? "");
        }

        private static void 파일평문엔트리(ZipArchive zip, string 이름)
        {
            string 경로 = Path.Combine(앱폴더, 이름);
            if (!File.Exists(경로)) return;
            using (Stream s = zip.CreateEntry("plain/" + 이름, CompressionLevel.Optimal).Open())
            using (FileStream fs = File.OpenRead(경로)) fs.CopyTo(s);
        }

        /// <summary>
        /// Only *.log files are converted; each entry under "plainlog/" holds the lines unprotected
        /// with the current user's key, so the result reflects only lines this user can decode.
        /// </summary>
        private static void 로그폴더평문화(ZipArchive zip, string 폴더명)
        {
            string 폴더 = Path.Combine(앱폴더, 폴더명);
            if (!Directory.Exists(폴더)) return;
            foreach (string 파일 in Directory.GetFiles(폴더, "*.log", SearchOption.AllDirectories))
            {
                string 상대 = 파일.Substring(앱폴더.Length).Replace('\\', '/').TrimStart('/');
                텍스트엔트리(zip, "plainlog/" + 상대, ChatStorage.로그평문화(파일));
            }
        }

        /// <summary>
        /// Walks the chatlogs tree again and takes every file that is not a .log.
        /// </summary>
        private static void 수신파일평문화(ZipArchive zip)
        {
            string 폴더 = Path.Combine(앱폴더, "chatlogs");
            if (!Directory.Exists(폴더)) return;
            foreach (string 파일 in Directory.GetFiles(폴더, "*", SearchOption.AllDirectories))
            {
                if (파일.EndsWith(".log", StringComparison.OrdinalIgnoreCase)) continue; // 로그는 위에서 처리
                string 상대 = 파일.Substring(앱폴더.Length).Replace('\\', '/').TrimStart('/');
                // 수신 파일은 FileCrypto 암호 포맷으로 저장돼 있으므로 그 경로로 복호화한다
                string 원상대 = 상대.EndsWith(".enc", StringComparison.OrdinalIgnoreCase) ? 상대.Substring(0, 상대.Length - ".enc".Length) : 상대;
                using (Stream s = zip.CreateEntry("plainfile/" + 원상대, CompressionLevel.Optimal).Open())
                {
                    // Unlike the JSON entries, an exception here is not caught, so it aborts the
                    // whole portable backup.
                    byte[] 평문 = FileCrypto.평문바이트(File.ReadAllBytes(파일));
                    s.Write(평문, 0, 평문.Length);
                }
            }
        }

        /// <summary>
        /// Reads each entry fully into memory and dispatches on its full name. The two portable
        /// JSON entries go to AppConfig and MemoStore, "plain/" entries are written as raw bytes,
        /// "plainlog/" entries become protected logs again, and "plainfile/" entries are encrypted
        /// again with ".enc" appended. Other names are ignored. An exception from any handler stops
        /// the loop and leaves already written entries in place.
        /// </summary>
        private static void ZIP복원이관(byte[] zip)
        {
            using (MemoryStream ms = new MemoryStream(zip))
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    // An empty Name marks a directory entry, which carries no data.
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    byte[] 내용;
                    using (Stream s = entry.Open()) using (MemoryStream tmp = new MemoryStream()) { s.CopyTo(tmp); 내용 = tmp.ToArray(); }
                    if (entry.FullName == "config.portable.json")
                    {
                        AppConfig.이관용JSON복원(Encoding.UTF8.GetString(내용));
                    }
                    else if (entry.FullName == "memos.portable.json")
                    {
                        MemoStore.평문JSON복원(Encoding.UTF8.GetString(내용));
                    }
                    else if (entry.FullName.StartsWith("plain/"))
                    {
                        안전쓰기(entry.FullName.Substring("plain/".Length), 내용);
                    }
                    else if (entry.FullName.StartsWith("plainlog/"))
                    {
                        // 안전경로 throws for paths outside the allowed targets, so one bad entry
                        // aborts the restore here instead of being skipped.
                        string 로그경로 = 안전경로(entry.FullName.Substring("plainlog/".Length));
                        ChatStorage.로그평문복원(로그경로, Encoding.UTF8.GetString(내용));
                    }
                    else if (entry.FullName.StartsWith("plainfile/"))
                    {
                        string 원경로 = 안전경로(entry.FullName.Substring("plainfile/".Length));
                        // 수신 파일은 FileCrypto 파일 암호화로 다시 적는다
                        FileCrypto.평문복원(원경로 + ".enc", 내용);
                    }
                }
            }
        }

        /// <summary>
        /// Resolves rel under the app folder, which collapses any "..", and throws
        /// InvalidDataException unless the result stays under the app folder and passes 복원대상인가.
        /// </summary>
        private static string 안전경로(string rel)
        {
            string 전체 = Path.GetFullPath(Path.Combine(앱폴더, rel));
            if (!전체.StartsWith(Path.GetFullPath(앱폴더), StringComparison.OrdinalIgnoreCase) || !복원대상인가(전체))
                throw new InvalidDataException("잘못된 경로: " + rel);
            return 전체;
        }

        // 백업에 담기는 항목(설정·메모·프로필, chatlogs/serverlogs 하위)만 복원 대상으로 본다
        private static bool 복원대상인가(string 전체경로)
        {
            // Accepts an exact, case-insensitive match on the three top-level files, or anything
            // below chatlogs or serverlogs.
            string 구분 = Path.DirectorySeparatorChar.ToString();
            string 기준 = Path.GetFullPath(앱폴더);
            // The trailing separator keeps the prefix test below from matching a sibling such as
            // <app>\chatlogsX\a.
            if (!기준.EndsWith(구분)) 기준 += 구분;
            foreach (string 이름 in new[] { "config.json", "memos.dat", "profile.png" })
                if (string.Equals(전체경로, 기준 + 이름, StringComparison.OrdinalIgnoreCase)) return true;
            foreach (string 폴더 in new[] { "chatlogs", "serverlogs" })
                if (전체경로.StartsWith(기준 + 폴더 + 구분, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Creates parent folders as needed and overwrites any existing file.
        /// </summary>
        private static void 안전쓰기(string 상대경로, byte[] 데이터)
        {
            string 대상 = 안전경로(상대경로);
            Directory.CreateDirectory(Path.GetDirectoryName(대상));
            File.WriteAllBytes(대상, 데이터);
        }

        /// <summary>
        /// Writes entries straight to disk, overwriting existing files; entries that resolve
        /// outside the app folder or fail 복원대상인가 are skipped quietly instead of aborting.
        /// </summary>
        private static void ZIP복원(byte[] zip)
        {
            using (MemoryStream ms = new MemoryStream(zip))
            using (ZipArchive z = new ZipArchive(ms, ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in z.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name)) continue;
                    string 대상 = Path.GetFullPath(Path.Combine(앱폴더, entry.FullName));
                    // 경로 탈출 방지
                    if (!대상.StartsWith(Path.GetFullPath(앱폴더), StringComparison.OrdinalIgnoreCase)) continue;
                    if (!복원대상인가(대상)) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(대상));
                    using (Stream s = entry.Open())
                    using (FileStream fs = new FileStream(대상, FileMode.Create, FileAccess.Write))
                    {
                        s.CopyTo(fs);
                    }
                }
            }
        }

        // =========== 암호 유틸 ===========
        private static byte[] 랜덤(int n)
        {
            // Each call creates and disposes its own cryptographic random generator.
            byte[] b = new byte[n];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        private static byte[] 키파생(string 비밀번호, byte[] salt)
        {
            // A null password is treated as the empty string, so null and "" give the same key;
            // this constructor uses PBKDF2 with HMAC-SHA1.
            using (Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(비밀번호 ?? "", salt, 반복))
                return d.GetBytes(32);
        }
    }

    public class ChatMessage
    {
        public string 보낸이 { get; set; }
        public string 받는이 { get; set; }
        public string 내용 { get; set; }
        public DateTime 시간 { get; set; }
    }
    public class FileMessage
    {
        public string 보낸이 { get; set; }
        public string 받는이 { get; set; }
        public string 파일명 { get; set; }
        public string Mime { get; set; }
        public int 길이 { get; set; }
        public byte[] 데이터 { get; set; }
        public DateTime 시간 { get; set; }
    }
    public class RenameInfo
    {
        public string 구이름 { get; set; }
        public string 새이름 { get; set; }
    }
    public class AvatarInfo
    {
        public string 이름 { get; set; }
        public byte[] 데이터 { get; set; }
    }

    // 청크 전송 진행 이벤트 (v2.26.0)
    public class FileTransferProgressEventArgs : EventArgs
    {
        public string 전송ID { get; set; }
        public string 상대 { get; set; }            // 송신: 수신자, 수신: 보낸이
        public string 방키 { get; set; }            // 그룹 방이면 방키, 1대1은 null
        public long 현재 { get; set; }              // 진행된 바이트
        public long 총길이 { get; set; }
        public bool 수신여부 { get; set; }
        public string 저장경로 { get; set; }        // 수신 완료 시 저장된 파일 경로
        public string 파일명 { get; set; }         // 수신 완료 시 받은 파일명
        public bool 완료 { get; set; }
        public bool 취소됨 { get; set; }            // 중단/취소됨
        public string 이유 { get; set; }            // 실패/취소 사유
    }
    // ---------- 그룹 채팅 ----------

    // 클라 → 서버 : 그룹방 만들기
    public class GroupCreateRequest
    {
        public string 요청자 { get; set; }
        public string 방이름 { get; set; }
        public List<string> 참여자 { get; set; } // 요청자 제외한 나머지
    }

    // 서버 → 클라 : 방이 만들어졌다(참여자에게 일괄 전달)
    public class GroupCreateNotify
    {
        public string 방키 { get; set; }
        public string 방이름 { get; set; }
        public List<string> 참여자 { get; set; } // 요청자 포함 전원
    }

    // 방의 현황(이름·참여자). 초대 반영용
    public class GroupInfo
    {
        public string 방키 { get; set; }
        public string 방이름 { get; set; }
        public List<string> 참여자 { get; set; }
    }

    // 그룹 메시지 (클→서→클)
    public class GroupChatMessage
    {
        public string 방키 { get; set; }
        public string 보낸이 { get; set; }
        public string 내용 { get; set; }
        public DateTime 시간 { get; set; }
    }

    // ════════════════════════════════════════════════════════════════
    //  ChatStorage v2.23.0 대화 저장 + 검색
    //  - 실행 폴더\chatlogs\{상대}.log
    //  - 1줄 = DPAPI(현재 윈도우 사용자)로 암호화 -> Base64 1줄로 저장
    //  - 시간태그: "\x01" + 시각 + "\x01" + 본문
    //  - v2.23.0: Search() 메서드 추가 = 대화 검색
    // ════════════════════════════════════════════════════════════════
    public static class ChatStorage
    {
        /// <summary>
        /// Both folder paths are fixed once, at type initialization, from the base directory.
        /// </summary>
        private static readonly string 저장폴더 =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chatlogs");
        private static readonly string 서버보관폴더 =
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "serverlogs");
        public static string 서버보관경로 { get { return 서버보관폴더; } }

        // 서버: 1대1 대화를 두 참여자 이름(정렬) 파일로 보관(암호화, 한 줄씩)
        public static void 서버보관1대1(string 참여자1, string 참여자2, string 보낸이, string 내용)
        {
            // Sorting the two names ordinally gives both directions of a conversation one file,
            // e.g. (B, A) and (A, B) both map to 1대1_A__B.log; null names become empty, and
            // failures are logged, never thrown.
            try
            {
                string[] 쌍 = new string[] { 참여자1 ?? "", 참여자2 ?? "" };
                Array.Sort(쌍, StringComparer.Ordinal);
                서버보관저장("1대1_" + MakeSafeFileName(쌍[0]) + "__" + MakeSafeFileName(쌍[1]),
                            보낸이 + ": " + 내용);
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        // 서버: 그룹 방 대화를 방 이름으로 보관
        public static void 서버보관그룹(string 방이름, string 보낸이, string 내용)
        {
            try
            {
                // A null room name becomes "", which MakeSafeFileName turns into "_", giving
                // 그룹__.log.
                서버보관저장("그룹_" + MakeSafeFileName(방이름 ?? ""), 보낸이 + ": " + 내용);
            }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        /// <summary>
        /// Appends one line: tag, local time, tag, body, protected for the current Windows user and
        /// Base64-encoded so each entry stays on a single text line.
        /// </summary>
        private static void 서버보관저장(string 키, string 본문)
        {
            Directory.CreateDirectory(서버보관폴더);
            string 경로 = Path.Combine(서버보관폴더, 키 + ".log");
            string 한줄 = 시간태그 + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + 시간태그 + 본문;
            byte[] 암호 = ProtectedData.Protect(Encoding.UTF8.GetBytes(한줄), null, DataProtectionScope.CurrentUser);
            File.AppendAllText(경로, Convert.ToBase64String(암호) + Environment.NewLine, Encoding.UTF8);
        }
        // 시간태그 구분자 (저장 시: 한줄 = "\x01" + 시각 + "\x01" + 본문)
        private const char 시간태그 = '\x01';
        // 상대가 보낸 텍스트 줄의 표지 — 상대 이름이 "나"·"파일" 같은 태그어여도 다른 종류의 줄로 읽히지 않게 한다
        public const char 상대줄표지 = '\x02';

        // 대화 1줄 저장
        public static void SaveLine(string 대화상대, string 내용)
        {
            try
            {
                // A blank contact name is ignored with no log entry; other failures are logged and
                // swallowed, so the caller never learns that a line was not saved.
                if (string.IsNullOrWhiteSpace(대화상대)) return;
                Directory.CreateDirectory(저장폴더);
                string 파일 = Path.Combine(저장폴더, MakeSafeFileName(대화상대) + ".log");
                string 평문 = 시간태그 + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + 시간태그 + 내용;
                string 암호 = Convert.ToBase64String(
                    ProtectedData.Protect(Encoding.UTF8.GetBytes(평문), null, DataProtectionScope.CurrentUser)
                ) + Environment.NewLine;
                File.AppendAllText(파일, 암호, Encoding.UTF8);
            }
            catch (Exception ex) { AppLog.오류("대화 저장(" + 대화상대 + ")", ex); }
        }

        // v2.23.0: 모든 대화를 읽음(라인 단위). 검색 등에 사용.
        public static List<string> LoadAll(string 대화상대)
        {
            return LoadLines(대화상대);
        }
        // 대화 줄 불러오기
        public static List<string> LoadLines(string 대화상대)
        {
            // Decodes each line on its own. Lines that are blank, not Base64, or protected under
            // another user or machine are skipped without logging, so the list can be shorter than
            // the file. Returned lines still carry the time tag; ParseLine splits it off.
            List<string> 줄들 = new List<string>();
            try
            {
                if (string.IsNullOrWhiteSpace(대화상대)) return 줄들;
                string 파일 = Path.Combine(저장폴더, MakeSafeFileName(대화상대) + ".log");
                if (!File.Exists(파일)) return 줄들;

                string[] 암호덩어리 = File.ReadAllLines(파일, Encoding.UTF8);
                foreach (string 암호줄 in 암호덩어리)
                {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(암호줄)) continue;
                        byte[] 암호바이트 = Convert.FromBase64String(암호줄.Trim());
                        byte[] 평문바이트 = ProtectedData.Unprotect(암호바이트, null, DataProtectionScope.CurrentUser);
                        string 평문줄 = Encoding.UTF8.GetString(평문바이트);
                        if (!string.IsNullOrWhiteSpace(평문줄))
                            줄들.Add(평문줄);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { AppLog.오류("대화 복원(" + 대화상대 + ")", ex); }
            return 줄들;
        }

        /// <summary>
        /// The log and the received-files folder are each moved only if the source exists and the
        /// destination does not; if the new name already has one, that part stays under the old
        /// name without an error.
        /// </summary>
        public static void Rename(string 구이름, string 새이름)
        {
            try
            {
                string 옛경로 = Path.Combine(저장폴더, MakeSafeFileName(구이름) + ".log");
                string 새경로 = Path.Combine(저장폴더, MakeSafeFileName(새이름) + ".log");
                if (File.Exists(옛경로) && !File.Exists(새경로))
                    File.Move(옛경로, 새경로);
                // 수신 파일 폴더도 함께 이름 변경 (chatlogs/<별명>/파일들)
                string 옛폴더 = Path.Combine(저장폴더, MakeSafeFileName(구이름));
                string 새폴더 = Path.Combine(저장폴더, MakeSafeFileName(새이름));
                if (Directory.Exists(옛폴더) && !Directory.Exists(새폴더))
                    Directory.Move(옛폴더, 새폴더);
            }
            catch (Exception ex) { AppLog.오류("대화 이름 변경(" + 구이름 + "→" + 새이름 + ")", ex); }
        }

        // 대화 줄에서 시간과 본문 분리
        public static string ParseLine(string 원본, out DateTime? 시간)
        {
            // Expects "\x01time\x01body". When the time parses, it returns the body and sets the
            // time; when it does not parse, it still returns the body and leaves the time null.
            // Without a leading tag, or with an empty time as in "\x01\x01x" (closing index 1), it
            // returns the whole string unchanged.
            시간 = null;
            if (string.IsNullOrEmpty(원본)) return 원본 ?? "";
            if (원본[0] == 시간태그)
            {
                int 닫는위치 = 원본.IndexOf(시간태그, 1);
                if (닫는위치 > 1)
                {
                    DateTime 시각;
                    if (DateTime.TryParse(원본.Substring(1, 닫는위치 - 1), out 시각))
                        시간 = 시각;
                    return 원본.Substring(닫는위치 + 1);
                }
            }
            return 원본;
        }

        // 저장된 모든 대화 상대 목록
        public static List<string> 대화상대목록()
        {
            // Names come from the log file names, so they are the MakeSafeFileName forms, e.g. a
            // name with an invalid character comes back with '_' in its place.
            List<string> 결과 = new List<string>();
            try
            {
                if (!Directory.Exists(저장폴더)) return 결과;
                string[] 파일들 = Directory.GetFiles(저장폴더, "*.log");
                foreach (string 파일 in 파일들)
                    결과.Add(Path.GetFileNameWithoutExtension(파일));
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            return 결과;
        }

        // 대화 목록 + 각 대화의 최종수정 시각(정렬용)
        public class 대화요약
        {
            public string 상대;
            public DateTime 최종수정;
            public int 줄수;
            public int 파일수;
            public long 총바이트;
        }
        public static List<대화요약> 대화요약목록()
        {
            // A failure on one item leaves its fields at their defaults instead of dropping it. 줄수
            // counts raw lines in the file, including ones LoadLines would skip. 파일수 and the added
            // bytes cover only files directly inside the contact's folder, not subfolders. The
            // list is sorted newest first by last write time.
            List<대화요약> 결과 = new List<대화요약>();
            try
            {
                if (!Directory.Exists(저장폴더)) return 결과;
                string[] 파일들 = Directory.GetFiles(저장폴더, "*.log");
                foreach (string 파일 in 파일들)
                {
                    string 이름 = Path.GetFileNameWithoutExtension(파일);
                    var 항목 = new 대화요약 { 상대 = 이름 };
                    try
                    {
                        var fi = new FileInfo(파일);
                        항목.총바이트 = fi.Length;
                        항목.최종수정 = fi.LastWriteTime;
                        항목.줄수 = File.ReadAllLines(파일, Encoding.UTF8).Length;
                    }
                    catch { }
                    string 폴더 = Path.Combine(저장폴더, MakeSafeFileName(이름));
                    try
                    {
                        if (Directory.Exists(폴더))
                        {
                            string[] 수신파일들 = Directory.GetFiles(폴더);
                            항목.파일수 = 수신파일들.Length;
                            foreach (string f in 수신파일들)
                            {
                                try { 항목.총바이트 += new FileInfo(f).Length; } catch { }
                            }
                        }
                    }
                    catch { }
                    결과.Add(항목);
                }
                결과.Sort((a, b) => b.최종수정.CompareTo(a.최종수정));
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            return 결과;
        }

        // 바이트 수를 사용자에게 보기 편한 단위로 변환
        // (예: 1536 → "1KB", 2345678 → "2.2MB")
        public static string 용량표기(long 바이트수)
        {
            // At 1 MiB and above the value shows one decimal, e.g. 1048576 → "1.0MB". From 1024 up
            // it shows whole KB by integer division with thousands separators, e.g. 1048575 →
            // "1,023KB". Below that it shows raw bytes, e.g. 1023 → "1023B".
            if (바이트수 >= 1024L * 1024) return (바이트수 / 1024.0 / 1024.0).ToString("0.0") + "MB";
            if (바이트수 >= 1024L) return (바이트수 / 1024L).ToString("#,0") + "KB";
            return 바이트수.ToString() + "B";
        }

        // 대화 로그와 수신 파일 폴더를 모두 삭제. 한쪽만 실패해도 다른 쪽은 계속함.
        public static bool Delete(string 상대)
        {
            // Each of the two steps has its own try, so a failed log deletion still lets the
            // folder deletion run; either failure makes the result false.
            bool 성공 = true;
            // 1. 로그 파일 삭제
            try
            {
                string 경로 = Path.Combine(저장폴더, MakeSafeFileName(상대) + ".log");
                if (File.Exists(경로)) File.Delete(경로);
            }
            catch (Exception ex) { AppLog.오류("대화 로그 삭제(" + 상대 + ")", ex); 성공 = false; }
            // 2. 수신 파일 폴더 재귀 삭제 (chatlogs/<별명>/… 전체)
            try
            {
                string 폴더 = Path.Combine(저장폴더, MakeSafeFileName(상대));
                // The second argument makes the deletion recursive, removing every received file
                // and subfolder.
                if (Directory.Exists(폴더)) Directory.Delete(폴더, true);
            }
            catch (Exception ex) { AppLog.오류("수신 파일 삭제(" + 상대 + ")", ex); 성공 = false; }
            return 성공;
        }

        // v2.23.0: 대화 검색
        public class 검색결과
        {
            public DateTime? 시간;
            public string 상대;
            public string 내용;
        }

        public static List<검색결과> Search(string 검색어, string 상대필터, int 최대 = 500)
        {
            List<검색결과> 결과 = new List<검색결과>();
            // A blank query returns an empty list without reading any file.
            if (string.IsNullOrWhiteSpace(검색어)) return 결과;
            try
            {
                List<string> 상대들 = 대화상대목록();
                foreach (string 상대 in 상대들)
                {
                    // The filter must equal the file-derived name exactly, with case counted; a
                    // null or empty filter searches every conversation.
                    if (!string.IsNullOrEmpty(상대필터) && 상대 != 상대필터) continue;
                    List<string> 줄들 = LoadLines(상대);
                    foreach (string 줄 in 줄들)
                    {
                        DateTime? 시각 = null;
                        // Matching runs on the body after the time tag and any leading 상대줄표지
                        // markers are removed, as a case-insensitive ordinal substring test.
                        string 본문 = ParseLine(줄, out 시각).TrimStart(상대줄표지);
                        if (본문.IndexOf(검색어, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            결과.Add(new 검색결과 { 시간 = 시각, 상대 = 상대, 내용 = 본문 });
                            // Stops at the first 최대 hits (500 by default), so later conversations,
                            // in Directory.GetFiles order, may never be scanned.
                            if (결과.Count >= 최대) return 결과;
                        }
                    }
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            return 결과;
        }

        // 이관용 백업용: 로그 1개(Base64줄)를 현재 PC 키로 풀어 "\x01시각\x01본문" 줄로 합침
        public static string 로그평문화(string 암호로그경로)
        {
            // Lines that fail to decode are dropped quietly. If the file cannot be read, the error
            // is logged and whatever was built so far, possibly nothing, is returned, so the
            // backup still gets an entry.
            StringBuilder sb = new StringBuilder();
            try
            {
                foreach (string 줄 in File.ReadAllLines(암호로그경로, Encoding.UTF8))
                {
                    if (string.IsNullOrWhiteSpace(줄)) continue;
                    try
                    {
                        byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(줄.Trim()), null,
                            DataProtectionScope.CurrentUser);
                        sb.AppendLine(Encoding.UTF8.GetString(b));
                    }
                    catch { }
                }
            }
            catch (Exception ex) { AppLog.오류("", ex); }
            return sb.ToString();
        }

        // 이관용 복원: 평문("\x01..." 줄들)을 이 PC DPAPI로 암호화해 로그 파일에 씀
        public static void 로그평문복원(string 로그경로, string 평문)
        {
            // Replaces the target log completely rather than appending.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(로그경로));
                StringBuilder sb = new StringBuilder();
                // Turning CRLF into LF first accepts either line ending; empty pieces, such as the
                // one after the final newline, are skipped.
                foreach (string 줄 in 평문.Replace("\r\n", "\n").Split('\n'))
                {
                    if (줄.Length == 0) continue;
                    byte[] 암호 = ProtectedData.Protect(Encoding.UTF8.GetBytes(줄), null,
                        DataProtectionScope.CurrentUser);
                    sb.Append(Convert.ToBase64String(암호)).Append(Environment.NewLine);
                }
                File.WriteAllText(로그경로, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { AppLog.오류("", ex); throw; }   // 복원이 성공으로 끝나지 않게 알린다
        }

        public static string 저장폴더경로 { get { return 저장폴더; } }

        /// <summary>
        /// Replaces every invalid file-name character with '_'. If only dots and spaces remain,
        /// dots become '_' and a '_' is added in front, e.g. "" → "_", ".." → "___", " " → "_ ", so
        /// the result is never empty or dot-only. Null input throws, which the callers' try blocks
        /// catch and log.
        /// </summary>
        private static string MakeSafeFileName(string s)
        {
            foreach (char 문제 in Path.GetInvalidFileNameChars())
                s = s.Replace(문제, '_');
            if (s.Trim('.', ' ').Length == 0)
                s = "_" + s.Replace('.', '_');
            return s;
        }
    }
}
