namespace SolvaDor.Client.Core;

/// <summary>What <see cref="IpVerification"/> concludes about traffic leaving through home.</summary>
public enum VerificationOutcome
{
    /// <summary>Traffic through the tunnel exits from the home's IP.</summary>
    Verified,

    /// <summary>The evidence does not decide either way.</summary>
    Inconclusive,

    /// <summary>The tunnel is not working, or traffic exits somewhere other than home.</summary>
    Unprotected,
}
