using System;

namespace ConcentradorManager
{
    /// <summary>
    /// One command for a hub: where it goes, the text to send, how, and the reply that came back.
    /// </summary>
    public class ComandoRede
    {
        /// <summary>
        /// The hub's address as the decimal UInt32 of Servidor.ip; UInt32.MaxValue is a broadcast
        /// and 0 a message that came in on the receive thread.
        /// </summary>
        public UInt32 destino;
        public String dados;
        public bool tcp;
        public String recebido;
    }
}
