/*
 * Base for packet handlers: each subclass is built around one connection and handles an incoming
 * packet in Invoke.
 */
using Multiplayer.Data;

namespace Multiplayer.Connection
{
    public abstract class CommandBase
    {
        protected ConnectionBase Connection;

        public abstract void Invoke(Packet packet);

        public CommandBase(ConnectionBase connection)
        {
            this.Connection = connection;
        }
    }
}
