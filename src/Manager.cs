/*
 * Keeps a list of remote servers, found by UPnP/SSDP discovery and by UDP broadcast, up to date
 * from their status replies. Outgoing commands are built with ComunicaServidor and either sent at
 * once or queued on a ListaAgendamento. Replies go to RecebeComando, which locks the server list
 * and hands the text to ProcessaComando. ProcessaComando reads the command code and then adds or
 * updates a server, updates its equipment, stores its configuration or writes a received document
 * to disk. Inicia must run before Servico and Finaliza, because it registers the receive callback,
 * starts the receive thread and schedules the periodic refresh.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;

namespace ConcentradorManager
{
    public class Manager
    {
        /// <summary>
        /// Initialized in the constructor, so BuscaSSDP can call FindDevices on it at any later
        /// time.
        /// </summary>
        private UPnPDevDiscovery discoveryDevices;
        /// <summary>
        /// Only assigned in Inicia, so Finaliza expects Inicia to have run first.
        /// </summary>
        private System.Threading.Thread thread_recebimento;
        private ComunicaServidor comunica;
        /// <summary>
        /// Shared with the receive thread through RecebeComando, so any loop over it should hold a
        /// lock on the list itself.
        /// </summary>
        public List<Servidor> servidores;
        /// <summary>
        /// Manager-level queue run by Servico, separate from the queue each Servidor holds.
        /// </summary>
        private ListaAgendamento agendamento;
        public Registro registro;
        /// <summary>
        /// Serial number set by BuscaDocumentosSAT and read by VerificaRetornoDocumentosSAT; null
        /// means no listing is awaited.
        /// </summary>
        private String aguardaDocsNumSerie;
        /// <summary>
        /// Root folder set by BuscaDownloadDocumentosSAT; command 13 replies are written below it.
        /// </summary>
        private String diretorioDestino;

        public Manager()
        {
            discoveryDevices = new UPnPDevDiscovery();
            comunica = new ComunicaServidor();
            servidores = new List<Servidor>();
            agendamento = new ListaAgendamento();
            registro = new Registro();
            aguardaDocsNumSerie = null;

            discoveryDevices.Initialize(null, 0, null);
        }

        public void Finaliza()
        {
            comunica.Finaliza();
            thread_recebimento.Abort();
        }

        public String DiretorioContingencia()
        {
            return registro.diretorioContingencia;
        }

        public void ConfiguraDiretorioContingencia(String diretorio)
        {
            registro.diretorioContingencia = diretorio;
            registro.Salva();
        }

        /// <summary>
        /// Goes through every server rather than stopping at the first flagged one, so all flags
        /// are cleared. A second call returns false until new equipment data arrives.
        /// </summary>
        public bool ListaEquipamentoAtualizada()
        {
            bool atualizado = false;
            servidores.ForEach(
                delegate (Servidor lido)
                {
                    if (lido.equipamentoAtualizado)
                    {
                        lido.equipamentoAtualizado = false;
                        atualizado = true;
                    }
                }
            );
            return atualizado;
        }

        /// <summary>
        /// Compares the dotted text from Endereco. If two servers share an address the last one
        /// wins, and null means no match. The lock is re-entrant, so this also works when it is
        /// called from ProcessaComando while RecebeComando already holds the lock.
        /// </summary>
        public Servidor BuscaServidor(String ip)
        {
            Servidor encontrado = null;
            lock (servidores)
            {
                servidores.ForEach(
                    delegate (Servidor lido)
                    {
                        if (lido.Endereco().Equals(ip))
                        {
                            encontrado = lido;
                        }
                    }
                );
            }
            
            return encontrado;
        }

        /// <summary>
        /// Known addresses are skipped. For a new address, command 1 with the global configuration
        /// is sent over TCP and the reply is processed in the same call, so a status reply adds the
        /// server at once. Parse and network errors are swallowed.
        /// </summary>
        public void InsereServidor(String ip)
        {
            try
            {
                if (BuscaServidor(ip) == null)
                {
                    UInt32 nip = (UInt32)System.Net.IPAddress.Parse(ip).Address;
                    ComandoRede comando = comunica.ComandoTCP(nip, comunica.PreparaComando(nip, 1, registro.DadosConfiguracaoGlobal()));
                    comunica.EnviaComando(comando);
                    RecebeComando(comando);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Every exception from ProcessaComando is printed and the method returns 0, so the receive
        /// thread and callers keep running. The server list is locked meanwhile, because the
        /// receive thread calls this while Servico and the screen go through the list.
        /// </summary>
        public int RecebeComando(ComandoRede comando)
        {
            int resp = 0;

            try
            {
                lock (servidores)
                {
                    resp = ProcessaComando(comando);
                }
            }
            catch (Exception e)
            {
                System.Console.WriteLine(e.ToString());
            }
            return resp;
        }

        /// <summary>
        /// Sends command 3 asking for the documents of numSerie to each server and processes each
        /// reply in the same call. The returned string is empty in every case; the listing is read
        /// later through VerificaRetornoDocumentosSAT.
        /// </summary>
        public String BuscaDocumentosSAT(String numSerie)
        {
            String retorno = "";

            aguardaDocsNumSerie = numSerie;

            int x = 0;

            while (x < servidores.Count)
            {
                Servidor gerenciado = servidores[x];

                x++;

                String dados = comunica.PreparaComando(gerenciado.ip, 3, "sat|"+numSerie+"|{documentos}");
                ComandoRede comandoEnviar = comunica.ComandoTCP(gerenciado.ip, dados);
                comunica.EnviaComando(comandoEnviar);
                RecebeComando(comandoEnviar);
            }

            return retorno;
        }

        /// <summary>
        /// Packs each folder's files, without compression, into numbered zips of at most
        /// maxArquivos files and about maxTamanho bytes, then does the same for each subfolder.
        /// Names come from the path below diretorioBase with the directory separators changed to
        /// underscores, e.g. base\A\B gives CONT_A_B_PACOTE1.zip.
        /// </summary>
        public void CompactaDiretorio(String diretorio, String diretorioBase, int maxArquivos, long maxTamanho)
        {
            int contArquivo = 1;
            int x = 0;
            DirectoryInfo root = new DirectoryInfo(diretorio);
           
            // diretorio must begin with diretorioBase. At the top level nomeBase is empty, which
            // gives CONT_PACOTE1.zip.
            String nomeBase = diretorio.Substring(diretorioBase.Length).Replace(Path.DirectorySeparatorChar, '_');

            // The file list is taken before the first zip is created, so zips written into the
            // base folder during this call are not packed again by the same call.
            FileInfo[] files = root.GetFiles();

            while (x < files.Length)
            {
                int arquivos = 0;
                long tamanho = 0;

                ZipStorer compressa = ZipStorer.Create(diretorioBase + "\\CONT" + nomeBase + "_PACOTE"+contArquivo+".zip", "");

                try
                {
                    while ((arquivos < maxArquivos)&&(x < files.Length))
                    {
                        tamanho += files[x].Length;

                        // A file that takes the total past maxTamanho starts the next zip, unless
                        // it is the first file in the current one. With the 1536000 limit, files
                        // of 1000000 and 800000 bytes reach 1800000, so the second file goes to
                        // PACOTE2, while a single 2000000-byte file still gets a zip of its own.
                        if ((tamanho > maxTamanho) && (arquivos > 0))
                        {
                            break;
                        }
                        compressa.AddFile(ZipStorer.Compression.Store, files[x].FullName, files[x].Name, "");

                        x++;
                        arquivos++;
                    }
                }
                finally
                {
                    // Closed also when a file cannot be read, so the zip is not left open.
                    compressa.Close();
                }

                contArquivo++;
            }

            DirectoryInfo[] subdirs = root.GetDirectories();

            foreach (DirectoryInfo sub in subdirs)
            {
                 CompactaDiretorio(sub.FullName, diretorioBase, maxArquivos, maxTamanho);
            }
        }

        /// <summary>
        /// On an exception the message is returned and the folder is not saved, though zips written
        /// before the failure stay on disk. On success the folder becomes the contingency folder
        /// and null is returned.
        /// </summary>
        public String CriaPacotes(String diretorio)
        {
            try
            {
                CompactaDiretorio(diretorio,diretorio,50,1536000);
            }
            catch (Exception e)
            {
                return e.Message;
            }

            ConfiguraDiretorioContingencia(diretorio);

            return null;
        }

        /// <summary>
        /// Empties the destination folder, then sends command 12 for every document listed under
        /// each server's equipment. Each reply is processed in the same call, and ProcessaComando
        /// writes command 13 replies below diretorioDestino. The first exception stops the whole
        /// loop and the method returns false.
        /// </summary>
        public bool BuscaDownloadDocumentosSAT(String diretorio)
        {
            diretorioDestino = diretorio;
           
            try
            {
                DirectoryInfo destino = new DirectoryInfo(diretorioDestino);
                foreach (FileInfo file in destino.GetFiles())
                {
                    file.Delete();
                }
                foreach (DirectoryInfo subDirectory in destino.GetDirectories())
                {
                    subDirectory.Delete(true);
                }
                
                for (int x = 0; x < servidores.Count; x++)
                {
                    Servidor gerenciado = servidores[x];

                    ListaDocumentos.DocumentoSAT[] documentos = gerenciado.BuscaDocumentos();
                    foreach (ListaDocumentos.DocumentoSAT documento in documentos)
                    {
                        String dados = comunica.PreparaComando(gerenciado.ip, 12, documento.nomeArquivo()+"|ASCII|"+documento.diretorioRemoto);
                        ComandoRede comandoEnviar = comunica.ComandoTCP(gerenciado.ip, dados);
                        comunica.EnviaComando(comandoEnviar);
                        RecebeComando(comandoEnviar);
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
            
            return true;
        }

        /// <summary>
        /// Servers are searched in list order and the first match wins; null if no server knows the
        /// serial.
        /// </summary>
        public Equipamento BuscaEquipamento(String numSerie)
        {
            Equipamento encontrado = null;

            for (int x = 0; x < servidores.Count; x++)
            {
                encontrado = servidores[x].BuscaEquipamento(numSerie);
                if (encontrado != null)
                {
                    break;
                }
            }

            return encontrado;
        }

        /// <summary>
        /// Stays null until BuscaDocumentosSAT has named a serial and some server's equipment list
        /// contains it.
        /// </summary>
        public String VerificaRetornoDocumentosSAT()
        {
            String retorno = null;
            if (aguardaDocsNumSerie != null)
            {
                Equipamento encontrado = BuscaEquipamento(aguardaDocsNumSerie);
                if (encontrado != null)
                {
                    retorno = encontrado.documentos.listagemArquivos();
                }
            }
            return retorno;
        }

        /// <summary>
        /// Used as the delegate for queued commands; the argument must be a ComandoRede or the cast
        /// throws. The reply is processed only when it is non-empty, and the result is 1 in every
        /// case.
        /// </summary>
        public int ComandoAgendado(Object comando_rede)
        {
            ComandoRede comandoEnviar = (ComandoRede)comando_rede;

            comunica.EnviaComando(comandoEnviar);
            if ((comandoEnviar.recebido != null) && (comandoEnviar.recebido.Length > 0))
            {
                RecebeComando(comandoEnviar);
            }

            return 1;
        }

        public int ProcessaComando(ComandoRede comandoRecebido)
        {
            int comando;
            Servidor encontrado;
            
            String retorno = comandoRecebido.recebido;

            String ipCliente = null;

            // When destino is above zero, its decimal text replaces the address field of the
            // reply. Replies without a destination use campos[1] instead.
            if (comandoRecebido.destino > 0)
            {
                try
                {
                    ipCliente = comandoRecebido.destino + "";
                }
                catch (Exception)
                {
                }
            }
            
            // A command with no reply text produces 0 and changes nothing.
            if (retorno == null)
            {
                return 0;
            }
            
            //Recebe o pacote de Status
            retorno = retorno.Trim();
            // Field 0 must be "S", field 1 holds the address and field 5 the command code, and
            // fields from 7 on form the payload. For example, "S|a|b|c|d|2|e|x|y" is command 2
            // with payload {"x","y"}. With seven or fewer fields dadosComando stays null, and
            // fewer than six fields makes int.Parse throw, which RecebeComando turns into 0.
            String[] campos = retorno.Split('|');

            String[] dadosComando = null;

            if (campos.Length == 0)
            {
                return 0;
            }

            if (!campos[0].Equals("S"))
            {
                return 0;
            }

            if (campos.Length > 7)
            {
                dadosComando = new String[campos.Length - 7];
                Array.Copy(campos, 7, dadosComando, 0, campos.Length - 7);
            }

            comando = int.Parse(campos[5]);

            if (ipCliente == null)
            {
                ipCliente = campos[1];
            }

            // A status reply either updates the known server through Atualiza, which refreshes
            // ultimaAtualizacao, or adds a new one and queues commands 10 and 11 for it.
            // buscarEquipamentos starts true and is never cleared, so command 3 is queued on every
            // status reply, and command 10 is queued again while no configuration is stored.
            if (comando == 2)
            {
                Servidor atualizado = new Servidor(ipCliente, dadosComando, registro);

                encontrado = BuscaServidor(atualizado.Endereco());
                bool buscarEquipamentos = true;

                if (encontrado != null)
                {
                    if (atualizado.checksum != encontrado.checksum)
                    {
                        buscarEquipamentos = true;
                    }
                    encontrado.Atualiza(atualizado);
                }
                else
                {
                    servidores.Add(atualizado);
                    encontrado = atualizado;

                    agendamento.Agenda(ComandoAgendado, comunica.ComandoTCP(encontrado.ip, comunica.PreparaComando(encontrado.ip, 10, "")), 1);
                    agendamento.Agenda(ComandoAgendado, comunica.ComandoTCP(encontrado.ip, comunica.PreparaComando(encontrado.ip, 11, registro.DadosConfiguracaoGlobal())), 2);
                    
                    buscarEquipamentos = true;
                }

                if (encontrado.quantidadeEstimadaSAT != encontrado.equipamentos.Count)
                {
                    buscarEquipamentos = true;
                }

                if (buscarEquipamentos)
                {
                    agendamento.Agenda(ComandoAgendado, comunica.ComandoTCP(encontrado.ip, comunica.PreparaComando(encontrado.ip, 3, "")), 1);
                }

                if (encontrado.configuracao == null)
                {
                    agendamento.Agenda(ComandoAgendado, comunica.ComandoTCP(encontrado.ip, comunica.PreparaComando(encontrado.ip, 10, "")), 1);
                }
            }

            if (comando == 4)
            {
                // ipCliente must be decimal text here. Its bytes give the dotted form that
                // Endereco produces: for example "167815360" (0x0A00A8C0) becomes 192.168.0.10.
                // Dotted text makes Convert.ToUInt32 throw, and RecebeComando reports the
                // exception and returns 0.
                String ipServidor = new System.Net.IPAddress(BitConverter.GetBytes(Convert.ToUInt32(ipCliente, 10))).ToString();

                encontrado = BuscaServidor(ipServidor);

                if (encontrado != null)
                {
                    encontrado.AtualizaEquipamento(dadosComando);
                }
            }

            if (comando == 11)
            {
                String ipServidor = new System.Net.IPAddress(BitConverter.GetBytes(Convert.ToUInt32(ipCliente, 10))).ToString();

                encontrado = BuscaServidor(ipServidor);
                
                if (encontrado != null)
                {
                    string replaced = "";

                    int x = 0;

                    // Rejoins the payload that Split cut on '|' and then turns each ';' into a
                    // line break. For example, {"a=1;b=2","c"} gives "a=1", a newline, then
                    // "b=2|c". A reply with no payload makes dadosComando.Length throw.
                    while (x < dadosComando.Length )
                    {
                        replaced += dadosComando[x];

                        x++;
                        if (x < dadosComando.Length)
                        {
                            replaced += "|";
                        }
                    }

                    encontrado.configuracao = replaced.Replace(";", Environment.NewLine);
                }
            }
            if (comando == 13)
            {
                // A command 13 reply carries the file name in field 7 and the content in field 9,
                // so it needs at least ten fields. The file lands under destination, serial, then
                // movimento for type 0 or cancelamento otherwise, then the issue date as yyyyMMdd.
                if (campos[9].Length > 0)
                {
                    ListaDocumentos.DocumentoSAT novoDoc = new ListaDocumentos.DocumentoSAT();
                    novoDoc.parseArquivo(campos[9]);
                    String diretorio = diretorioDestino + "\\" + novoDoc.numeroSerie();
                    if (novoDoc.tipo == 0)
                    {
                        diretorio += "\\movimento";
                    }
                    else
                    {
                        diretorio += "\\cancelamento";
                    }
                    
                    diretorio += "\\" + novoDoc.emissao.ToString("yyyyMMdd");

                    String nomeArquivo = Path.GetFileName(campos[7]);
                    // Only the name part of field 7 is kept, and the resolved path must lie under
                    // the destination root, compared case-insensitively; otherwise nothing is
                    // written and 0 is returned. The trailing separator keeps a sibling folder
                    // from matching: a root of C:\docs does not accept C:\docs2\x.
                    String raiz = Path.GetFullPath((diretorioDestino ?? "").TrimEnd('\\', '/') + "\\");
                    String caminhoArquivo = Path.GetFullPath(Path.Combine(diretorio, nomeArquivo));
                    if (String.IsNullOrEmpty(nomeArquivo) || !caminhoArquivo.StartsWith(raiz, StringComparison.OrdinalIgnoreCase))
                    {
                        return 0;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(caminhoArquivo));
                    // Any file already at that path is overwritten.
                    StreamWriter file = new StreamWriter(caminhoArquivo);
                    file.Write(campos[9]);
                    file.Close();
                }
            }

            return 1;
        }

        public void EnviaConfiguracaoGlobal()
        {
            // UInt32.MaxValue has all bytes set to 255, which is the IPv4 broadcast address
            // 255.255.255.255.
            agendamento.Agenda(ComandoAgendado, comunica.ComandoUDP(UInt32.MaxValue, comunica.PreparaComando(UInt32.MaxValue, 11, registro.DadosConfiguracaoGlobal())), 1);
        }

        public void BuscaSSDP()
        {
            // Each address found goes through InsereServidor, which contacts unknown servers in
            // the same call.
            discoveryDevices.FindDevices();

            String[] devices = discoveryDevices.Devices();

            for (int i = 0; i < devices.Length; i++)
            {
                InsereServidor(devices[i]);
            }
        }
        /// <summary>
        /// Servers are found three ways: by SSDP, by a UDP broadcast of command 1 sent only when
        /// the activation code has at least eight characters, and by queuing command 1 for each
        /// known server with a nonzero address. The replies to that last command keep
        /// ultimaAtualizacao fresh, which keeps those servers in the list.
        /// </summary>
        public void BuscaServidores()
        {
            BuscaSSDP();

            UInt32 broadcast = UInt32.MaxValue;

            if (registro.codigoAtivacao.Length >= 8)
            {
                comunica.EnviaComando(comunica.ComandoUDP(broadcast, comunica.PreparaComando(broadcast, 1, InfoServidor())));
            }

            lock (servidores)
            {
                foreach (Servidor servidor in servidores)
                {
                    if (servidor.ip > 0)
                    {
                        ComandoRede comando = comunica.ComandoTCP(servidor.ip, comunica.PreparaComando(servidor.ip, 1, registro.DadosConfiguracaoGlobal()));
                        agendamento.Agenda(ComandoAgendado, comando, 1);
                    }
                }
            }
        }

        public int AtualizaServidores(Object parametro)
        {
            // The next run is queued before this search, so the refresh repeats every
            // registro.frequencia period whether or not the search succeeds.
            agendamento.Agenda(AtualizaServidores, null, registro.frequencia);
            BuscaServidores();
            return 0;
        }

        public void Servico()
        {
            // Holding the lock keeps the receive thread from changing the list while it is cleaned
            // and walked. Queued commands call RecebeComando on this same thread, which works
            // because the lock is re-entrant.
            lock (servidores)
            {
                agendamento.Executa();

                LimpaServidoresDesconectados();

                servidores.ForEach(
                    delegate(Servidor item)
                    {
                        item.agendamento.Executa();
                    }
                );
            }
        }
        public String InfoServidor()
        {
            // The activation code goes last, after five fixed fields.
            return "0|0|0|1|0|" + registro.codigoAtivacao;
        }

        public void Inicia()
        {
            // The callback is registered before the receive thread starts, so replies that arrive
            // early still reach RecebeComando.
            comunica.CadastraFuncaoRecebimento(RecebeComando);

            thread_recebimento = new System.Threading.Thread(comunica.IniciaRecebimento);
            thread_recebimento.Start();

            AtualizaServidores(null);
        }

        private void LimpaServidoresDesconectados()
        {
            DateTime agora = DateTime.Now;
            int x = 0;
            while (x < servidores.Count)
            {
                Servidor gerenciado = servidores[x];

                // A server is dropped when it has not been updated for three refresh periods; with
                // a frequencia of 30 that is 90 seconds. The index moves on only when the server
                // is kept, because Remove shifts the later items down.
                if (gerenciado.ultimaAtualizacao.AddSeconds(registro.frequencia * 3).CompareTo(agora) < 0)
                {
                    servidores.Remove(gerenciado);
                }
                else
                {
                    x++;
                }
            }
        }
    }
}
