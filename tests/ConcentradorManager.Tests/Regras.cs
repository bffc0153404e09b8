/*
 * Exercises the concentrator Manager and its helpers from the outside, by feeding it
 * pipe-separated replies and checking the servers, equipment, files and flags that result. Most
 * tests build a fresh Manager, so only the Registro test touches state that outlives a test, and
 * it restores that state at the end. Test parallelization is disabled for the whole assembly, so
 * these tests run one after another rather than overlapping.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ConcentradorManager.Tests
{
    public class Regras
    {
        private static readonly String Loja1 = "33554559";

        /// <summary>
        /// Wraps a raw reply in a ComandoRede and returns ProcessaComando's result; a destino of 0
        /// leaves the server to be taken from the reply itself.
        /// </summary>
        private static int Processa(Manager manager, String resposta, UInt32 destino = 0)
        {
            return manager.ProcessaComando(new ComandoRede { destino = destino, recebido = resposta });
        }

        /// <summary>
        /// A new GUID under the system temp path gives every call its own empty folder, so tests
        /// never see each other's files.
        /// </summary>
        private static String PastaTemporaria()
        {
            String pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(pasta);
            return pasta;
        }

        [Fact]
        public void ProcessaComando_trata_cada_tipo_de_resposta()
        {
            Manager manager = new Manager();

            Assert.Equal(0, Processa(manager, null));
            Assert.Equal(0, Processa(manager, "C|" + Loja1 + "|1|6061|1|2|0|0|5|2|1|4|X"));
            Assert.Equal(1, Processa(manager, "S|" + Loja1 + "|1|6061|1|2|0|0|5|2|1|4|COD|7|Loja X|03.01"));
            Servidor servidor = manager.BuscaServidor("127.0.0.2");
            Assert.Equal("Loja X", servidor.Nome());

            // A TCP reply belongs to the address it was sent to, whatever its field 1 says.
            Processa(manager, "S|" + Loja1 + "|1|6061|1|2|0|0|5|1|1|4|COD", 50331775);
            Assert.NotNull(manager.BuscaServidor("127.0.0.3"));

            // The equipment block lists "111" with one document, then "222" with none; reading
            // ListaEquipamentoAtualizada returns true once and then false, so reading it clears
            // the flag.
            Processa(manager, "S|" + Loja1 + "|2|6061|1|4|0|sat|111|1|a.xml|111|sat|222|0");
            Assert.Equal(new[] { "111", "222" }, servidor.equipamentos.Select(e => e.Identificacao()));
            Assert.Equal("a.xml", manager.BuscaEquipamento("111").documentos.lista[0].nomeArquivo());
            Assert.True(manager.ListaEquipamentoAtualizada());
            Assert.False(manager.ListaEquipamentoAtualizada());

            // Entries are split on ';' and joined with line breaks, but the '|' inside "b=x|y"
            // survives, so the text after field 7 is taken whole.
            Processa(manager, "S|" + Loja1 + "|3|6061|1|11|0|a=1;b=x|y");
            Assert.Equal("a=1" + Environment.NewLine + "b=x|y", servidor.configuracao);

            // The request to download documents has to come first; the later reply is then saved
            // under the given folder, with the "../" of its name dropped.
            String pasta = PastaTemporaria();
            Assert.True(manager.BuscaDownloadDocumentosSAT(pasta));
            String cfe = File.ReadAllText(Directory.GetFiles(Path.Combine(Raiz.Caminho, "stubs", "dados", "loja1", "900001234")).Min());
            Processa(manager, "S|" + Loja1 + "|4|6061|1|13|0|../doc.xml|ASCII|" + cfe);
            Assert.True(File.Exists(Path.Combine(pasta, "900001234", "movimento", "20261201", "doc.xml")));
        }

        [Fact]
        public void Status_na_thread_de_recebimento_nao_atrapalha_o_Servico()
        {
            // Each status adds a server. The run stays under the 1 s after which the commands
            // queued for them would go out.
            Manager manager = new Manager();
            DateTime fim = DateTime.Now.AddMilliseconds(500);
            Thread recebimento = new Thread(() =>
            {
                for (UInt32 ip = 0; DateTime.Now < fim; ip++)
                {
                    manager.RecebeComando(new ComandoRede { recebido = "S|" + (127 + (ip << 16)) + "|1|6061|1|2|0|0|5|0|1|4|COD" });
                }
            });
            recebimento.Start();
            while (recebimento.IsAlive)
            {
                // The main thread calls Servico in a loop while the other thread keeps adding
                // servers, and the test passes if neither thread throws.
                manager.Servico();
            }
        }

        [Fact]
        public void Equipamento_le_bloco_e_resposta_do_SAT()
        {
            Equipamento equipamento = new Equipamento("111", new Registro());
            // Atualiza returns 7 because it reads "sat", "111", the count 2 and two pairs of
            // fields; "sat|222|0" is left for the next equipment.
            Assert.Equal(7, equipamento.Atualiza("127.0.0.2", "sat|111|2|a|d|b|d|sat|222|0".Split('|')));
            Assert.Equal("a" + Environment.NewLine + "b", equipamento.documentos.listagemArquivos());
            // A block with no count returns 2 and empties the document list.
            Assert.Equal(2, equipamento.Atualiza("127.0.0.2", new[] { "sat", "111" }));
            Assert.Empty(equipamento.documentos.lista);

            Assert.Equal("Sem comunicação", equipamento.ProcessaResposta(""));
            // A reply with '|' becomes "code - message" from fields 1 and 2; a reply without '|'
            // is returned unchanged.
            Assert.Equal("08000 - SAT em operação", equipamento.ProcessaResposta("1|08000|SAT em operação||"));
            Assert.Equal("erro", equipamento.ProcessaResposta("erro"));
        }

        [Fact]
        public void CompactaDiretorio_divide_por_quantidade_tamanho_e_pasta()
        {
            String pasta = PastaTemporaria();
            Directory.CreateDirectory(Path.Combine(pasta, "A"));
            foreach (String nome in new[] { "1", "2", "3", Path.Combine("A", "4") })
            {
                File.WriteAllText(Path.Combine(pasta, nome), "0123456789");
            }

            // With a limit of 2 files, the three root files go into packages of 2 and 1, and
            // folder A gets its own CONT_A_ package.
            new Manager().CompactaDiretorio(pasta, pasta, 2, 1000);
            Assert.Equal(2, ZipFile.OpenRead(Path.Combine(pasta, "CONT_PACOTE1.zip")).Entries.Count);
            Assert.Equal(1, ZipFile.OpenRead(Path.Combine(pasta, "CONT_PACOTE2.zip")).Entries.Count);
            Assert.Equal("4", ZipFile.OpenRead(Path.Combine(pasta, "CONT_A_PACOTE1.zip")).Entries.Single().Name);

            String porTamanho = Path.Combine(pasta, "A");
            File.WriteAllText(Path.Combine(porTamanho, "5"), "0123456789");
            File.WriteAllText(Path.Combine(porTamanho, "6"), "0123456789");
            // At 15 bytes, two 10-byte files (20 bytes) are over the limit, so files 4, 5 and 6
            // each get their own package, giving 3.
            new Manager().CompactaDiretorio(porTamanho, porTamanho, 50, 15);
            Assert.Equal(3, Directory.GetFiles(porTamanho, "CONT_PACOTE*.zip").Length);
        }

        [Fact]
        public void ListaAgendamento_executa_so_o_que_venceu()
        {
            ListaAgendamento lista = new ListaAgendamento();
            int executados = 0;
            Func<object, int> conta = parametro => executados += (int)parametro;
            lista.Agenda(conta, 100, 1);
            // This entry is due at once and schedules conta with 10 while the list is running;
            // executados is 10 after the first pass, so the new entry runs in that same pass.
            lista.Agenda(parametro => { lista.Agenda(conta, 10, -1); return 0; }, null, -1);

            lista.Executa();
            Assert.Equal(10, executados);
            Assert.Single(lista.lista);

            // After 1.1 s the entry for 100 is due too, which brings the total to 110 and leaves
            // the list empty.
            Thread.Sleep(1100);
            lista.Executa();
            Assert.Equal(110, executados);
            Assert.Empty(lista.lista);
        }

        [Fact]
        public void Registro_salva_e_le_de_novo()
        {
            // Registro keeps settings that persist between instances, so the values read here are
            // saved again in the finally block.
            Registro antes = new Registro();
            try
            {
                Registro registro = new Registro { codigoAtivacao = "ABC12345", frequencia = 7, diretorioContingencia = "/tmp/x" };
                registro.Salva();
                Registro lido = new Registro();
                Assert.Equal(7, lido.frequencia);
                Assert.Equal("/tmp/x", lido.diretorioContingencia);
                // Only codigoAtivacao shows up in DadosConfiguracaoGlobal; frequencia and
                // diretorioContingencia are not in that text.
                Assert.Equal("codigoAtivacao=ABC12345", lido.DadosConfiguracaoGlobal());
            }
            finally
            {
                antes.Salva();
            }
        }
    }
}
