/*
 * Contract for dialing, answering and hanging up a voice call, with events reporting incoming
 * callers and call state changes.
 */
using CallAgent.Core.Models;
using System;
using System.Threading.Tasks;

namespace CallAgent.Core.Interfaces
{
    public interface ICallService
    {
        Task DialAsync(string phoneNumber);
        Task HangupAsync();
        Task AnswerAsync();
        event Action<string> OnIncomingCall;
        event Action<CallState> OnCallStateChanged;
    }
}
