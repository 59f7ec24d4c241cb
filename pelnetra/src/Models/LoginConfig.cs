/*
 * Plain login and shop details, defaulting to empty strings, with no change notification.
 */
namespace pelnetra.Models
{
    public class LoginConfig
    {
        public string Username { get; set; } = "";
        // token은 로컬 JSON에 저장하지 않음 — DPAPI 암호화 파일(%APPDATA%\pelnetra\token.dat)
        // (예전 버전이 남긴 "token" 필드는 DeserializeObject가 무시함)
        public string ShopId { get; set; } = "";
        public string ShopName { get; set; } = "";
        public string ShopSub { get; set; } = "";
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool IsAutoLogin { get; set; }
    }
}
