/*
 * Splits response entries into numbered packets of at most 50 entries, each carrying the request's
 * MessageId. The last packet is marked Final so the receiver can tell the reply is complete. An
 * empty entry list still yields one Final packet numbered 1.
 */
using System.Collections.Generic;
using WebAgent.Managers.Messages;

namespace WebAgent.Managers.MessageHandlers
{
    public class Packetizer
    {
        private const int ResponsePacketSize = 50;
        public static List<TMessage> BatchEntries<TMessage, TData, TEntries>(Message request, IEnumerable<TEntries> entries) 
            where TMessage : Message<TData>, new() 
            where TData : PacketResponseData<TEntries>, new()
        {
            IEnumerable<IEnumerable<TEntries>> batches = Batch(entries, ResponsePacketSize);
            List<TMessage> packets = new List<TMessage>();
            int packetCounter = 1;
            Message<TData> packet = null;
            foreach (var batch in batches)
            {
                // The nested initializer sets Packet on the Data object that the TMessage
                // constructor already created, so TMessage must initialize both Data and
                // Data.Entries. For 120 entries the batches hold 50, 50 and 20 entries and are
                // numbered 1, 2 and 3, and only packet 3 is marked Final.
                TMessage message = new TMessage {MessageId = request.MessageId, Data = {Packet = packetCounter++}};
                foreach (var entry in batch)
                    message.Data.Entries.Add(entry);
                packets.Add(message);
                packet = message;
            }
            
            if (packet != null)
            {
                packet.Data.Final = true;
            }
            else
            {
                //send a packet with no entries if there are no entries
                TMessage message = new TMessage { MessageId = request.MessageId, Data = { Packet = 1, Final = true } };
                packets.Add(message);
            }
            return packets;
        }

        /// <summary>
        /// Lazily yields consecutive chunks of batchSize items, followed by any shorter remainder.
        /// A fresh list is started after each yield, so chunks already handed out are never
        /// changed.
        /// </summary>
        private static IEnumerable<IEnumerable<T>> Batch<T>(IEnumerable<T> collection, int batchSize)
        {
            List<T> nextbatch = new List<T>(batchSize);
            foreach (T item in collection)
            {
                nextbatch.Add(item);
                if (nextbatch.Count == batchSize)
                {
                    yield return nextbatch;
                    nextbatch = new List<T>(batchSize);
                }
            }
            if (nextbatch.Count > 0)
                yield return nextbatch;
        }
    }
}
