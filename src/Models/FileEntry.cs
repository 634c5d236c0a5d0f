namespace BrasaRio.Models
{
    /// <summary>One file of the manifest: its path in the game folder, its SHA-256 and its size.</summary>
    public class FileEntry
    {
        [System.Text.Json.Serialization.JsonPropertyName("path")]
        public string Path { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("sha256")]
        public string Sha256 { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("size")]
        public long Size { get; set; }
    }
}
