/*
 * Sends an SMS, reads the module's stored messages and deletes one by its module index. Incoming
 * messages raise an event carrying an int and two strings.
 */
using CallAgent.Core.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CallAgent.Core.Interfaces
{
    public interface ISmsService
    {
        Task SendSmsAsync(string phoneNumber, string message);
        Task<List<SmsMessage>> GetMessagesAsync();
        Task<bool> DeleteMessageFromModuleAsync(int index);
        event Action<int, string, string> OnSmsReceived;
    }
}
