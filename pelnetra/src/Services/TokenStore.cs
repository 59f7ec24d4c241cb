/*
 * Keeps a single 64-character lowercase hex token on disk, encrypted with Windows DPAPI for the
 * current user. Save encrypts and writes the file, Load decrypts, trims and validates it, and
 * Clear deletes it. Every failure is logged by exception type only and swallowed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using pelnetra.Infrastructure;

namespace pelnetra.Services
{
    /// <summary>
    /// API 토큰을 DPAPI(Windows 로그인 계정 귀속)로 암호화해 로컬에만 저장한다.
    /// 저장 위치: %APPDATA%\pelnetra\token.dat
    /// </summary>
    public static class TokenStore
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy bytes; changing them makes every saved
        /// token unreadable, and Load then returns empty.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("pelnetra.token.v1");

        /// <summary>
        /// Recomputed on each access from the roaming AppData folder.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "pelnetra", "token.dat");

        /// <summary>저장된 토큰을 읽는다. 파일 없음/손상/형식 오류면 "" 반환.</summary>
        public static string Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                    return "";

                byte[] protectedBytes = File.ReadAllBytes(FilePath);
                byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                // Trimming drops surrounding whitespace, such as a trailing newline, before the
                // format check.
                string token = Encoding.UTF8.GetString(plainBytes).Trim();

                // A readable but malformed token, for example one with uppercase letters, is
                // treated like a missing one.
                return IsWellFormed(token) ? token : "";
            }
            catch (Exception ex)
            {
                // 복호화 실패(다른 계정/손상) — 옛 설정 파일의 토큰으로 폴백하지 않는다
                LogHelper.Log($"[TokenStore] 토큰을 읽지 못함(다시 로그인 필요): {ex.GetType().Name}");
                return "";
            }
        }

        /// <summary>토큰을 암호화해 저장한다.</summary>
        public static void Save(string token)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                // No format check here; a malformed token is still saved, but Load returns empty
                // for it.
                byte[] plainBytes = Encoding.UTF8.GetBytes(token);
                byte[] protectedBytes = ProtectedData.Protect(plainBytes, Entropy, DataProtectionScope.CurrentUser);
                // Overwrites any previous token.
                File.WriteAllBytes(FilePath, protectedBytes);
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[TokenStore] 토큰 저장 실패: {ex.GetType().Name}");
            }
        }

        /// <summary>토큰 파일을 삭제한다(로그아웃 시).</summary>
        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                    File.Delete(FilePath);
            }
            catch (Exception ex)
            {
                LogHelper.Log($"[TokenStore] 토큰 파일 삭제 실패: {ex.GetType().Name}");
            }
        }

        /// <summary>토큰 형식: 64자 소문자 hex.</summary>
        public static bool IsWellFormed(string token)
        {
            // Example: 64 characters drawn from 0-9 and a-f pass; 63 characters, null, or any 'A'
            // fails.
            if (token == null || token.Length != 64) return false;
            foreach (char c in token)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }
}
