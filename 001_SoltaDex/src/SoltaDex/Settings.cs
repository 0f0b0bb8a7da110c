/*
 * Holds the launcher's links, server IP and port as settable properties, where the strings default
 * to empty rather than null and Port defaults to zero.
 */
namespace SoltaDex
{
    // Настройки лаунчера из settings.json
    // Launcher settings from settings.json
    public class Settings
    {
        public string LinkSite { get; set; } = "";
        public string LinkForum { get; set; } = "";
        public string LinkDonate { get; set; } = "";
        public string LinkVk { get; set; } = "";
        public string LinkDs { get; set; } = "";
        public string LinkYt { get; set; } = "";
        public string Ip { get; set; } = "";
        public int Port { get; set; }
    }
}
