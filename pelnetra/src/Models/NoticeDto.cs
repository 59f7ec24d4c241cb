/*
 * Plain notice record; CreatedAt stays a string and is not parsed here.
 */
namespace pelnetra.Models
{
    public class NoticeDto
    {
        public long Id { get; set; }
        public string Subject { get; set; } = "";
        public string Content { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public bool IsNew { get; set; }
    }
}
