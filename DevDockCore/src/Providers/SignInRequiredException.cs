/*
 * Raised when a Microsoft account has no usable sign-in, so the user has to reconnect it.
 */
namespace DevDock.Core.Providers;

/// <summary>The account must be signed in again before its mail and calendar can be read.</summary>
public sealed class SignInRequiredException : Exception
{
    public SignInRequiredException(Exception? inner = null)
        : base("Sign-in required: reconnect this account on the Accounts page.", inner)
    {
    }
}
