using System.Collections.Generic;

namespace BrasaRio.Models
{
    /// <summary>The server's manifest.json: the published version, the URL the files are
    /// downloaded from, and the file list.</summary>
    public class UpdateManifest
    {
        [System.Text.Json.Serialization.JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("base_url")]
        public string BaseUrl { get; set; } = "";

        [System.Text.Json.Serialization.JsonPropertyName("files")]
        public List<FileEntry> Files { get; set; } = new();
    }
}
