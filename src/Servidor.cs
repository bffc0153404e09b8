/*
 * Holds what the manager knows about one remote server: the fields of its status reply, its
 * configuration text, the equipment list built from equipment replies, and its own queue of
 * outgoing commands. The address is kept as a UInt32 in IPAddress.Address byte order, and Endereco
 * turns it back into the dotted text that Manager uses as the key. Commands are either sent at
 * once through EnviaComandoTCP, which returns the reply, or queued on agendamento, which
 * Manager.Servico runs. Helper methods turn the name, version and uptime into display text.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;

using System.Collections.Generic;

namespace ConcentradorManager
{
    public class Servidor
    {
        /// <summary>
        /// Bytes are in network order, so BitConverter.GetBytes in Endereco restores the dotted
        /// address.
        /// </summary>
        public UInt32 ip;
        public int lideranca;
        public int tempoOperacao;
        public int quantidadeEstimadaSAT;
        public int quantidadeEstimadaRede;
        public int checksum;
        public int performance;
        public String codigoAtivacao;
        public String log;
        public String versao;
        /// <summary>
        /// Set by the constructor and by Atualiza; Manager removes the server once this is three
        /// refresh periods old.
        /// </summary>
        public DateTime ultimaAtualizacao;
        public String configuracao;
        /// <summary>
        /// Set by AtualizaEquipamento and cleared by Manager.ListaEquipamentoAtualizada.
        /// </summary>
        public bool equipamentoAtualizado;
        public String nomeServidor;

        private Registro registro;
        /// <summary>
        /// Run by Manager.Servico while it holds the lock on the server list.
        /// </summary>
        public ListaAgendamento agendamento;
        public List<Equipamento> equipamentos;

        public Servidor(String endereco, String[] parametros, Registro n_registro)
        {
            agendamento = new ListaAgendamento();

            if (endereco.Contains('.'))
            {
                ip = (uint)IPAddress.Parse(endereco).Address;
            }
            else
            {
                ip = Convert.ToUInt32(endereco, 10);
            }

            nomeServidor = null;
            versao = null;
                        
            lideranca = Int32.Parse(parametros[0]);
            tempoOperacao = Int32.Parse(parametros[1]);
            quantidadeEstimadaSAT = Int32.Parse(parametros[2]);
            quantidadeEstimadaRede = Int32.Parse(parametros[3]);
            checksum = Int32.Parse(parametros[4]);
            codigoAtivacao = parametros[5];
            if (parametros.Length > 6)
            {
                performance = Int32.Parse(parametros[6]);
            }
            if (parametros.Length > 7)
            {
                nomeServidor = parametros[7];
            }
            if (parametros.Length > 8)
            {
                versao = parametros[8];
            }
            ultimaAtualizacao = DateTime.Now;
            equipamentoAtualizado = false;

            registro = n_registro;
            
            equipamentos = new List<Equipamento>();
        }

        public String Endereco()
        {
            return new System.Net.IPAddress(BitConverter.GetBytes(ip)).ToString();
        }

        public String Versao()
        {
            // Used when the status reply had no version field.
            String v = "01.00";
            if (versao != null)
            {
                v = versao;
            }
            return v;
        }

        public String Nome()
        {
            String n;

            if (nomeServidor != null)
            {
                n = nomeServidor;
            }
            else
            {
                n = Endereco();
            }
            return n;
        }

        /// <summary>
        /// Uses integer division: under 120 s the value is shown in seconds, under two hours in
        /// minutes, under 48 hours in hours, otherwise in days. For example, 7199 gives 119 minutos
        /// and 7500 gives 2 horas.
        /// </summary>
        public String TempoVida()
        {
            String t;
            if (tempoOperacao < 120)
            {
                t = tempoOperacao + " segundos";
            }
            else if (tempoOperacao < (60 * 120))
            {
                t = (tempoOperacao / 60) + " minutos";
            }
            else if (tempoOperacao < (60 * 60 * 48))
            {
                t = (tempoOperacao / (60 * 60)) + " horas";
            }
            else
            {
                t = (tempoOperacao / (60 * 60 * 24)) + " dias";
            }

            return t;
        }

        /// <summary>
        /// If two entries share an identification, the last one wins; null when none matches.
        /// </summary>
        public Equipamento BuscaEquipamento(String id)
        {
            Equipamento encontrado = null;
            equipamentos.ForEach(
                delegate (Equipamento lido)
                {
                    if (lido.Identificacao().Equals(id))
                    {
                        encontrado = lido;
                    }
                }
            );

            return encontrado;
        }

        /// <summary>
        /// Joins the document lists of all equipment into one array, in equipment order.
        /// </summary>
        public ListaDocumentos.DocumentoSAT[] BuscaDocumentos()
        {
            List<ListaDocumentos.DocumentoSAT> lista = new List<ListaDocumentos.DocumentoSAT>();
            equipamentos.ForEach(
                delegate (Equipamento lido)
                {
                    if (lido.documentos.lista.Count > 0)
                    {
                        lista.AddRange(lido.documentos.lista);
                    }
                }
            );
            return lista.ToArray();
        }

        /// <summary>
        /// Sends the command on a new connection object and returns the reply text, which may be
        /// null. log is set to the failure text before sending.
        /// </summary>
        public String EnviaComandoTCP(String dadosComando)
        {
            ComunicaServidor comunica = new ComunicaServidor();
            ComandoRede comandoEnviar = comunica.ComandoTCP(ip, dadosComando);

            log = "Não foi possível se comunicar com o servidor";
            comunica.EnviaComando(comandoEnviar);

            return comandoEnviar.recebido;
        }

        /// <summary>
        /// Random.Next(999999) gives an id from 0 to 999998. Only a reply with exactly six fields
        /// replaces the failure text: the sixth field is decoded from Base64 as UTF-8, or kept as
        /// it is when decoding fails.
        /// </summary>
        public String BuscaLog()
        {
            Random random = new Random();
            int id = random.Next(999999);

            String retorno = EnviaComandoTCP("12|" + id + "|" + codigoAtivacao);
            
            log = "Não foi possível se comunicar com o servidor";
            
            if (retorno != null)
            {
                String[] campos = retorno.Split('|');

                if (campos.Length == 6)
                {
                    try
                    {
                        byte[] data = Convert.FromBase64String(campos[5]);
                        log = Encoding.UTF8.GetString(data);
                    }
                    catch (Exception)
                    {
                        log = campos[5];
                    }
                }
            }

            return log;
        }

        /// <summary>
        /// Only the status fields are copied; performance, name, version, configuration and
        /// equipment keep their current values.
        /// </summary>
        public void Atualiza(Servidor template)
        {
            ip = template.ip;
            lideranca = template.lideranca;
            tempoOperacao = template.tempoOperacao;
            quantidadeEstimadaSAT = template.quantidadeEstimadaSAT;
            quantidadeEstimadaRede = template.quantidadeEstimadaRede;
            checksum = template.checksum;
            codigoAtivacao = template.codigoAtivacao;
            ultimaAtualizacao = DateTime.Now;
        }

        public void LeConfiguracoes()
        {
            ComunicaServidor comunica = new ComunicaServidor();
            ComandoRede comandoEnviar;

            comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 10, ""));

            // Queued rather than sent, so the command goes out on the next Manager.Servico run;
            // the methods below queue commands 11, 14 and 15 the same way.
            agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
        }

        public void EnviaConfiguracoes(String configura)
        {
            ComunicaServidor comunica = new ComunicaServidor();
            ComandoRede comandoEnviar;

            comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 11, configura));

            agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
        }
        public void AtualizaSistema()
        {
            ComunicaServidor comunica = new ComunicaServidor();
            ComandoRede comandoEnviar;

            comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 14, ""));

            agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
        }
        public void ReiniciarSistema()
        {
            ComunicaServidor comunica = new ComunicaServidor();
            ComandoRede comandoEnviar;

            comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 15, ""));

            agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
        }
        /// <summary>
        /// The name is the last segment after any / or \. The whole file is read and Base64-encoded
        /// into command 13 as name|BASE64|data. A read error returns "Erro no envio:" plus the
        /// message; null means the command was queued, not yet sent.
        /// </summary>
        public String EnviaArquivo(String arquivo)
        {
            String nomeArquivo="";
            String tipoCodificacao="BASE64";
            String dadosCodificados = "";

            try
            {
                String[] campos = arquivo.Split('/','\\');
                if (campos.Length > 0)
                {
                    nomeArquivo = campos[campos.Length - 1];
                    dadosCodificados = Convert.ToBase64String(System.IO.File.ReadAllBytes(arquivo));
                }

                ComunicaServidor comunica = new ComunicaServidor();
                ComandoRede comandoEnviar;

                comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 13, nomeArquivo+"|"+tipoCodificacao+"|"+ dadosCodificados));
                
                agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
            }
            catch (Exception e)
            {
                return "Erro no envio:" + e.Message;
            }
            return null;
        }

        /// <summary>
        /// Queues command 13 with DELETE and no data for the file's name part; any error is
        /// swallowed.
        /// </summary>
        public void ApagaArquivo(String arquivo)
        {
            String nomeArquivo = "";
            String tipoCodificacao = "DELETE";
            String dadosCodificados = "";

            try
            {
                String[] campos = arquivo.Split('/', '\\');
                if (campos.Length > 0)
                {
                    nomeArquivo = campos[campos.Length - 1];
                }

                ComunicaServidor comunica = new ComunicaServidor();
                ComandoRede comandoEnviar;

                comandoEnviar = comunica.ComandoTCP(ip, comunica.PreparaComando(ip, 13, nomeArquivo + "|" + tipoCodificacao + "|" + dadosCodificados));

                agendamento.Agenda(comunica.EnviaComando, comandoEnviar, 1);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each "sat" entry is followed by a serial, whose equipment is found or created. The array
        /// from the marker onward is passed to Equipamento.Atualiza, and its return value is how
        /// far to skip; any other entry is skipped one at a time. For example, {"sat","123",...}
        /// updates equipment "123". Parsing stops when fewer than two entries remain.
        /// </summary>
        public void AtualizaEquipamento(String[] parametros)
        {
            int i = 0;
            while (i+2 <= parametros.Length)
            {
                if (parametros[i].Equals("sat"))
                {
                    //Verifica se o SAT já está na lista             
                    Equipamento encontrado = BuscaEquipamento(parametros[i + 1]);

                    if (encontrado == null)
                    {
                        encontrado = new Equipamento(parametros[i + 1], registro);
                        equipamentos.Add(encontrado);
                    }

                    String[] atualizacao = new String[parametros.Length - i];
                    Array.Copy(parametros, i, atualizacao, 0, parametros.Length - i);

                    i += encontrado.Atualiza(this.Endereco(), atualizacao);
                    equipamentoAtualizado = true;
                }
                else
                {
                    i++;
                }
            }
        }
        /// <summary>
        /// Equipment not in this server's list gets "Sem comunicação" and nothing is sent;
        /// otherwise the reply, possibly null, goes to Equipamento.ProcessaResposta.
        /// </summary>
        public String EnviaComandoEquipamento(Equipamento equipamento, String comando)
        {
            String retorno = "Sem comunicação";
            if (equipamentos.Contains(equipamento))
            {
                retorno = EnviaComandoTCP(comando);
                retorno = equipamento.ProcessaResposta(retorno);
            }
            return retorno;
        }
    }
}
