/*
 * Provides the cryptographic helpers: a SHA-256 hex digest for the connection password, DPAPI
 * string protection bound to the current Windows user, and FileCrypto for storing received files
 * encrypted. Each encrypted file gets a fresh random AES-256 key and IV, and the key is
 * DPAPI-protected and written into the file header, so only the same user account can read the
 * file back. 평문바이트 accepts both encrypted and plain files and returns unmarked bytes unchanged.
 * DecryptToTempFile writes plaintext copies into a per-process temp folder that CleanupTemp
 * deletes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SmartSecurityChat
{
    // 접속 비밀번호 해시(SHA-256)와 현재 Windows 사용자 DPAPI 문자열 암호화
    public static class CryptoUtil
    {
        public static string Sha256Hex(string 텍스트)
        {
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                // Each hash byte becomes two lowercase hex digits, so the result is always 64
                // characters; a null input hashes the same as the empty string.
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(텍스트 ?? ""))) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static string EncryptString(string 평문)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(평문 ?? ""), null, DataProtectionScope.CurrentUser));
        }

        public static string DecryptString(string 암호문)
        {
            // Empty or null ciphertext maps to empty plaintext, so a 접속암호문 that was never set
            // decrypts without calling DPAPI.
            if (string.IsNullOrEmpty(암호문)) return "";
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(암호문), null, DataProtectionScope.CurrentUser));
        }
    }

    // ════════════════════════════════════════════════════════════════
    //  FileCrypto — 받은 파일 암호화 저장 (AES-256-CBC, 파일마다 새 키)
    //  포맷: "SSCENC1"(7) + 보호키길이(4) + DPAPI(현재 사용자)로 보호한 키 + iv(16) + 암호문
    // ════════════════════════════════════════════════════════════════
    public static class FileCrypto
    {
        private static readonly byte[] 머리 = Encoding.ASCII.GetBytes("SSCENC1");

        // 셸로 열 때 쓰는 복호화 사본 폴더 (프로세스별, 종료 시 CleanupTemp)
        private static readonly string 임시폴더 =
            Path.Combine(Path.GetTempPath(), "SmartSecurityChat_" + Process.GetCurrentProcess().Id);

        public static Stream CreateEncryptWriter(string path)
        {
            byte[] 키 = new byte[32], iv = new byte[16];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) { r.GetBytes(키); r.GetBytes(iv); }
            byte[] 보호키 = ProtectedData.Protect(키, null, DataProtectionScope.CurrentUser);
            FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
            fs.Write(머리, 0, 머리.Length);
            // The length prefix uses BitConverter, i.e. the machine's byte order, and 평문바이트 reads
            // it back the same way with ToInt32.
            fs.Write(BitConverter.GetBytes(보호키.Length), 0, 4);
            fs.Write(보호키, 0, 보호키.Length);
            fs.Write(iv, 0, iv.Length);
            // The returned CryptoStream wraps fs, so the caller must dispose it to flush the final
            // padded block and close the file.
            using (Aes aes = Aes.Create())
                return new CryptoStream(fs, aes.CreateEncryptor(키, iv), CryptoStreamMode.Write);
        }

        public static void EncryptBytesToFile(byte[] data, string path)
        {
            using (Stream s = CreateEncryptWriter(path)) s.Write(data, 0, data.Length);
        }

        public static bool IsEncrypted(string path)
        {
            byte[] 앞 = new byte[머리.Length];
            // A file shorter than the 7-byte header counts as unencrypted instead of failing.
            using (FileStream fs = File.OpenRead(path))
                if (fs.Read(앞, 0, 앞.Length) < 앞.Length) return false;
            return 머리일치(앞);
        }

        public static byte[] DecryptToBytes(string path)
        {
            return 평문바이트(File.ReadAllBytes(path));
        }

        // 암호 파일의 바이트 → 평문 (평문 파일이면 그대로)
        public static byte[] 평문바이트(byte[] fileBytes)
        {
            if (!머리일치(fileBytes)) return fileBytes;
            // Layout example: with a 300-byte protected key, the length sits at offsets 7..10, the
            // key at 11..310, the IV at 311..326, and the ciphertext runs from 327 to the end.
            int 위치 = 머리.Length;
            byte[] 보호키 = new byte[BitConverter.ToInt32(fileBytes, 위치)];
            위치 += 4;
            Buffer.BlockCopy(fileBytes, 위치, 보호키, 0, 보호키.Length);
            위치 += 보호키.Length;
            byte[] 키 = ProtectedData.Unprotect(보호키, null, DataProtectionScope.CurrentUser);
            byte[] iv = new byte[16];
            Buffer.BlockCopy(fileBytes, 위치, iv, 0, 16);
            위치 += 16;
            // TransformFinalBlock decrypts the whole remainder in one call and strips the padding,
            // so the entire file is held in memory.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform dec = aes.CreateDecryptor(키, iv))
                return dec.TransformFinalBlock(fileBytes, 위치, fileBytes.Length - 위치);
        }

        // 이관 복원: 평문을 이 계정 키로 다시 암호화해 쓴다
        public static void 평문복원(string path, byte[] plain)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            EncryptBytesToFile(plain, path);
        }

        public static string DecryptToTempFile(string path)
        {
            Directory.CreateDirectory(임시폴더);
            string 이름 = Path.GetFileName(path);
            // A trailing .enc is dropped so the copy opens by its real extension, e.g.
            // report.pdf.enc becomes report.pdf in the temp folder, overwriting any earlier copy
            // with that name.
            if (이름.EndsWith(".enc", StringComparison.OrdinalIgnoreCase)) 이름 = 이름.Substring(0, 이름.Length - ".enc".Length);
            string 대상 = Path.Combine(임시폴더, 이름);
            File.WriteAllBytes(대상, DecryptToBytes(path));
            return 대상;
        }

        public static void CleanupTemp()
        {
            try { if (Directory.Exists(임시폴더)) Directory.Delete(임시폴더, true); }
            catch (Exception ex) { AppLog.오류("", ex); }
        }

        private static bool 머리일치(byte[] b)
        {
            if (b == null || b.Length < 머리.Length) return false;
            for (int i = 0; i < 머리.Length; i++) if (b[i] != 머리[i]) return false;
            return true;
        }
    }
}
