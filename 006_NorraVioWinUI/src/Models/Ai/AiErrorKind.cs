/*
 * AI failure kinds. None is the zero value, so a default value reads as None; the other members
 * separate failures by cause.
 */
namespace NorraVio.WinUI.Models.Ai;

public enum AiErrorKind
{
    None,
    Unknown,
    Canceled,
    UserStopped,
    Timeout,
    ServerNotReachable,
    ProviderNotConfigured,
    ProviderRequestFailed,
    ProviderCapabilityUnsupported,
    AuthFailed,
    ModelNotFound,
    ModelNotAvailable,
    TokenLimitExceeded,
    InvalidResponse,
    SafetyBlocked,
    Backend,
    ControlledLlamaCppVisionServerCrash
}
