namespace BrasaRio.Models
{
    /// <summary>What launcher_settings.json holds.</summary>
    public class LauncherSettings
    {
        /// <summary>The game folder.</summary>
        public string ClientDirectory { get; set; } = "";
        /// <summary>The distribution hosts to use in place of the built-in ones.</summary>
        public string[]? DistHosts { get; set; }
        public string? DiagEndpoint { get; set; }
        public string? DiagToken { get; set; }
    }
}
