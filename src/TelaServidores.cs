/*
 * Builds a Windows Forms screen that polls a Manager once a second and shows its hubs, the devices
 * and configuration text of the selected hub, and the outcome of each button. The constructor lays
 * out four panes and a bottom strip of buttons and fields. Inicia creates and starts the Manager
 * on Load, and only after that does the timer run Atualiza, which calls Manager.Servico under a
 * lock on the server list and refills both lists. Preenche raises preenchendo while it rebuilds a
 * list, and servidorMostrado with configuracaoMostrada record what the panes show, so a refresh
 * keeps an edit in progress in the configuration box. Buttons go through NoServidor and
 * NoEquipamento, which return a prompt instead of acting when nothing is selected.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ConcentradorManager
{
    /// <summary>
    /// The server list screen: the hubs found, the devices and configuration of the selected one,
    /// a button for each job of Manager and Servidor, and what the last action gave back.
    /// </summary>
    public class TelaServidores : Form
    {
        /// <summary>
        /// Created in Inicia on Load, not in the constructor; the timer, the handlers and
        /// FormClosed all use it after that.
        /// </summary>
        private Manager manager;
        /// <summary>
        /// This is the Windows Forms timer, so Atualiza runs on the UI thread between events and
        /// never overlaps a button handler.
        /// </summary>
        private Timer relogio = new Timer();
        /// <summary>
        /// Rows are keyed by server address in Atualiza, so the selection follows the address
        /// across refreshes.
        /// </summary>
        private ListView listaServidores = Lista("Nome", "Endereço", "Versão", "Tempo de vida", "SATs");
        /// <summary>
        /// Rows are keyed by Identificacao, so the selected device survives a rebuild of the list.
        /// </summary>
        private ListView listaEquipamentos = Lista("Equipamento", "Documentos");
        /// <summary>
        /// Editable: what is typed here is what EnviarConfiguracoes sends, each line becoming one
        /// ';'-separated entry.
        /// </summary>
        private TextBox textoConfiguracao = new TextBox { Multiline = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private TextBox textoResultado = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
        private TextBox textoEndereco = new TextBox { Width = 110 };
        private TextBox textoArquivo = new TextBox { Width = 200 };
        private TextBox textoComando = new TextBox { Width = 110 };
        private TextBox textoCodigo = new TextBox { Width = 110 };
        // Two seconds at least: a search waits a second for SSDP replies, and a shorter period
        // would be due again before the search ends, so Servico would never return.
        private NumericUpDown numeroFrequencia = new NumericUpDown { Minimum = 2, Maximum = 86400, Width = 70 };
        private TextBox textoPasta = new TextBox { Width = 200 };
        private FlowLayoutPanel acoes = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
        /// <summary>
        /// True only while Preenche rebuilds a list. The selection handler checks it, so clearing
        /// and reselecting rows does not start MostraServidor halfway through a refresh.
        /// </summary>
        private bool preenchendo;
        /// <summary>
        /// These hold what the lower panes last showed. MostraServidor compares against them before
        /// it overwrites the configuration box, which would discard unsent edits.
        /// </summary>
        private Servidor servidorMostrado;
        private String configuracaoMostrada;

        public TelaServidores()
        {
            Text = "Concentradores";
            Width = 1000;
            Height = 700;

            // Controls added in order fill the grid row by row: servers top left, devices top
            // right, configuration bottom left, result bottom right.
            TableLayoutPanel quadros = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            quadros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60));
            quadros.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40));
            quadros.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            quadros.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            quadros.Controls.Add(Quadro("Servidores", listaServidores));
            quadros.Controls.Add(Quadro("Equipamentos", listaEquipamentos));
            quadros.Controls.Add(Quadro("Configuração", textoConfiguracao));
            quadros.Controls.Add(Quadro("Resultado", textoResultado));

            // Buttons and fields go into the bottom flow panel in this order, so each field sits
            // just before the buttons that read it.
            Botao("Buscar servidores", BuscarServidores);
            Campo("Endereço:", textoEndereco);
            Botao("Inserir", Inserir);
            Botao("Ler configurações", LerConfiguracoes);
            Botao("Enviar configurações", EnviarConfiguracoes);
            Botao("Atualizar sistema", AtualizarSistema);
            Botao("Reiniciar", Reiniciar);
            Botao("Ver log", VerLog);
            Campo("Arquivo:", textoArquivo);
            Botao("Enviar arquivo", EnviarArquivo);
            Botao("Apagar arquivo", ApagarArquivo);
            Campo("Comando:", textoComando);
            Botao("Enviar comando", EnviarComando);
            Botao("Documentos", Documentos);
            Campo("Código de ativação:", textoCodigo);
            Campo("Frequência (s):", numeroFrequencia);
            Botao("Salvar configuração global", SalvarConfiguracaoGlobal);
            Campo("Pasta:", textoPasta);
            Botao("Baixar documentos", BaixarDocumentos);
            Botao("Criar pacotes", CriarPacotes);

            // The fill grid is added before the bottom strip. WinForms then docks the strip first
            // and the grid takes only the space left; reversed, the grid would run under the
            // buttons.
            Controls.Add(quadros);
            Controls.Add(acoes);

            listaServidores.SelectedIndexChanged += delegate { if (!preenchendo) MostraServidor(false); };
            relogio.Interval = 1000;
            relogio.Tick += Atualiza;
            Load += Inicia;
            // The timer stops before Finaliza, so no tick can reach Servico afterwards.
            FormClosed += delegate { relogio.Stop(); manager.Finaliza(); };
        }

        /// <summary>
        /// Builds a details list with one 110-pixel column per title. Single selection with
        /// HideSelection off keeps the chosen row visible while focus is on a button.
        /// </summary>
        private static ListView Lista(params String[] colunas)
        {
            ListView lista = new ListView { View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Dock = DockStyle.Fill };
            foreach (String coluna in colunas)
            {
                lista.Columns.Add(coluna, 110);
            }
            return lista;
        }

        /// <summary>
        /// A title over a control. Mono does not let a multi-line text box fill a GroupBox, so
        /// this is a panel with a label.
        /// </summary>
        private static Panel Quadro(String titulo, Control conteudo)
        {
            Panel quadro = new Panel { Dock = DockStyle.Fill };
            quadro.Controls.Add(conteudo);
            // The label is added after the content, so it is docked first at the top and the
            // filling content takes the space below it.
            quadro.Controls.Add(new Label { Text = titulo, Dock = DockStyle.Top });
            return quadro;
        }

        /// <summary>
        /// Adds a caption and then the control to the bottom strip. The 6-pixel top padding moves
        /// the caption text down beside the control.
        /// </summary>
        private void Campo(String titulo, Control campo)
        {
            acoes.Controls.Add(new Label { Text = titulo, AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
            acoes.Controls.Add(campo);
        }

        private void Botao(String titulo, EventHandler acao)
        {
            Button botao = new Button { Text = titulo, AutoSize = true };
            botao.Click += acao;
            acoes.Controls.Add(botao);
        }

        /// <summary>
        /// Runs on Load. The frequency is clamped to the control's 2..86400 range because assigning
        /// a Value outside Minimum and Maximum throws: a stored 1 shows as 2, a stored 100000 as
        /// 86400. The stored value stays as it was until SalvarConfiguracaoGlobal. The timer starts
        /// last, so the first tick sees a started manager.
        /// </summary>
        private void Inicia(object sender, EventArgs e)
        {
            manager = new Manager();
            manager.Inicia();
            textoCodigo.Text = manager.registro.codigoAtivacao;
            numeroFrequencia.Value = Math.Max(2, Math.Min(86400, manager.registro.frequencia));
            textoPasta.Text = manager.DiretorioContingencia();
            relogio.Start();
        }

        /// <summary>
        /// Holds the server list, which the receive thread also changes, while the lists are filled.
        /// </summary>
        private void Atualiza(object sender, EventArgs e)
        {
            lock (manager.servidores)
            {
                manager.Servico();
                // Read once per tick and handed to MostraServidor as the flag that forces the
                // device list to be rebuilt.
                bool equipamentosMudaram = manager.ListaEquipamentoAtualizada();
                // If the selected hub's address is still listed, its row is reselected. If the hub
                // vanished, nothing is selected and MostraServidor empties both lower panes.
                Preenche(listaServidores, manager.servidores, servidor => servidor.Endereco(),
                    servidor => new[] { servidor.Nome(), servidor.Endereco(), servidor.Versao(), servidor.TempoVida(), servidor.quantidadeEstimadaSAT.ToString() });
                MostraServidor(equipamentosMudaram);
            }
        }

        /// <summary>
        /// Fills a list again, keeping the item selected whose key stays.
        /// </summary>
        private void Preenche<T>(ListView lista, List<T> itens, Func<T, String> chave, Func<T, String[]> colunas)
        {
            // The key is the row Name that chave set. Null means nothing was selected, so no row
            // is reselected.
            String selecionado = lista.SelectedItems.Count > 0 ? lista.SelectedItems[0].Name : null;
            preenchendo = true;
            lista.BeginUpdate();
            lista.Items.Clear();
            foreach (T item in itens)
            {
                ListViewItem linha = new ListViewItem(colunas(item)) { Name = chave(item), Tag = item };
                lista.Items.Add(linha);
                // Set after Add, so it applies to the row that now belongs to the control.
                linha.Selected = linha.Name == selecionado;
            }
            lista.EndUpdate();
            preenchendo = false;
        }

        /// <summary>
        /// Shows the devices and the configuration of the selected server when it, its devices or
        /// its configuration changed, so that an edit in progress is kept otherwise.
        /// </summary>
        private void MostraServidor(bool equipamentosMudaram)
        {
            Servidor servidor = Selecionado<Servidor>(listaServidores);
            // This is a reference comparison, so a different Servidor object counts as a new
            // selection even at the same address.
            if ((servidor != servidorMostrado) || equipamentosMudaram)
            {
                Preenche(listaEquipamentos, servidor != null ? servidor.equipamentos : new List<Equipamento>(), equipamento => equipamento.Identificacao(),
                    equipamento => new[] { equipamento.Identificacao(), equipamento.documentos.lista.Count.ToString() });
            }
            // Strings compare by value. While the user edits, a tick bringing the same text from
            // the server leaves the box alone, and only new text or another server replaces it.
            String configuracao = servidor != null ? servidor.configuracao : null;
            if ((servidor != servidorMostrado) || (configuracao != configuracaoMostrada))
            {
                textoConfiguracao.Text = configuracao ?? "";
            }
            servidorMostrado = servidor;
            configuracaoMostrada = configuracao;
        }

        private static T Selecionado<T>(ListView lista) where T : class
        {
            // This casts the Tag that Preenche stored, so T must match the list's item type or the
            // cast throws.
            return lista.SelectedItems.Count > 0 ? (T)lista.SelectedItems[0].Tag : null;
        }

        /// <summary>
        /// Runs a job on the selected server and gives what it gave back, or asks for a server.
        /// </summary>
        private String NoServidor(Func<Servidor, String> acao)
        {
            Servidor servidor = Selecionado<Servidor>(listaServidores);
            return servidor != null ? acao(servidor) : "Selecione um servidor.";
        }

        private String NoEquipamento(Func<Equipamento, String> acao)
        {
            // The device list only ever holds the devices of the selected server, filled by
            // MostraServidor.
            Equipamento equipamento = Selecionado<Equipamento>(listaEquipamentos);
            return equipamento != null ? acao(equipamento) : "Selecione um equipamento.";
        }

        private void BuscarServidores(object sender, EventArgs e)
        {
            // No result text is set here; the list shows what was found on later ticks of
            // Atualiza.
            manager.BuscaServidores();
        }

        private void Inserir(object sender, EventArgs e)
        {
            manager.InsereServidor(textoEndereco.Text.Trim());
            // Refreshes at once instead of waiting up to a second for the timer.
            Atualiza(sender, e);
        }

        private void LerConfiguracoes(object sender, EventArgs e)
        {
            textoResultado.Text = NoServidor(servidor => { servidor.LeConfiguracoes(); return "Leitura das configurações agendada."; });
        }

        private void EnviarConfiguracoes(object sender, EventArgs e)
        {
            // Windows line ends are replaced first so no stray '\r' is left, then every '\n'
            // becomes ';'. For example "a=1\r\nb=2" becomes "a=1;b=2", and a trailing newline
            // leaves a trailing ';'.
            String configuracao = textoConfiguracao.Text.Replace("\r\n", "\n").Replace('\n', ';');
            textoResultado.Text = NoServidor(servidor => { servidor.EnviaConfiguracoes(configuracao); return "Envio das configurações agendado."; });
        }

        private void AtualizarSistema(object sender, EventArgs e)
        {
            textoResultado.Text = NoServidor(servidor => { servidor.AtualizaSistema(); return "Atualização do sistema agendada."; });
        }

        private void Reiniciar(object sender, EventArgs e)
        {
            textoResultado.Text = NoServidor(servidor => { servidor.ReiniciarSistema(); return "Reinício agendado."; });
        }

        private void VerLog(object sender, EventArgs e)
        {
            textoResultado.Text = NoServidor(servidor => servidor.BuscaLog());
        }

        private void EnviarArquivo(object sender, EventArgs e)
        {
            // EnviaArquivo gives null on success and an error text otherwise, as the tests show.
            // The ?? therefore shows the scheduled message only on success.
            textoResultado.Text = NoServidor(servidor => servidor.EnviaArquivo(textoArquivo.Text) ?? "Envio do arquivo agendado.");
        }

        private void ApagarArquivo(object sender, EventArgs e)
        {
            textoResultado.Text = NoServidor(servidor => { servidor.ApagaArquivo(textoArquivo.Text); return "Remoção do arquivo agendada."; });
        }

        private void EnviarComando(object sender, EventArgs e)
        {
            // Needs both a hub and one of its devices. Typing "5|4321" with device 900001234
            // selected sends "sat|900001234|5|4321".
            textoResultado.Text = NoServidor(servidor => NoEquipamento(equipamento =>
                servidor.EnviaComandoEquipamento(equipamento, "sat|" + equipamento.Identificacao() + "|" + textoComando.Text)));
        }

        private void Documentos(object sender, EventArgs e)
        {
            // Only a device must be selected. Its id goes to the manager, and the text shown is
            // whatever VerificaRetornoDocumentosSAT gives right after the request.
            textoResultado.Text = NoEquipamento(equipamento =>
            {
                manager.BuscaDocumentosSAT(equipamento.Identificacao());
                return manager.VerificaRetornoDocumentosSAT();
            });
        }

        private void SalvarConfiguracaoGlobal(object sender, EventArgs e)
        {
            // The fields are stored in the registry and saved before the push, and the push
            // carries these new values to the hubs, as the tests show.
            manager.registro.codigoAtivacao = textoCodigo.Text;
            manager.registro.frequencia = (int)numeroFrequencia.Value;
            manager.registro.Salva();
            manager.EnviaConfiguracaoGlobal();
            textoResultado.Text = "Configuração global salva.";
        }

        private void BaixarDocumentos(object sender, EventArgs e)
        {
            // The call reports only success or failure, so one of two fixed messages is shown.
            textoResultado.Text = manager.BuscaDownloadDocumentosSAT(textoPasta.Text)
                ? "Documentos baixados."
                : "Não foi possível baixar os documentos.";
        }

        private void CriarPacotes(object sender, EventArgs e)
        {
            // A null result means success; any other text is the manager's error message, shown as
            // it is.
            textoResultado.Text = manager.CriaPacotes(textoPasta.Text) ?? "Pacotes criados.";
        }
    }
}
