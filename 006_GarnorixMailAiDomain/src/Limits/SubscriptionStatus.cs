/*
 * States of a subscription; EnumCodes.ToCode maps PastDue to "past_due".
 */
namespace Garnorix.MailAi.Domain.Limits;

public enum SubscriptionStatus
{
    Trial,
    Active,
    PastDue,
    Paused,
    Canceled,
    Expired,
    Refunded,
}
