/*
 * Lists the lifecycle states of one queued outbound SMS job.
 */
namespace CallAgent.Core.Enums;

public enum OutboundSmsJobStatus
{
    Pending,
    Running,
    Succeeded,
    Failed,
    DeliveryUncertain,
    Cancelled
}
