/*
 * Sends one SSDP M-SEARCH over UDP and collects the distinct hosts named in the LOCATION headers
 * of the replies. Initialize must run first to set the search target, the wait and the
 * destination. FindDevices clears earlier results, sends the search and reads replies until the
 * wait runs out. Devices then returns an array of the hosts found.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ConcentradorManager
{
    /// <summary>
    /// Finds devices by SSDP: one M-SEARCH, then the hosts of the LOCATION URLs that answer.
    /// </summary>
    public class UPnPDevDiscovery
    {
        private const int PortaSSDP = 1900;

        private String tipoDispositivo;
        private int tempoEspera;
        private IPAddress endereco;
        private List<String> dispositivos = new List<String>();

        /// <summary>
        /// Null and 0 take the defaults: ssdp:all, one second, 239.255.255.250 (or
        /// CONCENTRADOR_BROADCAST when set).
        /// </summary>
        public void Initialize(String n_tipoDispositivo, int n_tempoEspera, String n_endereco)
        {
            tipoDispositivo = n_tipoDispositivo ?? "ssdp:all";
            // The same number is the MX sent in the search and the seconds the reader waits for
            // replies.
            tempoEspera = n_tempoEspera > 0 ? n_tempoEspera : 1;
            endereco = n_endereco != null ? IPAddress.Parse(n_endereco) : ComunicaServidor.EnderecoBroadcast("239.255.255.250");
        }

        public void FindDevices()
        {
            dispositivos.Clear();
            String busca = "M-SEARCH * HTTP/1.1\r\n" +
                "HOST: " + endereco + ":" + PortaSSDP + "\r\n" +
                "MAN: \"ssdp:discover\"\r\n" +
                "MX: " + tempoEspera + "\r\n" +
                "ST: " + tipoDispositivo + "\r\n\r\n";
            byte[] dados = Encoding.ASCII.GetBytes(busca);

            // A search that cannot be sent, or that times out, just finds what came in until then.
            try
            {
                using (UdpClient cliente = new UdpClient())
                {
                    cliente.EnableBroadcast = true;
                    cliente.Send(dados, dados.Length, new IPEndPoint(endereco, PortaSSDP));

                    DateTime fim = DateTime.Now.AddSeconds(tempoEspera);
                    while (DateTime.Now < fim)
                    {
                        // The timeout shrinks to what is left of the window, with at least 1 ms
                        // because 0 would mean waiting forever. For example, 300 ms left gives a
                        // 300 ms timeout. When it expires, Receive throws SocketException, which
                        // ends the loop.
                        cliente.Client.ReceiveTimeout = Math.Max(1, (int)(fim - DateTime.Now).TotalMilliseconds);
                        IPEndPoint origem = new IPEndPoint(IPAddress.Any, 0);
                        AnotaResposta(Encoding.ASCII.GetString(cliente.Receive(ref origem)));
                    }
                }
            }
            catch (SocketException)
            {
            }
        }

        private void AnotaResposta(String resposta)
        {
            foreach (String linha in resposta.Split('\n'))
            {
                Uri local;
                // Substring(9) skips "LOCATION:". Hosts are deduplicated, so two devices at one
                // address count once.
                if (linha.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase) &&
                    Uri.TryCreate(linha.Substring(9).Trim(), UriKind.Absolute, out local) &&
                    !dispositivos.Contains(local.Host))
                {
                    dispositivos.Add(local.Host);
                }
            }
        }

        public String[] Devices()
        {
            return dispositivos.ToArray();
        }
    }
}
