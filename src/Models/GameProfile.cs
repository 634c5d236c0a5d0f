using System;

namespace BrasaRio.Models
{
    /// <summary>A player profile; its login and password are kept encrypted.</summary>
    public class GameProfile
    {
        public string Id { get; set; } = Guid.NewGuid().ToString();
        public string Name { get; set; } = "";
        public string EncryptedLogin { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
    }
}
