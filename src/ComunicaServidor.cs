/*
 * Sends commands to the hubs and receives the UDP messages they send back. A command is built as a
 * ComandoRede by ComandoTCP or ComandoUDP, usually with text from PreparaComando, and then passed
 * to EnviaComando. A TCP send writes the text, closes its sending side, and reads until the hub
 * closes the connection, storing that reply in recebido. A UDP send goes to one hub or to the
 * broadcast address. IniciaRecebimento loops on its own thread, passing each datagram to the
 * function set by CadastraFuncaoRecebimento, until Finaliza closes the socket.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ConcentradorManager
{
    /// <summary>
    /// Talks to the hubs: one TCP connection per command on PortaServidor, UDP broadcasts to the
    /// same port, and a receive loop for the UDP messages that come back on PortaRecebimento.
    /// </summary>
    public class ComunicaServidor
    {
        public const int PortaServidor = 6060;
        public const int PortaRecebimento = 6061;
        /// <summary>
        /// Milliseconds; limits the TCP connect wait and each blocking send or read on the stream.
        /// </summary>
        private const int TempoLimite = 5000;

        /// <summary>
        /// Static, so every instance shares one counter; Interlocked.Increment gives each prepared
        /// command its own number, starting at 1.
        /// </summary>
        private static int sequencia = 0;
        private Func<ComandoRede, int> funcaoRecebimento;
        private UdpClient recebimento;

        /// <summary>
        /// 255.255.255.255, or the address in CONCENTRADOR_BROADCAST when it is set.
        /// </summary>
        public static IPAddress EnderecoBroadcast(String padrao)
        {
            String endereco = Environment.GetEnvironmentVariable("CONCENTRADOR_BROADCAST");
            return IPAddress.Parse(String.IsNullOrEmpty(endereco) ? padrao : endereco);
        }

        public ComandoRede ComandoTCP(UInt32 ip, String dados)
        {
            return new ComandoRede { destino = ip, dados = dados, tcp = true };
        }

        public ComandoRede ComandoUDP(UInt32 ip, String dados)
        {
            return new ComandoRede { destino = ip, dados = dados, tcp = false };
        }

        public String PreparaComando(UInt32 ip, int comando, String dados)
        {
            // For example, with sequencia at 2, PreparaComando(167772161, 5, "x") returns
            // "C|167772161|3|6061|1|5|0|x", which tells the hub to reply on port 6061.
            int numero = Interlocked.Increment(ref sequencia);
            return "C|" + ip + "|" + numero + "|" + PortaRecebimento + "|1|" + comando + "|0|" + dados;
        }

        /// <summary>
        /// Sends the command and, by TCP, keeps the reply in recebido. Returns 1 when it was sent
        /// and 0 on any failure, without throwing.
        /// </summary>
        public int EnviaComando(Object comando)
        {
            ComandoRede comandoEnviar = (ComandoRede)comando;
            byte[] dados = Encoding.UTF8.GetBytes(comandoEnviar.dados);
            try
            {
                if (comandoEnviar.tcp)
                {
                    using (TcpClient cliente = new TcpClient())
                    {
                        // If the connect does not finish within TempoLimite, the method returns 0;
                        // a refused connect makes Wait throw, and the catch below turns that into
                        // 0.
                        if (!cliente.ConnectAsync(new IPAddress(comandoEnviar.destino), PortaServidor).Wait(TempoLimite))
                        {
                            return 0;
                        }
                        cliente.ReceiveTimeout = TempoLimite;
                        cliente.SendTimeout = TempoLimite;
                        NetworkStream fluxo = cliente.GetStream();
                        fluxo.Write(dados, 0, dados.Length);
                        // Closing the send side marks the end of the command; CopyTo then reads
                        // until the hub closes its side. A reply slower than TempoLimite makes the
                        // read throw, so recebido stays unset.
                        cliente.Client.Shutdown(SocketShutdown.Send);
                        MemoryStream resposta = new MemoryStream();
                        fluxo.CopyTo(resposta);
                        comandoEnviar.recebido = Encoding.UTF8.GetString(resposta.ToArray());
                    }
                }
                else
                {
                    // UInt32.MaxValue selects the broadcast address, which CONCENTRADOR_BROADCAST
                    // can override.
                    IPAddress destino = comandoEnviar.destino == UInt32.MaxValue
                        ? EnderecoBroadcast("255.255.255.255")
                        : new IPAddress(comandoEnviar.destino);
                    using (UdpClient cliente = new UdpClient())
                    {
                        cliente.EnableBroadcast = true;
                        cliente.Send(dados, dados.Length, new IPEndPoint(destino, PortaServidor));
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
            return 1;
        }

        public void CadastraFuncaoRecebimento(Func<ComandoRede, int> funcao)
        {
            funcaoRecebimento = funcao;
        }

        /// <summary>
        /// The body of the receive thread: hands every datagram to the registered function until
        /// Finaliza closes the socket.
        /// </summary>
        public void IniciaRecebimento()
        {
            try
            {
                // If the port cannot be bound, the exception ends the method quietly and nothing
                // is received.
                recebimento = new UdpClient(new IPEndPoint(IPAddress.Any, PortaRecebimento));
                while (true)
                {
                    IPEndPoint origem = new IPEndPoint(IPAddress.Any, 0);
                    byte[] dados = recebimento.Receive(ref origem);
                    // destino 0 marks this as an incoming message rather than one to send.
                    ComandoRede comando = new ComandoRede { destino = 0, recebido = Encoding.UTF8.GetString(dados) };
                    if (funcaoRecebimento != null)
                    {
                        funcaoRecebimento(comando);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Closing the socket makes the blocked Receive throw, which ends the loop in
        /// IniciaRecebimento; before that loop has created the socket, this call does nothing.
        /// </summary>
        public void Finaliza()
        {
            if (recebimento != null)
            {
                recebimento.Close();
            }
        }
    }
}
