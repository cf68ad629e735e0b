using Multiplayer.Data;
using Multiplayer.Data.Binary;

namespace Multiplayer.Account
{
    public static class JoinPacketSanitizer
    {
        public static void StripInbound(Packet packet)
        {
            if (packet == null || packet.Data == null)
                return;
            packet.Data.Remove(PayloadId.AccountOverrideData);
            packet.Data.Remove(PayloadId.JoinHandoffData);
            packet.Data.Remove(PayloadId.SessionStatusData);
            // A ClientConnected packet keeps its session reference and join ticket so they can be read later.
            if (packet.Type != PacketType.CLIENT_CONNECTED)
            {
                packet.Data.Remove(PayloadId.SessionReferenceData);
                packet.Data.Remove(PayloadId.JoinTicket);
            }
        }

        /// <summary>Remove and decode the join ticket, if there is one. An undecodable ticket yields an empty one.</summary>
        public static JoinTicketData TakeTicket(Packet packet)
        {
            if (packet == null || packet.Data == null)
                return null;
            if (!packet.Data.TryGetValue(PayloadId.JoinTicket, out byte[] raw))
                return null;
            packet.Data.Remove(PayloadId.JoinTicket);
            JoinTicketData ticket = null;
            try { ticket = PayloadRegistry.Decode<JoinTicketData>(raw); }
            catch (System.Exception) { }
            return ticket ?? new JoinTicketData();
        }

        /// <summary>
        /// Build the announcement sent to a connected operator: the inbound join packet as the base, minus its ticket and server-only sections,
        /// with the server and operator sections added, and the account section when an account is given.
        /// </summary>
        /// <param name="received"></param>
        /// <param name="server"></param>
        /// <param name="op"></param>
        /// <param name="accountId"></param>
        /// <returns></returns>
        public static Packet OperatorAnnouncement(Packet received, ClientData server, OperatorData op, int accountId)
        {
            if (server == null)
                throw new System.ArgumentNullException("server");
            if (op == null)
                throw new System.ArgumentNullException("op");

            Packet packet = CopyWithoutServerSections(received);
            packet.Type = PacketType.CLIENT_CONNECTED;

            PacketBuilder builder = PacketBuilder.Init(packet)
                .AddData(server)
                .AddData(op);
            if (accountId > 0)
                builder.AddData(new PlayerAccountData { AccountId = accountId, UserName = op.UserName });
            return builder.Build();
        }

        /// <summary>
        /// Build the announcement forwarded to the dispatcher: the connecting player's join packet with the given server section,
        /// minus its ticket, server-only sections and the session reference it carried.
        /// </summary>
        public static Packet DispatcherAnnouncement(Packet received, ClientData server)
        {
            if (server == null)
                throw new System.ArgumentNullException("server");

            Packet packet = CopyWithoutServerSections(received);
            packet.Type = PacketType.CLIENT_CONNECTED;
            packet.Data.Remove(PayloadId.SessionReferenceData);
            return PacketBuilder.Init(packet).AddData(server).Build();
        }

        /// <summary>
        /// Return a copy of the packet with its sender stamped as given.
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="sender"></param>
        public static Packet StampSender(Packet packet, ClientData sender)
        {
            if (sender == null)
                throw new System.ArgumentNullException("sender");
            if (packet == null)
                return null;

            return PacketBuilder.Init(Copy(packet)).AddData(sender).Build();
        }

        public static Packet Replacing(Packet packet, object section)
        {
            if (section == null)
                throw new System.ArgumentNullException("section");
            if (packet == null)
                return null;
            return PacketBuilder.Init(Copy(packet)).AddData(section).Build();
        }

        private static Packet Copy(Packet packet)
        {
            return new Packet
            {
                Type = packet.Type,
                Data = packet.Data == null
                    ? new System.Collections.Generic.Dictionary<PayloadId, byte[]>()
                    : new System.Collections.Generic.Dictionary<PayloadId, byte[]>(packet.Data)
            };
        }

        private static Packet CopyWithoutServerSections(Packet received)
        {
            Packet packet;
            if (received != null)
                packet = Copy(received);
            else
            {
                packet = new Packet();
                packet.Data = new System.Collections.Generic.Dictionary<PayloadId, byte[]>();
            }
            packet.Data.Remove(PayloadId.JoinTicket);
            packet.Data.Remove(PayloadId.AccountOverrideData);
            packet.Data.Remove(PayloadId.JoinHandoffData);
            packet.Data.Remove(PayloadId.SessionStatusData);
            return packet;
        }
    }
}
