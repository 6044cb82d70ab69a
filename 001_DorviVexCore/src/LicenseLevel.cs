using System.Security.Cryptography;

namespace DorviVex.Core
{
    /// <summary>Ordered tiers, lowest → highest. Comparisons use this order.</summary>
    public enum LicenseLevel { Free, Trial, Solo, Pro, Unlimited, Full }
}
