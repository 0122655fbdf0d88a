/*
 * Lists the states of one recipient within a bulk SMS campaign.
 */
namespace CallAgent.Core.Enums;

public enum BulkSmsRecipientStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    DeliveryUncertain,
    Cancelled
}
