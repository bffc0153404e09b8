using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ConcentradorManager.Tests
{
    public static class Raiz
    {
        /// <summary>The checkout: the first folder above the tests that holds stubs/.</summary>
        public static readonly String Caminho = Acha(AppDomain.CurrentDomain.BaseDirectory);

        /// <summary>
        /// Climbs one folder at a time from the test output folder. TrimEnd drops a trailing
        /// separator so GetDirectoryName gives the parent and not the same folder. If no folder
        /// above holds stubs, the climb ends in an exception.
        /// </summary>
        private static String Acha(String pasta)
        {
            return Directory.Exists(Path.Combine(pasta, "stubs")) ? pasta : Acha(Path.GetDirectoryName(pasta.TrimEnd('/', '\\')));
        }
    }

    /// <summary>
    /// Starts the hub stand-in from stubs/ on an address of this machine and stops it on Dispose.
    /// </summary>
    public class Concentrador : IDisposable
    {
        private Process processo;

        public Concentrador(String endereco, String nome, String loja)
        {
            // Runs Concentrador.exe from the test output folder under mono, with the address, the
            // name and the data folder as arguments. Name and path are quoted since names such as
            // "Loja 1" contain a space.
            processo = Process.Start(new ProcessStartInfo("mono",
                "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Concentrador.exe") + "\" " + endereco + " \"" + nome + "\" \"" +
                Path.Combine(Raiz.Caminho, "stubs", "dados", loja) + "\"") { UseShellExecute = false });
            // Waits for the hub's TCP listener with up to 100 tries 100 ms apart, about ten
            // seconds. If it never answers, the constructor returns without error.
            for (int tentativa = 0; tentativa < 100; tentativa++)
            {
                try
                {
                    new TcpClient(endereco, ComunicaServidor.PortaServidor).Close();
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            // Waits after Kill, so the process is gone when Dispose returns.
            processo.Kill();
            processo.WaitForExit();
        }
    }

    public class Concentradores : IDisposable
    {
        /// <summary>
        /// Field initializers start both hubs when xUnit creates the fixture, before any test of
        /// the collection runs.
        /// </summary>
        private Concentrador loja1 = new Concentrador("127.0.0.2", "Loja 1", "loja1");
        private Concentrador loja2 = new Concentrador("127.0.0.3", "Loja 2", "loja2");

        public void Dispose()
        {
            loja1.Dispose();
            loja2.Dispose();
        }
    }

    [CollectionDefinition("Concentradores")]
    public class ColecaoConcentradores : ICollectionFixture<Concentradores> { }

    /// <summary>
    /// Tests in one xUnit collection run one after another, so they share the two hubs without
    /// overlapping.
    /// </summary>
    [Collection("Concentradores")]
    public class Rede : IDisposable
    {
        private Manager manager = new Manager();

        /// <summary>
        /// The fixture parameter is taken only so that xUnit starts the hubs first. The code and
        /// frequency are reset so every test starts from the same registry values.
        /// </summary>
        public Rede(Concentradores concentradores)
        {
            manager.registro.codigoAtivacao = "";
            manager.registro.frequencia = 30;
        }

        public void Dispose()
        {
            manager.Finaliza();
        }

        /// <summary>
        /// Runs the manager's service, as the screen's timer does, until the condition holds.
        /// </summary>
        private void Espera(Func<bool> condicao)
        {
            // Up to 100 rounds of Servico and a 100 ms sleep, about ten seconds plus service time.
            // The final Assert turns a timeout into a failure.
            for (int vez = 0; vez < 100 && !condicao(); vez++)
            {
                manager.Servico();
                Thread.Sleep(100);
            }
            Assert.True(condicao());
        }

        private Servidor Loja1()
        {
            manager.Inicia();
            // The loja1 folder holds two SAT subfolders, so two devices means the hub's device
            // list has arrived.
            Espera(() => manager.BuscaServidor("127.0.0.2") != null && manager.BuscaServidor("127.0.0.2").equipamentos.Count == 2);
            return manager.BuscaServidor("127.0.0.2");
        }

        [Fact]
        public void InsereServidor_e_Servico_trazem_equipamentos_e_configuracao()
        {
            // TickCount makes the code differ between runs. Finding it in the hub's configuration
            // proves this run's value got there, not one left in the running hub by an earlier
            // test.
            manager.registro.codigoAtivacao = "INSERE" + Environment.TickCount;
            manager.InsereServidor("127.0.0.9");
            manager.InsereServidor("nenhum");
            // An address with no hub behind it and a name that is not an address are both refused,
            // leaving the list empty.
            Assert.Empty(manager.servidores);

            manager.InsereServidor("127.0.0.2");
            Servidor servidor = manager.servidores.Single();
            // Inserting queries the hub at once, so name, version and SAT count are already filled
            // when the call returns.
            Assert.Equal(new[] { "Loja 1", "02.00", "2" }, new[] { servidor.Nome(), servidor.Versao(), servidor.quantidadeEstimadaSAT.ToString() });

            manager.Inicia();
            Espera(() => servidor.equipamentos.Count == 2 && servidor.configuracao != null &&
                servidor.configuracao.Contains("codigoAtivacao=" + manager.registro.codigoAtivacao));
            Assert.Equal(new[] { "900001234", "900005678" }, servidor.equipamentos.Select(e => e.Identificacao()));
        }

        [Fact]
        public void BuscaServidores_acha_por_SSDP_e_por_broadcast_e_larga_quem_para()
        {
            // A frequency of 2 lets the manager notice within Espera's limit that loja3 stopped
            // answering.
            manager.registro.frequencia = 2;
            using (Concentrador loja3 = new Concentrador("127.0.0.4", "Loja 3", "loja2"))
            {
                manager.Inicia();
                Assert.Equal(new[] { "Loja 1", "Loja 2", "Loja 3" }, manager.servidores.Select(s => s.Nome()).OrderBy(n => n));
            }
            Espera(() => manager.BuscaServidor("127.0.0.4") == null);
            Assert.Equal(2, manager.servidores.Count);

            // Counts the log lines the hub writes when a status request comes by UDP.
            Func<Servidor, int> porUDP = servidor => servidor.BuscaLog().Split('\n').Count(l => l.EndsWith("status por UDP"));
            int[] antes = manager.servidores.Select(porUDP).ToArray();
            manager.registro.codigoAtivacao = "12345678";
            manager.BuscaServidores();
            // Passes only when every hub logged more UDP status requests than before, so the
            // search reached each of them.
            Espera(() => manager.servidores.Select(porUDP).Zip(antes, (depois, anterior) => depois > anterior).All(b => b));
        }

        [Fact]
        public void Configuracoes_sao_lidas_enviadas_e_globais()
        {
            Servidor loja1 = Loja1();
            String valor = "v" + Environment.TickCount;
            loja1.EnviaConfiguracoes("teste=" + valor);
            Espera(() => loja1.configuracao.Contains("teste=" + valor));

            // Clearing the configuration first proves the value comes from this read, not from the
            // earlier send.
            loja1.configuracao = null;
            loja1.LeConfiguracoes();
            Espera(() => loja1.configuracao != null && loja1.configuracao.Contains("nome=Loja 1"));

            manager.registro.codigoAtivacao = "GLOBAL" + valor;
            manager.EnviaConfiguracaoGlobal();
            Espera(() => manager.servidores.Count == 2 && manager.servidores.All(s => s.configuracao.Contains("codigoAtivacao=GLOBAL" + valor)));
        }

        [Fact]
        public void Comandos_do_sistema_e_arquivos_aparecem_no_log()
        {
            Servidor loja1 = Loja1();
            String arquivo = Path.GetTempFileName();
            File.WriteAllText(arquivo, "abc");

            loja1.AtualizaSistema();
            loja1.ReiniciarSistema();
            Assert.Null(loja1.EnviaArquivo(arquivo));
            // A missing file gives an error text at once.
            Assert.StartsWith("Erro no envio:", loja1.EnviaArquivo(arquivo + ".nao"));
            Espera(() => loja1.BuscaLog().Contains("arquivo recebido " + Path.GetFileName(arquivo) + ": 3 bytes"));
            loja1.ApagaArquivo(arquivo);
            // The trailing '\n' makes this match only the plain form, not the " (não existia)"
            // entry logged when the file was absent.
            Espera(() => loja1.BuscaLog().Contains("arquivo apagado " + Path.GetFileName(arquivo) + "\n"));

            String log = loja1.BuscaLog();
            Assert.Contains("14 atualização do sistema", log);
            Assert.Contains("15 reinício do sistema", log);
        }

        [Fact]
        public void Comando_de_equipamento_e_lista_de_documentos()
        {
            Servidor loja1 = Loja1();
            Equipamento sat = loja1.equipamentos[0];
            Assert.Equal("08000 - SAT em operação", loja1.EnviaComandoEquipamento(sat, "sat|" + sat.Identificacao() + "|5|4321"));
            // Device 900009999 has no folder in loja1, so loja1 answers nothing and the manager
            // reports no communication.
            Assert.Equal("Sem comunicação", loja1.EnviaComandoEquipamento(new Equipamento("900009999", manager.registro), "sat|900009999|5|4321"));

            manager.BuscaDocumentosSAT("900009999");
            // 900009999 lives in loja2, so the expected list is its folder's file names, sorted,
            // one per line.
            Assert.Equal(Directory.GetFiles(Path.Combine(Raiz.Caminho, "stubs", "dados", "loja2", "900009999")).Select(Path.GetFileName).OrderBy(n => n),
                manager.VerificaRetornoDocumentosSAT().Split(new[] { Environment.NewLine }, StringSplitOptions.None));
        }

        [Fact]
        public void Documentos_sao_baixados_e_empacotados()
        {
            // Keeps the saved registry and restores it in finally, since this test leaves the
            // contingency folder that DiretorioContingencia returns set to its temporary folder.
            Registro antes = new Registro();
            try
            {
                Loja1();
                Espera(() => manager.servidores.Count == 2 && manager.servidores.All(s => s.equipamentos.Count > 0));
                String pasta = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                // The folder does not exist yet, so the download fails and packaging returns an
                // error text.
                Assert.False(manager.BuscaDownloadDocumentosSAT(pasta));
                Assert.NotNull(manager.CriaPacotes(pasta));

                Directory.CreateDirectory(pasta);
                Assert.True(manager.BuscaDownloadDocumentosSAT(pasta));
                // Downloads are laid out by device serial, then document kind, then a day folder.
                Assert.Single(Directory.GetFiles(Path.Combine(pasta, "900009999", "movimento", "20261201")));
                Assert.Single(Directory.GetFiles(Path.Combine(pasta, "900001234", "cancelamento", "20261202")));

                Assert.Null(manager.CriaPacotes(pasta));
                Assert.True(File.Exists(Path.Combine(pasta, "CONT_900005678_movimento_20261201_PACOTE1.zip")));
                Assert.Equal(pasta, manager.DiretorioContingencia());
            }
            finally
            {
                antes.Salva();
            }
        }
    }
}
