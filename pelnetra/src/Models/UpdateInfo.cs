/*
 * Manifest that UpdateService deserializes; it is ignored when Version or SetupUrl is blank.
 */
namespace pelnetra.Models
{
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Message { get; set; } = "";
        public string SetupUrl { get; set; } = "";
    }
}
