/*
 * Sender contract: Send delivers a socket command to one machine and reports a SendResult.
 * IsSupported tells whether the sender handles that command for that machine.
 */
using BrivaVo.Common;

using System.Threading.Tasks;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public enum SendResult
    {
        NO_ERROR,
        OFFLINE,
        NO_RESPONSE,
        COMMAND_ERROR,
    }

    public interface ISender
    {
        Task<SendResult> Send(string machineid, SocketCommand command);
        bool IsSupported(string machineid, SocketCommand command);
    }
}
