/*
 * Distinguishes ordinary outbound SMS jobs from follow-up jobs by priority.
 */
namespace CallAgent.Core.Enums;

public enum OutboundSmsJobPriority
{
    Normal,
    FollowUp
}
