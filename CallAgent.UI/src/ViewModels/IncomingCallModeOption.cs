/*
 * Pairs an incoming-call mode with display text for selection lists.
 */
using CallAgent.Core.Enums;

namespace CallAgent.UI.ViewModels;

public sealed record IncomingCallModeOption(
    IncomingCallMode Value,
    string Title,
    string Description);
