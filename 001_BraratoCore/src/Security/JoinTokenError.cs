/*
 * Outcomes of checking a join token: None (zero) means accepted, and AlreadyUsed equals
 * NonceReused.
 */
namespace Brarato.Core.Security;

public enum JoinTokenError
{
    None = 0,
    Malformed,
    BadSignature,
    Expired,
    WrongRaid,
    NonceReused,
    AlreadyUsed = NonceReused,
}
