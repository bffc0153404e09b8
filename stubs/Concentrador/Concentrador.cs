// Stand-in for a SAT hub server (concentrador) and its SAT devices, for runs and tests on this
// machine only; it is not a real hub. It speaks the protocol of ../../../shared/PROTOCOLO.md:
// TCP and UDP on 6060, SSDP on 1900. One SAT per subfolder of <folder>, named by its serial and
// holding that SAT's CF-e files. Configuration, log and the files it is sent live in memory.
// Start: Concentrador.exe <address> <name> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Concentrador
{
    const int Porta = 6060;
    const int PortaSSDP = 1900;
    const String Versao = "02.00";
    const String Todos = "4294967295";

    IPAddress endereco;
    String ip;
    String pasta;
    DateTime inicio = DateTime.Now;
    int respondidos;
    Dictionary<String, String> configuracao = new Dictionary<String, String>();
    Dictionary<String, byte[]> arquivos = new Dictionary<String, byte[]>();
    StringBuilder log = new StringBuilder();
    object trava = new object();

    static void Main(String[] args)
    {
        new Concentrador(args[0], args[1], args[2]).Executa();
    }

    Concentrador(String n_endereco, String nome, String n_pasta)
    {
        endereco = IPAddress.Parse(n_endereco);
        ip = ((UInt32)endereco.Address).ToString();
        pasta = n_pasta;
        configuracao["nome"] = nome;
        configuracao["codigoAtivacao"] = "";
    }

    void Executa()
    {
        new Thread(() => EscutaUDP(Porta)) { IsBackground = true }.Start();
        new Thread(() => EscutaUDP(PortaSSDP)) { IsBackground = true }.Start();
        TcpListener servidor = new TcpListener(endereco, Porta);
        servidor.Start();
        Console.WriteLine("Concentrador " + configuracao["nome"] + " em " + endereco + ":" + Porta);
        while (true)
        {
            TcpClient cliente = servidor.AcceptTcpClient();
            ThreadPool.QueueUserWorkItem(delegate { AtendeTCP(cliente); });
        }
    }

    void AtendeTCP(TcpClient cliente)
    {
        using (cliente)
        {
            NetworkStream fluxo = cliente.GetStream();
            MemoryStream pedido = new MemoryStream();
            fluxo.CopyTo(pedido);
            IPAddress remetente = ((IPEndPoint)cliente.Client.RemoteEndPoint).Address;
            byte[] resposta = Encoding.UTF8.GetBytes(Trata(Encoding.UTF8.GetString(pedido.ToArray()), remetente, false) ?? "");
            fluxo.Write(resposta, 0, resposta.Length);
        }
    }

    void EscutaUDP(int porta)
    {
        UdpClient socket = new UdpClient();
        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, porta));
        while (true)
        {
            IPEndPoint origem = new IPEndPoint(IPAddress.Any, 0);
            String texto = Encoding.UTF8.GetString(socket.Receive(ref origem));
            if (texto.StartsWith("M-SEARCH"))
            {
                String st = texto.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("ST:", StringComparison.OrdinalIgnoreCase))
                    .Select(l => l.Substring(3).Trim()).FirstOrDefault() ?? "ssdp:all";
                Envia("HTTP/1.1 200 OK\r\nLOCATION: http://" + endereco + ":" + Porta + "/\r\nST: " + st +
                    "\r\nUSN: uuid:concentrador-" + ip + "::" + st + "\r\n\r\n", origem);
            }
            else
            {
                String resposta = Trata(texto, origem.Address, true);
                if (!String.IsNullOrEmpty(resposta) && texto.StartsWith("C|"))
                {
                    Envia(resposta, new IPEndPoint(origem.Address, Int32.Parse(texto.Split('|')[3])));
                }
            }
        }
    }

    static void Envia(String texto, IPEndPoint destino)
    {
        byte[] dados = Encoding.UTF8.GetBytes(texto);
        using (UdpClient cliente = new UdpClient())
        {
            cliente.Send(dados, dados.Length, destino);
        }
    }

    void Anota(String texto)
    {
        log.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto);
    }

    /// <summary>
    /// Handles one request and gives the reply that goes back in place (null or "" for none).
    /// </summary>
    String Trata(String texto, IPAddress remetente, bool udp)
    {
        lock (trava)
        {
            String[] campos = texto.Split('|');
            if (campos[0] == "12" && campos.Length >= 3)
            {
                Anota("12 log pedido pela sessão " + campos[1]);
                respondidos++;
                return campos[1] + "|15000|Transferência completa|||" + Convert.ToBase64String(Encoding.UTF8.GetBytes(log.ToString()));
            }
            if (campos[0] == "sat" && campos.Length >= 4)
            {
                respondidos++;
                return ComandoSAT(campos);
            }
            if (campos[0] != "C" || campos.Length < 7 || (campos[1] != ip && campos[1] != Todos))
            {
                return null;
            }
            respondidos++;
            String[] pedido = texto.Split(new[] { '|' }, 8);
            String dados = pedido.Length > 7 ? pedido[7] : "";
            return Comando(Int32.Parse(pedido[5]), dados, pedido[2], Int32.Parse(pedido[3]), remetente, udp);
        }
    }

    String ComandoSAT(String[] campos)
    {
        String serial = campos[1];
        if (!Directory.Exists(Path.Combine(pasta, Path.GetFileName(serial))))
        {
            Anota("sat " + serial + ": equipamento desconhecido");
            return "";
        }
        String resposta = campos[2] == "5"
            ? campos[3] + "|08000|SAT em operação||"
            : campos[3] + "|08099|Função não suportada||";
        Anota("sat " + serial + " função " + campos[2] + ": " + resposta);
        return resposta;
    }

    String Comando(int comando, String dados, String sequencia, int porta, IPAddress remetente, bool udp)
    {
        switch (comando)
        {
            case 1:
                Anota("1 status" + (udp ? " por UDP" : ""));
                return Resposta(sequencia, porta, 2, 0, Status());
            case 3:
                Anota("3 equipamentos " + dados);
                String[] filtro = dados.Split('|');
                return Resposta(sequencia, porta, 4, 0, String.Join("|", Equipamentos()
                    .Where(sat => filtro[0] != "sat" || Path.GetFileName(sat) == filtro[1])
                    .Select(Bloco)));
            case 11:
                foreach (String par in dados.Split(';'))
                {
                    int igual = par.IndexOf('=');
                    if (igual > 0)
                    {
                        configuracao[par.Substring(0, igual).Trim()] = par.Substring(igual + 1);
                    }
                }
                Anota("11 configuração alterada: " + dados);
                goto case 10;
            case 10:
                Anota("10 configuração enviada para " + remetente);
                Envia(Resposta(sequencia, porta, 11, 0, String.Join(";", configuracao.Select(par => par.Key + "=" + par.Value))),
                    new IPEndPoint(remetente, porta));
                return "";
            case 12:
                String[] pedido = dados.Split('|');
                String arquivo = Path.Combine(pasta, Path.GetFileName(pedido.Length > 2 ? pedido[2] : ""), Path.GetFileName(pedido[0]));
                String conteudo = File.Exists(arquivo) ? File.ReadAllText(arquivo) : "";
                Anota("12 arquivo pedido " + pedido[0] + ": " + Encoding.UTF8.GetByteCount(conteudo) + " bytes");
                return Resposta(sequencia, porta, 13, conteudo.Length > 0 ? 0 : 1, pedido[0] + "|ASCII|" + conteudo);
            case 13:
                String[] envio = dados.Split('|');
                if (envio.Length > 1 && envio[1] == "DELETE")
                {
                    Anota("13 arquivo apagado " + envio[0] + (arquivos.Remove(envio[0]) ? "" : " (não existia)"));
                }
                else if (envio.Length > 2)
                {
                    arquivos[envio[0]] = Convert.FromBase64String(envio[2]);
                    Anota("13 arquivo recebido " + envio[0] + ": " + arquivos[envio[0]].Length + " bytes");
                }
                return "";
            // Only logged; this program installs no update.
            case 14:
                Anota("14 atualização do sistema solicitada");
                return "";
            // Nothing restarts here: the process keeps running with its configuration, files and
            // log intact, and only the uptime that Status reports goes back to zero.
            case 15:
                inicio = DateTime.Now;
                Anota("15 reinício do sistema");
                return "";
            default:
                Anota(comando + " comando desconhecido");
                return "";
        }
    }

    String Resposta(String sequencia, int porta, int comando, int erro, String dados)
    {
        return "S|" + ip + "|" + sequencia + "|" + porta + "|1|" + comando + "|" + erro + "|" + dados;
    }

    String[] Equipamentos()
    {
        return Directory.GetDirectories(pasta).OrderBy(sat => sat).ToArray();
    }

    /// <summary>
    /// sat|serial|n|file 1|folder 1|...; the folder is the SAT's subfolder, handed back in 12.
    /// </summary>
    static String Bloco(String sat)
    {
        String serial = Path.GetFileName(sat);
        String[] documentos = Directory.GetFiles(sat).Select(Path.GetFileName).OrderBy(nome => nome).ToArray();
        return "sat|" + serial + "|" + documentos.Length + String.Concat(documentos.Select(nome => "|" + nome + "|" + serial));
    }

    String Status()
    {
        String[] sats = Equipamentos();
        return "0|" + (int)(DateTime.Now - inicio).TotalSeconds + "|" + sats.Length + "|1|" +
            sats.Sum(sat => Directory.GetFiles(sat).Length) + "|" + configuracao["codigoAtivacao"] + "|" +
            respondidos + "|" + configuracao["nome"] + "|" + Versao;
    }
}
