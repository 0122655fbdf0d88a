/*
 * Pulls messages from the module, returns a count, and raises OnSmsStored with each stored
 * message.
 */
using CallAgent.Core.Models;
using System;
using System.Threading.Tasks;

namespace CallAgent.Core.Interfaces
{
    public interface ISmsStorageService
    {
        event Action<SmsMessage> OnSmsStored;
        Task<int> ReceiveMessagesFromModuleAsync();
    }
}
