namespace CallAgent.Core.Enums;

/// <summary>Controls how the application responds to an incoming call.</summary>
public enum IncomingCallMode
{
    /// <summary>The operator must manually accept or reject the call.</summary>
    Manual = 0,

    /// <summary>All incoming calls are immediately rejected.</summary>
    AutoReject = 1,

    /// <summary>Incoming calls are automatically answered and the bulk audio is played.</summary>
    AutoAnswerWithBulkAudio = 2,
}
