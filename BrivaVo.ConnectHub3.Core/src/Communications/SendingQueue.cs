/*
 * One send queue per machine. The enqueue function a printer model gets accepts a command only
 * when some sender supports it and queues it with the first such sender; the machine's worker
 * then sends its commands one at a time, in order, and reports every SendResult. A sender that
 * throws counts as COMMAND_ERROR.
 */
using BrivaVo.Common;
using BrivaVo.ConnectHub3.Core.Utility;
using System.Threading.Channels;

namespace BrivaVo.ConnectHub3.Core.Communications
{
    public class SendingQueue
    {
        private readonly IReadOnlyList<ISender> _senders;
        private readonly Action<string, SendResult> _setSendResult;
        private readonly Dictionary<string, Channel<(ISender, SocketCommand)>> _queues = new();

        public SendingQueue(IReadOnlyList<ISender> senders, Action<string, SendResult> setSendResult)
        {
            _senders = senders;
            _setSendResult = setSendResult;
        }

        public Func<SocketCommand, bool> GetEnqueueFunction(string machineid)
        {
            Channel<(ISender, SocketCommand)>? queue;
            lock (_queues)
            {
                if (!_queues.TryGetValue(machineid, out queue))
                {
                    queue = Channel.CreateUnbounded<(ISender, SocketCommand)>(new UnboundedChannelOptions { SingleReader = true });
                    _queues[machineid] = queue;
                    var reader = queue.Reader;
                    Task.Run(() => Work(machineid, reader));
                }
            }
            var writer = queue.Writer;
            return command => command != null && _senders.FirstOrDefault(s => s.IsSupported(machineid, command)) is ISender sender && writer.TryWrite((sender, command));
        }

        private async Task Work(string machineid, ChannelReader<(ISender, SocketCommand)> reader)
        {
            await foreach (var (sender, command) in reader.ReadAllAsync())
            {
                SendResult result;
                try
                {
                    result = await sender.Send(machineid, command);
                }
                catch (Exception e)
                {
                    Log.logger.Error($"Send failed. Machineid : {machineid}, Protocol : {command.protcol}, {e.Message}");
                    result = SendResult.COMMAND_ERROR;
                }
                try
                {
                    _setSendResult(machineid, result);
                }
                catch (Exception e)
                {
                    Log.logger.Error($"SetSendResult failed. Machineid : {machineid}, {e.Message}");
                }
            }
        }
    }
}
