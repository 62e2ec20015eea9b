/*
 * Lists the mail provider kinds and the categories of mail failure.
 */
namespace ZenviTix.Core;

public enum ProviderKind { Google, Microsoft }

public enum MailFailure
{
    Reconnect,
    Consent,
    Offline,
    RateLimited,
    Configuration,
    Unknown
}
