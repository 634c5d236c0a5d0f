using System.Collections.Generic;

namespace BrasaRio.Models
{
    /// <summary>What profiles.json holds: the profiles and the id of the active one.</summary>
    public class ProfileStore
    {
        public List<GameProfile> Profiles { get; set; } = new();
        public string? ActiveProfileId { get; set; }
    }
}
