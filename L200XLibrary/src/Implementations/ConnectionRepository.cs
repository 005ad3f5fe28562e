using L200XLibrary.Interfaces;
using System.Collections.Generic;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Provides a collection to store connections
    /// </summary>
    public class ConnectionRepository : IConnectionRepository
    {
        /// <summary>
        /// Connections are kept only in this in-memory list and are addressed by position. Removing
        /// one shifts the index of every connection after it.
        /// </summary>
        private List<IInstrumentConnection> connections = new List<IInstrumentConnection>();

        /// <summary>
        /// Adds a new InstrumentConnection to the repository
        /// </summary>
        public void Add()
        {
            //This could be a dependency injection point to switch out IInstrumentConnection implementations
            connections.Add(new SerialPortConnection());
        }

        /// <summary>
        /// Removes an instrument connection from the repository
        /// </summary>
        /// <param name="index"></param>
        public void Remove(int index)
        {
            // The connection is removed from the list without being closed or disposed.
            connections.RemoveAt(index);
        }

        /// <summary>
        /// Gets the instrument connection at the provided index from the repository
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public IInstrumentConnection Get(int index)
        {
            return connections[index];
        }

    }
}
