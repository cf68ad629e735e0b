namespace OpenBve.Multiplayer
{
    /// <summary>Base of the commands this client handles, giving each access to its connection.</summary>
    internal abstract class ClientCommand : global::Multiplayer.Connection.CommandBase
    {
        /// <summary>
        /// Held here so each command reaches its own connection's data and action queue.
        /// </summary>
        protected Connection Connection;

        public ClientCommand(Connection connection) : base(connection)
        {
            Connection = connection;
        }
    }
}
