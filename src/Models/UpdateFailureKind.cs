namespace BrasaRio.Models
{
    /// <summary>Why a file did not make it through an update pass.</summary>
    public enum UpdateFailureKind
    {
        HashMismatch,
        NotFound,
        Network,
        Local,
        HeldBack,
    }
}
