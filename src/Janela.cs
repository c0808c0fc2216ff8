/*
 * Main window and tray icon of the recorder. A pairing screen trades a one-time code for a token,
 * and a recording screen picks the two devices, drives Motor and lists recordings the server has
 * not yet confirmed. Network calls run on pool threads and come back to the UI thread through
 * BeginInvoke. A 50 ms timer (Tique) copies meter data from Motor, raises device warnings and
 * settles finished uploads. A recording moves through Pendente states: gravando while Motor fills
 * the queue that Envio drains, subindo after Concluir, then pendente or erro, and enviando or
 * descartando until it leaves Pendentes, while Estado and Ocupado gate the record button,
 * disconnecting, updating and quitting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace Gravata4W
{
    internal class Janela : Form
    {
        /// <summary>
        /// Parado, then Iniciando while the server is asked for an id, then Gravando, then
        /// Concluindo until Motor reports it has stopped, then Parado again; Tique makes that last
        /// step.
        /// </summary>
        enum Estado { Parado, Iniciando, Gravando, Concluindo }

        readonly Config cfg;
        /// <summary>
        /// Replaced on pairing and on disconnect; worker threads copy it into a local first, so a
        /// later replacement does not change a request already under way.
        /// </summary>
        Api api;
        Motor motor;
        /// <summary>
        /// Envio of the current recording, created fresh in Gravando for each one; it takes the
        /// chunks that Motor puts into fila.
        /// </summary>
        Envio envio;
        BlockingCollection<Pedaco> fila;
        Pendente atual;                 // a gravação em curso
        string ultimoRel = "";          // a última que foi para o Gravata4D, para aparecer nela
        Estado estado = Estado.Parado;
        /// <summary>
        /// Set when the user chose to quit but a recording still had to finish; CuidarPendentes
        /// closes the window once Ocupado turns false.
        /// </summary>
        bool fecharAoTerminar = false;
        /// <summary>
        /// preenchendo silences the SelectedIndexChanged handlers while the combos are refilled, so
        /// rebuilding a list neither saves nor switches devices; sairDeVez lets OnFormClosing
        /// really close instead of hiding.
        /// </summary>
        bool preenchendo = false, sairDeVez = false;
        /// <summary>
        /// WAV copy path of the current recording, named by start time in yyyy-MM-dd_HHmmss form,
        /// so sorting names sorts by date, which LimparCopias relies on.
        /// </summary>
        string ultimaCopia;

        readonly Timer tm = new Timer();                 // redesenho, 20 vezes por segundo
        readonly NotifyIcon bandeja = new NotifyIcon();
        Icon icNormal, icGravando;

        // Parear
        Panel telaParear, telaGravar;
        CampoTexto cod;
        Botao btConectar;
        Label lbParErro;

        // Gravar
        Label lbConta;
        Label dbVoce, dbReu, avVoce, avReu, relogio, status;
        LinkLabel lkSair, lkAbrir, lkPasta, lkAtualizar;

        // novidade que foi baixada e ainda não foi instalada
        string novoExe, novaVersao;
        string avisouFalta;          // qual microfone, já avisado
        /// <summary>
        /// conferindo keeps a second update check from starting while one runs; avisouMorto limits
        /// the silent-microphone balloon to once per recording.
        /// </summary>
        bool conferindo = false, avisouMorto = false;
        /// <summary>
        /// The first update check waits 15 s after the window is built; each check that starts
        /// moves this one hour ahead.
        /// </summary>
        DateTime proxConferir = DateTime.Now.AddSeconds(15);

        // Pendentes: gravações que ainda não foram confirmadas no Gravata4D
        Cartao cPend;
        Label lbPend, lbPendVazio;
        Panel listaPend;
        /// <summary>
        /// Ids of the visible pending recordings joined with "|" at the last rebuild; null forces
        /// the first rebuild.
        /// </summary>
        string assinaturaPend = null;
        CampoTexto titulo;
        Combo cbVoce, cbReu;
        Onda ondaVoce, ondaReu;
        BotaoRec btRec;
        LogoCtl logoTopo;

        /// <summary>
        /// Set only by the tray menu's Sair, so OnFormClosing can tell it apart from the window's
        /// close button.
        /// </summary>
        bool saindo = false;
        /// <summary>
        /// Once Mostrar has run, SetVisibleCore stops forcing the window hidden.
        /// </summary>
        bool jaMostrou = false;
        /// <summary>
        /// The balloon about staying in the tray is shown only the first time the window is hidden.
        /// </summary>
        bool avisouBandeja = false;
        string linkAviso = null;       // o balão abre este endereço, se tiver

        /// <summary>
        /// Every size and position below goes through this, so the layout is written in 560×720
        /// base units.
        /// </summary>
        static int S(float v) { return Programa.S(v); }

        /// <summary>
        /// Order matters: the pending list is loaded before anything reads it, both screens are
        /// built before MostrarParear or MostrarGravar toggle them, and the tray icon exists before
        /// any balloon. With a stored token it opens the recording screen and checks the session in
        /// the background; without one it asks for a code.
        /// </summary>
        public Janela(Config c)
        {
            cfg = c;
            Pendentes.Carregar();
            api = new Api(cfg.Servidor, cfg.Token);

            Text = "Gravata4W";
            BackColor = C.Fundo;
            ForeColor = C.Tinta;
            Font = C.F(9.5f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(S(560), S(720));
            icNormal = Logo.Icone(64, false);
            icGravando = Logo.Icone(64, true);
            Icon = icNormal;
            DoubleBuffered = true;          // o medidor se redesenha 20 vezes por segundo

            MontarParear();
            MontarGravar();

            // O ícone fica na bandeja: fechar a janela não fecha o aplicativo.
            bandeja.Icon = icNormal;
            bandeja.Text = "Gravata4W";
            bandeja.Visible = true;
            var menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true };
            // botão direito no ícone: parar a gravação e concluir, sem precisar abrir a janela
            var miRec = new ToolStripMenuItem("Começar a gravar") { Font = new Font(menu.Font, FontStyle.Bold) };
            // Acts only in Parado or Gravando; clicks during Iniciando or Concluindo do nothing,
            // matching the disabled item set in Opening.
            miRec.Click += (s, e) => {
                if (estado == Estado.Parado || estado == Estado.Gravando) Rec();
            };

            var miAbrir = new ToolStripMenuItem("Abrir o Gravata4W", null, (s, e) => Alternar());
            var miApp = new ToolStripMenuItem("Abrir o Gravata4D no navegador", null, (s, e) => Abrir(cfg.App));
            var miIniciar = new ToolStripMenuItem("Abrir junto com o Windows");
            miIniciar.Click += (s, e) =>
            {
                // Reads the current startup setting and writes its opposite.
                Programa.IniciarComWindows(!Programa.IniciaComWindows());
                if (Config.Raiz == null)       // instalado: a escolha do usuário tem que valer
                {
                    cfg.InicioDecidido = true;
                    cfg.Salvar();
                }
            };
            // saindo is set before Close so OnFormClosing treats this as a request to quit, not to
            // hide.
            var miSair = new ToolStripMenuItem("Sair", null, (s, e) => { saindo = true; Close(); });
            menu.Items.AddRange(new ToolStripItem[] { miRec, new ToolStripSeparator(), miAbrir, miApp, new ToolStripSeparator(), miIniciar, new ToolStripSeparator(), miSair });
            // "Gravações pendentes" aparece no menu do ícone enquanto houver alguma
            var miPend = new ToolStripMenuItem("", null, (s, e) => Mostrar());
            // Index 1 puts it right after the record item.
            menu.Items.Insert(1, miPend);
            // Texts are recomputed each time the menu opens, since state changes between openings;
            // the record and pending items only apply on the recording screen, so v is false while
            // pairing.
            menu.Opening += (s, e) =>
            {
                bool v = tm.Enabled;        // telaGravar.Visible is false while the window is hidden
                miRec.Text = estado == Estado.Gravando ? "Concluir a gravação"
                           : estado == Estado.Parado ? "Começar a gravar" : "Concluindo…";
                miRec.Enabled = v && (estado == Estado.Parado || estado == Estado.Gravando);
                int n = Pendentes.Visiveis().Count;
                miPend.Visible = v && n > 0;
                miPend.Text = n == 1 ? "1 gravação pendente…" : n + " gravações pendentes…";
                miAbrir.Text = Visible ? "Esconder a janela" : "Abrir o Gravata4W";
                miIniciar.Checked = Programa.IniciaComWindows();
            };
            bandeja.ContextMenuStrip = menu;
            bandeja.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Alternar(); };
            // linkAviso holds whatever the last Avisar call stored, so a balloon click opens that
            // address or else shows the window.
            bandeja.BalloonTipClicked += (s, e) =>
            {
                if (linkAviso != null) Abrir(linkAviso);
                else Mostrar();
            };

            // 50 ms gives the 20 redraws per second; tm runs only while the recording screen is up
            // (started in MostrarGravar, stopped in MostrarParear).
            tm.Interval = 50;
            tm.Tick += (s, e) => Tique();
            // A atualização é conferida numa linha de tempo separada, para não
            // depender de a gravação estar rodando.
            var tmAtual = new Timer { Interval = 1000 };
            // Ticks every second, but ConferirAtualizacao itself decides when a download is due.
            tmAtual.Tick += (s, e) => ConferirAtualizacao();
            tmAtual.Start();
            FormClosed += (s, e) => tmAtual.Stop();

            if (string.IsNullOrEmpty(cfg.Token)) MostrarParear(null);
            else { MostrarGravar(); ConferirSessao(); }

            // When Programa.TesteCodigo is set, the automated run starts once the window has been
            // shown.
            if (Programa.TesteCodigo != null)
                Shown += (s, e) => Testar();
        }

        /// <summary>
        /// Saves the client area as a PNG named after the step in Programa.TestePasta; a failure is
        /// only logged, so the run goes on.
        /// </summary>
        void Foto(string nome)
        {
            try
            {
                using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, ClientSize.Width, ClientSize.Height));
                    bmp.Save(Path.Combine(Programa.TestePasta, nome + ".png"),
                             System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch (Exception ex) { Programa.Anotar("foto: " + ex.Message); }
        }

        /// <summary>
        /// One-shot timer: it stops and disposes itself before running the action, so the action
        /// runs once, on the UI thread, after ms milliseconds.
        /// </summary>
        void Depois(int ms, Action a)
        {
            var t = new Timer { Interval = ms };
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); a(); };
            t.Start();
        }

        // Ensaio automático: conecta com o código dado, grava alguns segundos,
        // termina e manda para o Gravata4D, guardando uma foto da janela a cada passo.
        void Testar()
        {
            // Each step starts only when the previous one is done, through nested Depois and
            // Esperar callbacks, with 15 s limits for pairing and starting and 60 s for the upload
            // and the send. With TesteSegundos = 10, the mid-recording photo is taken at 5 s and
            // Concluir runs at 10 s.
            Depois(500, () => {
                Foto("1_conectar");
                cod.Caixa.Text = Programa.TesteCodigo;
                Conectar();
                Esperar(() => telaGravar.Visible, 15000, () => {
                Depois(2500, () => {
                Foto("2_pronto");
                titulo.Caixa.Text = "Teste do Gravata4W";
                Comecar();
                Esperar(() => estado == Estado.Gravando, 15000, () => {
                Depois((Programa.TesteSegundos * 1000) / 2, () => Foto("3_gravando"));
                Depois(Programa.TesteSegundos * 1000, () => {
                // atual is captured before Concluir clears it, so the later waits can keep
                // watching this recording.
                Pendente p = atual;
                Concluir();
                Esperar(() => p.Estado != "subindo", 60000, () => {
                Foto("4_pendente");
                // Sends only if the recording settled as pendente; with erro the next wait ends at
                // once because its condition accepts erro.
                if (p.Estado == "pendente") EnviarPend(p);
                Esperar(() => !Pendentes.Visiveis().Contains(p) || p.Estado == "erro", 60000, () => {
                    Foto("5_enviada");
                    File.WriteAllText(Path.Combine(Programa.TestePasta, "resultado.txt"),
                        "status=" + status.Text + "\r\nrel=" + ultimoRel + "\r\nestado=" + p.Estado
                        + "\r\nmsg=" + p.Msg + "\r\nquadros=" + p.Quadros
                        + "\r\ninicio=" + p.Inicio + "\r\nfim=" + p.Fim
                        + "\r\nmic=" + motor.Nome0 + "\r\nreuniao=" + motor.Nome1
                        + "\r\ncopia=" + p.Copia, Encoding.UTF8);
                    // sairDeVez makes OnFormClosing let this close through instead of hiding the
                    // window.
                    sairDeVez = true;
                    Close();
                });});});});
            });});});
        }

        // Espera uma condição, com prazo: o ensaio nunca pode travar.
        void Esperar(Func<bool> cond, int prazo, Action a)
        {
            // Polls the condition every 200 ms and runs a as soon as it holds. After prazo ms
            // without it, it takes the x_parou photo, writes PAROU with the status and
            // pairing-error texts, and closes.
            DateTime ini = DateTime.Now;
            var t = new Timer { Interval = 200 };
            t.Tick += (s, e) => {
                bool ok = cond();
                if (!ok && (DateTime.Now - ini).TotalMilliseconds < prazo) return;
                t.Stop(); t.Dispose();
                if (ok) a();
                else
                {
                    Foto("x_parou");
                    File.WriteAllText(Path.Combine(Programa.TestePasta, "resultado.txt"),
                        "PAROU: " + status.Text + " | " + lbParErro.Text, Encoding.UTF8);
                    sairDeVez = true;
                    Close();
                }
            };
            t.Start();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The dark title bar needs the native Handle, so it is applied once the handle exists.
            Programa.TituloEscuro(Handle);
        }

        public void Mostrar()
        {
            // jaMostrou is set before base.Show so that SetVisibleCore lets the window appear.
            jaMostrou = true;
            base.Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
        }

        void Alternar()
        {
            // A minimized but visible window counts as hidden, so a click restores it.
            if (Visible && WindowState != FormWindowState.Minimized) EsconderNaBandeja();
            else Mostrar();
        }

        void EsconderNaBandeja()
        {
            Hide();
            if (!avisouBandeja)
            {
                avisouBandeja = true;
                Avisar("O Gravata4W continua aqui", estado == Estado.Gravando
                    ? "A gravação continua. Clique no ícone para abrir; o menu dele tem Parar e Sair."
                    : "Clique no ícone para abrir. Para fechar de vez, use Sair no menu dele.", null);
            }
        }

        void Avisar(string tit, string txt, string link)
        {
            // The link is stored even when null, so a balloon without a link never opens an
            // earlier one's address; a failure to show the balloon is ignored.
            linkAviso = link;
            try { bandeja.ShowBalloonTip(5000, tit, txt, ToolTipIcon.Info); } catch { }
        }

        // Já conectado e pedindo para nascer na bandeja, a janela só aparece
        // quando o usuário a abre.
        protected override void SetVisibleCore(bool value)
        {
            // The window is kept hidden only when started with the tray flag and already paired;
            // without a token the pairing screen must show. Creating the handle keeps BeginInvoke
            // working while hidden.
            if (!jaMostrou && Programa.NaBandeja && !string.IsNullOrEmpty(cfg.Token))
            {
                if (!IsHandleCreated) CreateHandle();
                value = false;
            }
            base.SetVisibleCore(value);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizing sends the window to the tray instead of the taskbar.
            if (WindowState == FormWindowState.Minimized && Visible) EsconderNaBandeja();
        }

        static void Abrir(string url)
        {
            // Process.Start opens a URL or folder in its default handler; any failure is ignored.
            try { Process.Start(url); } catch { }
        }

        // Texto pintado no tom de quem o contém: cartão ou fundo.
        Label Rot(Control pai, string txt, Font f, Color cor, int x, int y, int w, int h,
                  ContentAlignment al = ContentAlignment.TopLeft)
        {
            // Labels never auto-size and ignore & mnemonics, so the text appears as given inside
            // the fixed bounds.
            var l = new Label { Text = txt, Font = f, ForeColor = cor, BackColor = pai is Cartao ? C.Painel : C.Fundo,
                                TextAlign = al, AutoSize = false, UseMnemonic = false };
            l.SetBounds(x, y, w, h);
            pai.Controls.Add(l);
            return l;
        }

        LinkLabel Link(Control pai, string txt, int x, int y, int w, int h,
                       ContentAlignment al = ContentAlignment.TopLeft)
        {
            // Same fixed-bounds rules as Rot, with the link colours taken from C.Reu.
            var l = new LinkLabel { Text = txt, Font = C.F(9.5f), LinkColor = C.Reu, ActiveLinkColor = C.Clarear(C.Reu, 0.3f),
                                    VisitedLinkColor = C.Reu, BackColor = pai is Cartao ? C.Painel : C.Fundo,
                                    LinkBehavior = LinkBehavior.HoverUnderline, TextAlign = al, AutoSize = false, UseMnemonic = false };
            l.SetBounds(x, y, w, h);
            pai.Controls.Add(l);
            return l;
        }

        // ------------------------------------------------------------------
        // Tela de conectar
        // ------------------------------------------------------------------
        void MontarParear()
        {
            // Starts hidden; MostrarParear reveals it.
            telaParear = new Panel { BackColor = C.Fundo, Dock = DockStyle.Fill, Visible = false };
            Controls.Add(telaParear);

            int W = S(560), m = S(28);

            // Marca centralizada acima dos textos.
            var lg = new LogoCtl();
            // Centred: (560 − 72) / 2 = 244 base units from the left.
            lg.SetBounds((W - S(72)) / 2, S(40), S(72), S(72));
            telaParear.Controls.Add(lg);

            Rot(telaParear, "Gravata4W", C.F(20, FontStyle.Bold), C.Tinta, 0, S(122), W, S(40), ContentAlignment.MiddleCenter);
            Rot(telaParear, "Grava reuniões online de qualquer programa e manda para o Gravata4D", C.F(10), C.Tinta2, 0, S(162), W, S(24), ContentAlignment.MiddleCenter);

            var box = new Cartao();
            box.SetBounds(m, S(208), W - 2*m, S(380));
            telaParear.Controls.Add(box);
            int p = box.Width, q = S(24);
            Rot(box, "LIGAR À SUA CONTA", C.F(8.5f, FontStyle.Bold), C.Tinta2, q, S(20), p - 2*q, S(18));
            Rot(box, "1.  No navegador, abra o Gravata4D e entre em  Reunião online.\n2.  Clique em  “Gerar código de conexão”.\n3.  Digite aqui o código que aparecer:",
                C.F(10.5f), C.Tinta, q, S(46), p - 2*q, S(80));

            var abrir = Link(box, "Abrir o Gravata4D no navegador", q, S(128), p - 2*q, S(22));
            abrir.LinkClicked += (s, e) => Abrir(cfg.App + "#/online");

            cod = new CampoTexto(C.F(20, FontStyle.Bold, "Consolas"));
            cod.Caixa.CharacterCasing = CharacterCasing.Upper;
            // Nine characters fit eight plus one dash, as in ABCD-EFGH; the box also upper-cases
            // what is typed.
            cod.Caixa.MaxLength = 9;
            cod.Caixa.TextAlign = HorizontalAlignment.Center;
            cod.SetBounds(q, S(172), p - 2*q, S(58));
            box.Controls.Add(cod);
            // SuppressKeyPress keeps Enter out of the text box and stops the beep.
            cod.Caixa.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Conectar(); } };

            btConectar = new Botao { Text = "Conectar" };
            btConectar.SetBounds(q, S(246), p - 2*q, S(46));
            box.Controls.Add(btConectar);
            btConectar.Click += (s, e) => Conectar();

            lbParErro = Rot(box, "", C.F(9.5f), C.Aviso, q, S(304), p - 2*q, S(60));

            Rot(telaParear, "O código vale 10 minutos e uma vez só. Depois o Gravata4W fica conectado; não precisa repetir.",
                C.F(9), C.Tinta2, m, S(606), W - 2*m, S(40), ContentAlignment.TopCenter);
            Rot(telaParear, "versão 2.0", C.F(8.5f), C.Linha, m, S(686), W - 2*m, S(20), ContentAlignment.TopCenter);
        }

        void MostrarParear(string aviso)
        {
            // The meter timer is stopped because Tique has nothing to do on the pairing screen.
            tm.Stop();
            telaGravar.Visible = false;
            telaParear.Visible = true;
            lbParErro.ForeColor = C.Aviso;
            lbParErro.Text = aviso ?? "";
            cod.Caixa.Text = "";
            btConectar.Enabled = true;
            // Controle escondido não aceita foco: sem isto o código não chega nele.
            if (IsHandleCreated) BeginInvoke(new Action(() => cod.Caixa.Focus()));
            else ActiveControl = cod.Caixa;
        }

        void Conectar()
        {
            string c = cod.Caixa.Text.Trim();
            // Only the length is checked here, after removing dashes and spaces, so "ABCD EFGH"
            // and "ABCD-EFGH" both count 8. Any other count shows the hint and sends nothing;
            // whether the code is valid is the server's answer.
            if (c.Replace("-", "").Replace(" ", "").Length != 8)
            { lbParErro.ForeColor = C.Aviso; lbParErro.Text = "O código tem 8 letras e números, como ABCD-EFGH."; return; }

            // The button stays disabled until the worker reports back, so a second pairing request
            // cannot start.
            btConectar.Enabled = false;
            lbParErro.ForeColor = C.Tinta2;
            lbParErro.Text = "Conectando…";

            // Pairing uses an Api without a token, since there is none yet.
            var fazer = new Api(cfg.Servidor, null);
            ThreadPool.QueueUserWorkItem(_ => {
                try
                {
                    var r = fazer.Json("desktop.php", "parear", Api.D(
                        "codigo", c, "maquina", Environment.MachineName));
                    // The reply is applied through BeginInvoke because it writes cfg and touches
                    // controls on the UI thread.
                    BeginInvoke(new Action(() => {
                        cfg.Token = Convert.ToString(r["token"]);
                        cfg.Nome = r.ContainsKey("nome") ? Convert.ToString(r["nome"]) : "";
                        cfg.Email = r.ContainsKey("email") ? Convert.ToString(r["email"]) : "";
                        cfg.Salvar();
                        api = new Api(cfg.Servidor, cfg.Token);
                        // Abrir junto com o Windows só é ligado aqui na instalação.
                        // Rodando solto, parear não pode ligar nada nem mexer no Windows.
                        if (Config.Raiz == null && !Programa.IniciaComWindows())
                            Programa.IniciarComWindows(true);
                        MostrarGravar();
                    }));
                }
                catch (Exception ex)
                {
                    // An ApiErro's message is shown as is; any other exception counts as no
                    // connection and its message is appended.
                    string msg = ex is ApiErro ? ex.Message : "Sem conexão com o servidor do Gravata4D (" + ex.Message + ").";
                    BeginInvoke(new Action(() => { btConectar.Enabled = true; lbParErro.ForeColor = C.Aviso; lbParErro.Text = msg; }));
                }
            });
        }

        // Confere se a sessão continua valendo; o nome e o e-mail acompanham a sessão.
        void ConferirSessao()
        {
            // Runs at start when a token exists. A 401 disconnects only while Parado, so an
            // ongoing recording is not cut; any other failure leaves the stored name and e-mail
            // unchanged.
            var fazer = new Api(cfg.Servidor, cfg.Token);
            ThreadPool.QueueUserWorkItem(_ => {
                try
                {
                    var r = fazer.Json("desktop.php", "eu", null);
                    BeginInvoke(new Action(() => {
                        // Fields missing from the reply keep their previous values.
                        cfg.Nome = r.ContainsKey("nome") ? Convert.ToString(r["nome"]) : cfg.Nome;
                        cfg.Email = r.ContainsKey("email") ? Convert.ToString(r["email"]) : cfg.Email;
                        cfg.Salvar();
                        PintarConta();
                    }));
                }
                catch (ApiErro ex) when (ex.Status == 401)
                {
                    BeginInvoke(new Action(() => { if (estado == Estado.Parado) Desconectar("Sua conexão com o Gravata4D acabou. Gere um código novo no navegador."); }));
                }
                catch { }
            });
        }

        void Desconectar(string aviso)
        {
            // Clears and saves the token, swaps in a token-less Api and returns to pairing;
            // entries in Pendentes are left in place.
            cfg.Token = null;
            cfg.Salvar();
            api = new Api(cfg.Servidor, null);
            MostrarParear(aviso);
        }

        // ------------------------------------------------------------------
        // Tela de gravar
        // ------------------------------------------------------------------
        void MontarGravar()
        {
            // Starts hidden; MostrarGravar reveals it.
            telaGravar = new Panel { BackColor = C.Fundo, Dock = DockStyle.Fill, Visible = false };
            Controls.Add(telaGravar);

            int W = S(560), m = S(24), p = W - 2*m;

            // barra de cima: nome do aplicativo, a conta e sair
            logoTopo = new LogoCtl();
            logoTopo.SetBounds(m, S(20), S(42), S(42));
            telaGravar.Controls.Add(logoTopo);
            Rot(telaGravar, "Gravata4W", C.F(15, FontStyle.Bold), C.Tinta, m + S(52), S(16), S(220), S(30));
            Rot(telaGravar, "Gravação de reuniões online", C.F(9), C.Tinta2, m + S(53), S(44), S(220), S(20));
            lbConta = Rot(telaGravar, "", C.F(9.5f), C.Tinta, W - m - S(240), S(20), S(240), S(20), ContentAlignment.TopRight);
            lkSair = Link(telaGravar, "Desconectar", W - m - S(240), S(42), S(240), S(20), ContentAlignment.TopRight);
            lkSair.LinkClicked += (s, e) =>
            {
                // Refused while anything is in flight (see Ocupado). The dialog counts the pending
                // recordings that stay behind, e.g. n = 3 gives "As 3 gravações pendentes ficam".
                if (Ocupado()) return;
                int n = Pendentes.Visiveis().Count;
                DialogResult r = MessageBox.Show(this, "Desconectar este computador da sua conta do Gravata4D?" + (n > 0
                    ? "\n\n" + (n == 1 ? "A gravação pendente fica" : "As " + n + " gravações pendentes ficam")
                      + " neste computador: conectando de novo à mesma conta, dá para enviar."
                    : ""), "Gravata4W", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r == DialogResult.Yes) Desconectar(null);
            };

            // título: a última coisa a pensar, na hora de gravar
            Rot(telaGravar, "TÍTULO DA REUNIÃO (OPCIONAL)", C.F(8, FontStyle.Bold), C.Tinta2, m, S(76), p, S(18));
            titulo = new CampoTexto(C.F(11));
            titulo.SetBounds(m, S(94), p, S(38));
            titulo.Caixa.MaxLength = 120;
            telaGravar.Controls.Add(titulo);

            // Two cards of the same layout at y = 144 and y = 298, 154 units apart for cards 146
            // tall.
            MontarCanal(S(144), "VOCÊ", "seu microfone  ·  canal esquerdo", C.Voce, out cbVoce, out ondaVoce, out dbVoce, out avVoce);
            MontarCanal(S(298), "REUNIÃO", "as outras pessoas  ·  canal direito", C.Reu, out cbReu, out ondaReu, out dbReu, out avReu);
            // Lists are refilled each time they open, so devices plugged in since then appear.
            cbVoce.DropDown += (s, e) => PreencherVoce();
            cbReu.DropDown += (s, e) => PreencherReuniao();
            cbVoce.SelectedIndexChanged += (s, e) => {
                if (preenchendo || cbVoce.SelectedItem == null) return;
                var d = (Disp)cbVoce.SelectedItem;
                // An empty Id means the Windows default, for which no name is stored. Otherwise
                // the name is kept so Selecionar can find the device again if its Id changes.
                // Motor switches at once, also while recording.
                cfg.Mic = d.Id; cfg.MicNome = d.Id.Length > 0 ? d.Nome : "";
                cfg.Salvar();
                if (motor != null) motor.TrocarVoce(cfg.Mic, cfg.MicNome);
            };
            cbReu.SelectedIndexChanged += (s, e) => {
                if (preenchendo || cbReu.SelectedItem == null) return;
                var d = (Disp)cbReu.SelectedItem;
                // The saved name drops the "Só: " prefix that only the list shows (see NomeSaida).
                cfg.Saida = d.Id; cfg.SaidaNome = d.Id.Length > 0 ? NomeSaida(d.Nome) : "";
                cfg.Salvar();
                if (motor != null) motor.TrocarReuniao(cfg.Saida, cfg.SaidaNome);
            };

            // o botão principal fica entre os canais e o marcador
            btRec = new BotaoRec();
            btRec.SetBounds(m, S(456), S(80), S(80));
            telaGravar.Controls.Add(btRec);
            btRec.Click += (s, e) => Rec();

            relogio = Rot(telaGravar, "00:00:00", C.F(28, FontStyle.Regular, "Segoe UI Semilight"),
                          C.Tinta, m + S(96), S(450), S(250), S(50));
            status = Rot(telaGravar, "", C.F(9.5f), C.Tinta2, m + S(100), S(498), p - S(100), S(40));
            lkAbrir = Link(telaGravar, "Abrir esta reunião no Gravata4D", m + S(100), S(538), p - S(100), S(20));
            lkAbrir.Visible = false;

            // pendentes: gravações salvas neste computador que ainda não viraram reunião
            cPend = new Cartao();
            cPend.SetBounds(m, S(564), p, S(116));
            telaGravar.Controls.Add(cPend);
            int qp = cPend.Width, ip = S(16);
            lbPend = Rot(cPend, "PENDENTES", C.F(8, FontStyle.Bold), C.Tinta2, ip, S(10), qp - 2*ip, S(18));
            lbPendVazio = Rot(cPend, "Nenhuma. Ao concluir no botão vermelho, a gravação fica aqui para você enviar ou descartar.",
                              C.F(9), C.Tinta2, ip, S(36), qp - 2*ip, S(40));
            listaPend = new Panel { BackColor = C.Painel, AutoScroll = true, Visible = false };
            listaPend.SetBounds(ip, S(32), qp - 2*ip, S(78));
            cPend.Controls.Add(listaPend);

            // rodapé: o aviso legal é lembrete, não barreira
            var fio = new Panel { BackColor = C.Linha };
            fio.SetBounds(m, S(688), p, 1);
            telaGravar.Controls.Add(fio);
            Rot(telaGravar, "Avise as pessoas de que a reunião está sendo gravada.", C.F(8.5f), C.Tinta2, m, S(695), p - S(250), S(20));
            // Hidden until ConferirAtualizacao has a downloaded version to offer.
            lkAtualizar = Link(telaGravar, "", W - m - S(250), S(695), S(140), S(20), ContentAlignment.TopRight);
            lkAtualizar.Visible = false;
            lkAtualizar.LinkClicked += (s, e) => Atualizar(false);
            lkPasta = Link(telaGravar, "Cópias", W - m - S(100), S(695), S(100), S(20), ContentAlignment.TopRight);
            lkPasta.LinkClicked += (s, e) => Abrir(Config.PastaCopias);

            // Help opens only at Morto0 ≥ 50, the same threshold at which Tique shows the
            // clickable warning and the hand cursor.
            avVoce.Click += (s, e) => { if (motor != null && motor.Morto0 >= 50) AjudaMicrofone(); };
        }

        /// <summary>
        /// Builds one channel card and hands its combo, wave, dB label and warning label back
        /// through out parameters, so both channels share one layout.
        /// </summary>
        void MontarCanal(int y, string nome, string dica, Color cor,
                         out Combo cb, out Onda onda, out Label db, out Label av)
        {
            int W = S(560), m = S(24);
            var box = new Cartao { Faixa = cor };
            box.SetBounds(m, y, W - 2*m, S(146));
            telaGravar.Controls.Add(box);
            int p = box.Width, q = S(20);

            Rot(box, nome, C.F(10, FontStyle.Bold), cor, q, S(16), S(90), S(22));
            Rot(box, dica, C.F(8.5f), C.Tinta2, q + S(86), S(19), p - q*2 - S(160), S(18));
            db = Rot(box, "", C.F(9, FontStyle.Regular, "Consolas"), C.Tinta2, p - q - S(80), S(18), S(80), S(18), ContentAlignment.TopRight);

            cb = new Combo();
            cb.SetBounds(q, S(40), p - 2*q, S(30));
            cb.DropDownWidth = p - 2*q;
            box.Controls.Add(cb);

            onda = new Onda { Cor = cor };
            onda.SetBounds(q, S(76), p - 2*q, S(40));
            box.Controls.Add(onda);

            av = Rot(box, "", C.F(8.5f), C.Tinta2, q, S(120), p - 2*q, S(20));
            // Long device names are cut with an ellipsis instead of wrapping.
            av.AutoEllipsis = true;
        }

        void PreencherVoce()
        {
            // Item 0 is always the default entry with an empty Id, and devices from Som.Listar(1)
            // follow. If the saved microphone is found only by name, its new Id is saved and
            // passed to Motor.
            preenchendo = true;
            try
            {
                cbVoce.Items.Clear();
                cbVoce.Items.Add(new Disp { Id = "", Nome = "Padrão do Windows para chamadas" });
                foreach (var d in Som.Listar(1)) cbVoce.Items.Add(d);
                string trocou = Selecionar(cbVoce, cfg.Mic, cfg.MicNome, "");
                if (trocou != null) { cfg.Mic = trocou; cfg.Salvar(); if (motor != null) motor.TrocarVoce(cfg.Mic, cfg.MicNome); }
            }
            finally { preenchendo = false; }
        }

        void PreencherReuniao()
        {
            preenchendo = true;
            try
            {
                cbReu.Items.Clear();
                cbReu.Items.Add(new Disp { Id = "", Nome = "Todas as saídas do computador (recomendado)" });
                // Output devices get the "Só: " prefix here, and Selecionar gets the same prefix
                // so saved names still match.
                foreach (var d in Som.Listar(0)) cbReu.Items.Add(new Disp { Id = d.Id, Nome = "Só: " + d.Nome });
                string trocou = Selecionar(cbReu, cfg.Saida, cfg.SaidaNome, "Só: ");
                if (trocou != null) { cfg.Saida = trocou; cfg.Salvar(); if (motor != null) motor.TrocarReuniao(cfg.Saida, cfg.SaidaNome); }
            }
            finally { preenchendo = false; }
        }

        // "Só: " só é acrescentado na lista; fora dela, o nome guardado é o do aparelho.
        static string NomeSaida(string s)
        {
            // "Só: Alto-falantes" becomes "Alto-falantes"; Substring(4) drops the four characters
            // of "Só: ".
            return s.StartsWith("Só: ") ? s.Substring(4) : s;
        }

        // Escolhe o que estava guardado. Se o número do aparelho mudou, acha o
        // mesmo aparelho pelo nome. Devolve o número novo quando isso aconteceu,
        // para o chamador salvar.
        static string Selecionar(Combo cb, string id, string nome, string prefixo)
        {
            // The Id pass treats null as "", so an empty saved Id matches the default entry at
            // index 0. The name pass starts at 1 to skip that entry. Example: saved Id "x1" and
            // name "Fone", with "Fone" now listed under "x2": the Id pass misses, the name pass
            // selects it and returns "x2". With no match, index 0 is selected and null returned.
            int i = -1;
            for (int k = 0; k < cb.Items.Count; k++) if (((Disp)cb.Items[k]).Id == (id ?? "")) { i = k; break; }
            string porNome = null;
            if (i < 0 && !string.IsNullOrEmpty(nome))
                for (int k = 1; k < cb.Items.Count; k++)
                    if (((Disp)cb.Items[k]).Nome == prefixo + nome) { i = k; porNome = ((Disp)cb.Items[k]).Id; break; }
            cb.SelectedIndex = i < 0 ? 0 : i;
            return porNome;
        }

        void PintarConta()
        {
            // Shows "name · e-mail", the name alone, the e-mail alone, or nothing when both are
            // missing.
            string nm = (cfg.Nome ?? "").Trim();
            lbConta.Text = nm.Length > 0 ? nm + (string.IsNullOrEmpty(cfg.Email) ? "" : "  ·  " + cfg.Email)
                                         : (cfg.Email ?? "");
        }

        void MostrarGravar()
        {
            // The device lists are filled before Motor starts, so an Id rediscovered by name
            // reaches Iniciar. After a re-pair, motor already exists and is just pointed at the
            // saved devices. The status is reset only when Parado, so a recording's message is
            // kept.
            telaParear.Visible = false;
            telaGravar.Visible = true;
            PintarConta();
            PreencherVoce();
            PreencherReuniao();
            if (motor == null)
            {
                motor = new Motor();
                motor.Iniciar(cfg.Mic, cfg.Saida, cfg.MicNome, cfg.SaidaNome);
            }
            else { motor.TrocarVoce(cfg.Mic, cfg.MicNome); motor.TrocarReuniao(cfg.Saida, cfg.SaidaNome); }
            if (estado == Estado.Parado)
            {
                status.ForeColor = C.Tinta2;
                status.Text = "Pronto para gravar. Abra a reunião e clique no botão vermelho.";
            }
            tm.Start();
        }

        // ------------------------------------------------------------------
        // Gravar / concluir
        // ------------------------------------------------------------------
        void Rec()
        {
            // Clicks during Iniciando or Concluindo are ignored.
            if (estado == Estado.Parado) Comecar();
            else if (estado == Estado.Gravando) Concluir();
        }

        bool Ocupado()
        {
            // True during any transition or recording, or while a visible pending entry is still
            // uploading (subindo) or Ocupada. It gates disconnecting, updating and quitting.
            if (estado != Estado.Parado) return true;     // Comecar/Concluir em curso
            return Pendentes.Visiveis().Exists(p => p.Estado == "subindo" || p.Ocupada);
        }

        void Comecar()
        {
            // Asks the server for a recording id on a pool thread; Gravando runs only once the id
            // arrives, and until then Iniciando blocks Rec and quitting. On failure the state
            // returns to Parado, and a 401 disconnects.
            estado = Estado.Iniciando;
            btRec.Ocupado = true; btRec.Invalidate();
            lkAbrir.Visible = false;
            relogio.Text = "00:00:00";
            status.ForeColor = C.Tinta2;
            status.Text = "Conectando ao Gravata4D…";

            // Diagnostics for the server; reuniao_escolha is "todas" when the output Id is empty
            // (all outputs) and "uma" for a single device.
            var diag = Api.D("app", "Gravata4W 2.0", "so", Programa.Windows(),
                             "mic", motor.Nome0 ?? "", "reuniao", motor.Nome1 ?? "",
                             "reuniao_escolha", cfg.Saida.Length == 0 ? "todas" : "uma");
            var corpo = Api.D("titulo", titulo.Caixa.Text.Trim(), "saida", "desktop",
                              "diag", diag, "decidir", true);
            // Captured so the worker keeps using this Api even if the field is replaced meanwhile.
            var fazer = api;
            ThreadPool.QueueUserWorkItem(_ => {
                try
                {
                    var r = fazer.Json("online.php", "iniciar", corpo);
                    string id = Convert.ToString(r["id"]);
                    BeginInvoke(new Action(() => Gravando(id)));
                }
                catch (Exception ex)
                {
                    BeginInvoke(new Action(() => {
                        estado = Estado.Parado;
                        btRec.Ocupado = false; btRec.Invalidate();
                        if (ex is ApiErro erroApi && erroApi.Status == 401) Desconectar("Sua conexão com o Gravata4D acabou. Gere um código novo no navegador.");
                        else
                        {
                            status.ForeColor = C.Aviso;
                            status.Text = "Não deu para começar: " + (ex is ApiErro ? ex.Message : "sem conexão com o servidor do Gravata4D.") + " Tente de novo.";
                        }
                    }));
                }
            });
        }

        void Gravando(string id)
        {
            // The queue and Envio exist before motor.Gravar, so chunks have a consumer from the
            // first one. The entry is added and saved before recording starts, so it is already
            // listed with its copy path; LimparCopias runs after that.
            fila = new BlockingCollection<Pedaco>();
            envio = new Envio(api, id, fila, true);
            ultimaCopia = Path.Combine(Config.PastaCopias, DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + "_reuniao.wav");
            atual = new Pendente { Id = id, Titulo = titulo.Caixa.Text.Trim(), Inicio = Pendente.Agora(),
                                   Copia = ultimaCopia, Estado = "gravando", Envio = envio };
            // The add is made under Pendentes.Trava, the lock taken around Pendentes.Lista.
            lock (Pendentes.Trava) Pendentes.Lista.Add(atual);
            Pendentes.Salvar();
            LimparCopias();

            motor.Gravar(fila, ultimaCopia);
            estado = Estado.Gravando;
            btRec.Ocupado = false; btRec.Gravando = true; btRec.AccessibleName = "Concluir";
            btRec.Invalidate();
            logoTopo.Gravando = true; logoTopo.Invalidate();
            Icon = icGravando; bandeja.Icon = icGravando;
            if (!Visible)
                Avisar("Gravando", "O Gravata4W está gravando a reunião. Para concluir, clique com o botão direito no ícone.", null);
            titulo.Caixa.ReadOnly = true;
            avisouMorto = false;            // cada gravação avisa do seu microfone
        }

        void Concluir()
        {
            // Clearing atual first makes a repeated call return early. Motor is stopped before
            // Quadros is read, so the length is final. subindo means Envio is still pushing the
            // last chunks; CuidarPendentes moves the entry on when Envio ends, and Tique moves
            // Concluindo to Parado once Motor has stopped.
            if (estado != Estado.Gravando || atual == null) return;
            var p = atual;
            atual = null;
            motor.Parar();
            p.Fim = Pendente.Agora();
            p.Quadros = Interlocked.Read(ref motor.Quadros);
            p.Titulo = titulo.Caixa.Text.Trim();
            p.Estado = "subindo";
            Pendentes.Salvar();

            estado = Estado.Concluindo;
            btRec.Gravando = false; btRec.Ocupado = true; btRec.AccessibleName = "Gravar"; btRec.Invalidate();
            logoTopo.Gravando = false; logoTopo.Invalidate();
            Icon = icNormal; bandeja.Icon = icNormal; bandeja.Text = "Gravata4W";
            titulo.Caixa.ReadOnly = false;
            titulo.Caixa.Text = "";
            status.ForeColor = C.Tinta2;
            // 18000 quadros show as 00:30:00.
            status.Text = "Gravação concluída (" + Hms(p.Quadros) + "). Está em Pendentes: envie ou descarte.";
            if (!Visible && !fecharAoTerminar)
                Avisar("Gravação concluída", "Está nas pendentes do Gravata4W. Clique para enviar ou descartar.", null);
        }

        // A cada tique, resolve as pendentes cujo envio já acabou.
        // A gravação em curso é levada pelo mesmo Envio (ele traz os pedaços da fila).
        void CuidarPendentes()
        {
            // sessaoAcabou records a 401 so the disconnect happens once, after every finished upload of
            // this tick has been settled and saved.
            bool sessaoAcabou = false;
            foreach (var p in Pendentes.Visiveis())
            {
                var e = p.Envio;
                if (e == null || !e.Acabou) continue;
                // Only entries still waiting on their upload are settled here; pendente, erro and
                // enviando were decided elsewhere.
                if (p.Estado != "subindo" && p.Estado != "descartando") continue;   // já decidido

                // Dropping the Envio keeps the entry from being handled again on the next tick.
                p.Envio = null;
                if (e.Descartar)
                {
                    ApagarCopia(p);
                    Pendentes.Tirar(p);
                    status.ForeColor = C.Tinta2;
                    // Descartada tells whether the server confirmed the discard; either way the
                    // local copy and the entry go.
                    status.Text = e.Descartada ? "Gravação descartada. Nada foi para o Gravata4D."
                        : "Gravação descartada aqui; o Gravata4D não confirmou, mas ela não aparece no app.";
                }
                else if (e.Vazia)
                {
                    ApagarCopia(p);                 // nada foi gravado
                    Pendentes.Tirar(p);
                    status.ForeColor = C.Tinta2;
                    status.Text = "A gravação ficou vazia e foi descartada.";
                }
                else
                {
                    // Keeps the larger of the locally counted and server-confirmed frames.
                    p.Quadros = Math.Max(p.Quadros, e.Confirmados);
                    if (e.Fatal != null)
                    {
                        p.Estado = "erro";
                        p.Msg = e.Fatal + " A gravação inteira está na cópia deste computador.";
                        if (e.StatusFatal == 401) sessaoAcabou = true;
                    }
                    else { p.Estado = "pendente"; p.Msg = ""; }
                    Pendentes.Salvar();
                    // A send requested while still subindo (QuerEnviar) starts now, but only if
                    // the upload ended without error.
                    if (p.QuerEnviar && p.Estado == "pendente") { p.QuerEnviar = false; EnviarPend(p); }
                }
            }
            AtualizarLista();
            if (sessaoAcabou)
            {
                Desconectar("Sua conexão com o Gravata4D acabou. As gravações pendentes continuam aqui; conecte de novo para enviá-las.");
                return;
            }

            // o usuário pediu para sair e a última gravação já terminou
            if (fecharAoTerminar && !Ocupado()) { sairDeVez = true; Close(); }
        }

        // A lista só é refeita quando as pendentes mudam: redesenhar 20 vezes por
        // segundo faria os botões piscarem. A barra e o rótulo "Enviando" acompanham
        // o envio o tempo todo.
        void AtualizarLista()
        {
            var lst = Pendentes.Visiveis();
            // The signature covers Ids only, so a change inside a row does not rebuild the list;
            // Pintar below refreshes every row each tick.
            string asg = string.Join("|", lst.ConvertAll(x => x.Id).ToArray());
            if (asg != assinaturaPend)
            {
                assinaturaPend = asg;
                listaPend.SuspendLayout();
                while (listaPend.Controls.Count > 0) listaPend.Controls[0].Dispose();
                listaPend.AutoScrollPosition = Point.Empty;
                // Two rows of 40 fit the 78-high list; with more than two it scrolls, so the
                // scroll bar width is reserved.
                int lg = listaPend.ClientSize.Width - (lst.Count > 2
                         ? SystemInformation.VerticalScrollBarWidth + S(4) : 0);
                for (int i = 0; i < lst.Count; i++)     // mais novas em cima
                {
                    // Row i shows lst[Count − 1 − i]: with three entries, row 0 shows the one
                    // added last.
                    var ln = new LinhaPendente(lst[lst.Count - 1 - i], lg);
                    ln.Location = new Point(0, i * S(40));
                    // Handlers read ln.P, so each row acts on its own recording.
                    ln.Enviar.Click += (s, e) => EnviarPend(ln.P);
                    ln.Descartar.Click += (s, e) => DescartarPend(ln.P);
                    listaPend.Controls.Add(ln);
                }
                listaPend.ResumeLayout();
                lbPend.Text = lst.Count == 0 ? "PENDENTES"
                           : lst.Count == 1 ? "1 GRAVAÇÃO PENDENTE"
                           : lst.Count + " GRAVAÇÕES PENDENTES";
                lbPend.ForeColor = lst.Count > 0 ? C.Aviso : C.Tinta2;
                listaPend.Visible = lst.Count > 0;
                lbPendVazio.Visible = lst.Count == 0;
            }
            foreach (Control c in listaPend.Controls) ((LinhaPendente)c).Pintar();
        }

        void EnviarPend(Pendente p)
        {
            if (p.Ocupada || p.Estado == "gravando") return;    // ela é a atual: sobe sozinha
            if (p.Estado == "subindo") { p.QuerEnviar = true; Pendentes.Salvar(); return; } // Concluindo em curso

            // enviadoEm is taken once, so every retry sends the same time.
            p.Estado = "enviando";
            p.Msg = "";
            var fazer = api;
            string enviadoEm = Pendente.Agora();
            ThreadPool.QueueUserWorkItem(_ => {
                string rel = null, erro = null; bool vazia = false; int st = 0;
                // Up to four tries. A success breaks out; an ApiErro in 400–499 stops at once with
                // its message and status; other failures wait 2, 4, 6 and 8 s, including after the
                // last try, so Enviada can be reached only after about 20 s of waiting.
                for (int t = 0; t < 4; t++)
                {
                    try
                    {
                        var r = fazer.Json("online.php", "enviar", Api.D(
                            "id", p.Id, "gravado_em", p.Inicio, "gravado_fim", p.Fim, "enviado_em", enviadoEm));
                        // vazia is true only when the reply holds the boolean true; a missing or
                        // null rel becomes "".
                        vazia = r.TryGetValue("vazia", out var v) && true.Equals(v);
                        rel = r.TryGetValue("rel", out v) && v != null ? Convert.ToString(v) : "";
                        erro = null;
                        break;
                    }
                    catch (ApiErro ex) { erro = ex.Message; st = ex.Status; if (ex.Status >= 400 && ex.Status < 500) break; }
                    catch (Exception ex) { erro = "sem conexão com o Gravata4D (" + ex.Message + ")."; }
                    Thread.Sleep(2000 * (t + 1));      // 2, 4, 6, 8 s
                }
                try
                {
                    BeginInvoke(new Action(() => Enviada(p, rel, vazia, erro, st)));
                }
                catch { }   // fechou a janela; os pendentes salvos resolvem depois
            });
        }

        void Enviada(Pendente p, string rel, bool vazia, string erro, int st)
        {
            // On failure the entry stays as erro with a message. A 410 means the server no longer
            // has it, and the hint depends on whether the local copy exists; a 401 also
            // disconnects.
            if (erro != null)
            {
                p.Estado = "erro";
                p.Msg = st == 410
                    ? "Esta gravação não está mais no servidor." + (string.IsNullOrEmpty(p.Copia) || !File.Exists(p.Copia)
                        ? " Descartar tira da lista."
                        : " Se quiser guardar o áudio, copie o arquivo em Cópias antes de descartar.")
                    : "Não enviou: " + Primeira(erro) + " Clique em Enviar para tentar de novo.";
                Pendentes.Salvar();
                if (st == 401) Desconectar("Sua conexão com o Gravata4D acabou. As gravações pendentes continuam aqui; conecte de novo para enviá-las.");
                return;
            }
            // On success the entry leaves Pendentes; an empty recording only updates the status.
            Pendentes.Tirar(p);
            if (vazia)
            {
                status.ForeColor = C.Tinta2;
                status.Text = "A gravação ficou vazia e foi descartada.";
                return;
            }
            ultimoRel = rel ?? "";
            string quem = string.IsNullOrEmpty(p.Titulo) ? "a reunião" : "“" + p.Titulo + "”";
            status.ForeColor = C.Voce;
            status.Text = "Enviada: " + quem + " (" + Hms(p.Quadros) + "). A transcrição e o resumo chegam em alguns minutos.";
            // rel is escaped into the "#/r/" fragment; without rel the link goes to the app
            // itself.
            string url = string.IsNullOrEmpty(rel) ? cfg.App : cfg.App + "#/r/" + Uri.EscapeDataString(rel);
            if (!string.IsNullOrEmpty(rel))
            {
                lkAbrir.Visible = true;
                lkAbrir.Links.Clear();
                lkAbrir.Links.Add(0, lkAbrir.Text.Length, url);
                // Removing before adding keeps exactly one handler however many sends succeed.
                lkAbrir.LinkClicked -= AbrirLink;
                lkAbrir.LinkClicked += AbrirLink;
            }
            if (!Visible)
                Avisar("Reunião no Gravata4D", "Enviada! A transcrição e o resumo chegam em alguns minutos. Clique para abrir.", url);
        }

        void DescartarPend(Pendente p)
        {
            // The default button is No, so Enter does not delete.
            if (p.Ocupada || p.Estado == "gravando") return;
            string qual = string.IsNullOrEmpty(p.Titulo) ? "esta gravação" : "a gravação “" + p.Titulo + "”";
            if (MessageBox.Show(this, "Apagar " + qual + " (" + Pendentes.Quando(p) + ")?\n\nNada vai para o Gravata4D e a cópia deste computador também é apagada. Não dá para desfazer.",
                    "Gravata4W", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            // Checked again after the dialog, because Tique keeps running while it is open and may
            // have changed or removed p.
            if (p.Ocupada || !Pendentes.Visiveis().Contains(p)) return;

            // se ainda está subindo, quem descarta é o próprio envio
            if (p.Estado == "subindo" && p.Envio != null)
            {
                // Envio discards on its own when it finishes, and CuidarPendentes then removes the
                // entry.
                p.Envio.Descartar = true;
                p.Estado = "descartando";
                return;
            }

            p.Estado = "descartando";
            p.Msg = "";
            var fazer = api;
            ThreadPool.QueueUserWorkItem(_ => {
                string erro = null;
                // Retries like EnviarPend. An ApiErro in 400–499 ends with erro null, so
                // Descartada treats it as discarded; other ApiErro keep their message and retry.
                for (int t = 0; t < 4; t++)
                {
                    try
                    {
                        fazer.Json("online.php", "descartar", Api.D("id", p.Id));
                        erro = null;
                        break;
                    }
                    catch (ApiErro ex) { erro = null; if (ex.Status >= 400 && ex.Status < 500) break; erro = ex.Message; }
                    catch (Exception ex) { erro = "sem conexão com o Gravata4D (" + ex.Message + ")."; }
                    Thread.Sleep(2000 * (t + 1));
                }
                try
                {
                    BeginInvoke(new Action(() => Descartada(p, erro)));
                }
                catch { }
            });
        }

        void Descartada(Pendente p, string erro)
        {
            // On failure the entry goes back to pendente with the message, so the user can try
            // again.
            if (erro != null)
            {
                p.Estado = "pendente";
                p.Msg = "Não descartou: " + erro;
                Pendentes.Salvar();
                return;
            }
            ApagarCopia(p);
            Pendentes.Tirar(p);
            status.ForeColor = C.Tinta2;
            status.Text = "Gravação descartada. Nada foi para o Gravata4D.";
        }

        static void ApagarCopia(Pendente p)
        {
            // Any failure to delete is ignored.
            try { if (!string.IsNullOrEmpty(p.Copia) && File.Exists(p.Copia)) File.Delete(p.Copia); } catch { }
        }

        // Guarda as dez gravações mais novas e as que ainda estão nas pendentes.
        static void LimparCopias()
        {
            // Names are sorted in descending order, and the yyyy-MM-dd_HHmmss prefix makes that
            // newest first. Files from index 9 on are deleted unless a pending entry still holds
            // them (Pendentes.Copias); any failure is ignored.
            try
            {
                var guardar = Pendentes.Copias();
                var nomes = new List<string>(Directory.GetFiles(Config.PastaCopias, "*.wav"));
                nomes.Sort();
                nomes.Reverse();                  // a data no nome as coloca em ordem
                for (int i = 9; i < nomes.Count; i++)
                    if (!guardar.Contains(nomes[i])) try { File.Delete(nomes[i]); } catch { }
            }
            catch { }
        }

        internal static string Hms(long quadros)
        {
            // A quadro is a tenth of a second: 36610 quadros give 3661 s, shown as 01:01:01.
            long s = quadros / 10; return string.Format("{0:00}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
        }

        void AbrirLink(object s, LinkLabelLinkClickedEventArgs e) { Abrir(Convert.ToString(e.Link.LinkData)); }

        void Tique()
        {
            if (motor == null) return;
            // Motor.Trava is held while the two 240-entry histories and the position are copied,
            // so each wave is drawn from one consistent snapshot.
            lock (motor.Trava)
            {
                Array.Copy(motor.H0, ondaVoce.Hist, 240);
                Array.Copy(motor.H1, ondaReu.Hist, 240);
                ondaVoce.Pos = ondaReu.Pos = motor.HPos;
            }
            ondaVoce.Nivel = motor.N0; ondaReu.Nivel = motor.N1;
            ondaVoce.Invalidate(); ondaReu.Invalidate();
            // The shown dB is the level minus 100: N0 = 70 shows "-30 dB".
            dbVoce.Text = (motor.N0 - 100) + " dB";
            dbReu.Text = (motor.N1 - 100) + " dB";

            // O microfone da gravação não pode falhar sem dar notícia. Quatro sinais:
            //  - o aparelho escolhido sumiu e a gravação seguiu por outro;
            //  - o aparelho não manda som nenhum;
            //  - o microfone está mudo há muito tempo, gravando;
            //  - e, na reunião, se nenhum som chega há muito tempo.
            bool r = estado == Estado.Gravando;
            // Counts are in tenths, so 50 is 5 s without any signal.
            bool morto = motor.Morto0 >= 50;
            string falta = motor.Falta0;
            // One message, in order of priority: a missing device with a named fallback, then no
            // signal, then a muted microphone for 300 tenths (30 s) while recording. Silencio0 =
            // 450 shows "45 s".
            Aviso(avVoce, motor.Erro0, motor.Nome0,
                  falta != null && !string.IsNullOrEmpty(motor.Nome0)
                    ? falta + " desligado. Gravando pelo: " + motor.Nome0
                    : morto ? "Este microfone não manda som. Fale algo; se a onda não mexer, clique aqui."
                    : r && motor.Silencio0 >= 300 ? "Seu microfone está mudo há " + (motor.Silencio0 / 10) + " s. É o microfone certo?" : null);

            // dispositivo que sumiu a meio da gravação: o programa segue ouvindo o outro
            if (falta != null && !string.IsNullOrEmpty(motor.Nome0))
            {
                // One balloon per missing device name, only while recording with the window
                // hidden.
                if (r && !Visible && avisouFalta != falta)
                {
                    avisouFalta = falta;
                    Avisar("Gravata4W: " + falta + " desligado", "A gravação continua pelo " + motor.Nome0 + ".", null);
                }
            }
            // Reset when the device is back, so a later loss warns again.
            if (falta == null) avisouFalta = null;
            avVoce.Cursor = morto ? Cursors.Hand : Cursors.Default;
            if (morto)
            {
                if (r && !Visible && !avisouMorto && motor.Morto0 >= 100)   // 10 s com o aviso no balão, sem clique nenhum
                {
                    avisouMorto = true;
                    Avisar("Gravata4W: o microfone não manda som", "A reunião está sendo gravada, mas sem a sua voz. Clique para ver o que fazer.", null);
                }
            }
            // The meeting channel warns after 600 tenths (60 s) of silence while recording.
            Aviso(avReu, motor.Erro1, motor.Nome1,
                  r && motor.Silencio1 >= 600 ? "Não chega som da reunião há " + motor.Silencio1 / 10 + " s. Ela está tocando neste computador?" : null);

            if (estado == Estado.Gravando)
                relogio.Text = Hms(Interlocked.Read(ref motor.Quadros));

            if (estado == Estado.Gravando)
            {
                btRec.Pulso += 0.18f; btRec.Invalidate();
                // A fatal Envio error or Motor stopping on its own concludes the recording; return
                // skips CuidarPendentes until the next tick.
                if (envio.Fatal != null || !motor.Gravando)
                {
                    Concluir();
                    return;
                }
                else
                {
                    if (envio.Aviso != null)
                    {
                        status.ForeColor = C.Aviso;
                        status.Text = "Sem internet: a gravação continua aqui e sobe quando ela voltar (" + envio.NaFila + " pedaço(s) esperando).";
                    }
                    else { status.ForeColor = C.Tinta2; status.Text = "Gravando  ·  para concluir, clique no botão vermelho"; }
                    bandeja.Text = "Gravata4W  ·  gravando " + Hms(Interlocked.Read(ref motor.Quadros));
                }
            }
            else if (estado == Estado.Concluindo && !motor.Gravando)
            {
                estado = Estado.Parado;
                btRec.Ocupado = false; btRec.Invalidate();
            }

            CuidarPendentes();
        }

        // O passo a passo de quando o microfone liga mas não manda som.
        void AjudaMicrofone()
        {
            // Information only; the device is changed in the list, not here.
            MessageBox.Show(this, "O Windows abriu o microfone “" + motor.Nome0 + "”, mas ele não manda som nenhum, nem o ruído da sala.\n\n"
                + "Se for um fone Bluetooth:\n"
                + "•  Ele pode estar ligado também ao celular, que fica com o microfone. Desligue o Bluetooth do celular ou desconecte o fone dele.\n"
                + "•  No Windows, abra Configurações › Bluetooth e dispositivos, clique em Desconectar no fone e depois em Conectar.\n"
                + "•  Confira se o microfone não está no mudo no próprio fone.\n\n"
                + "Ou escolha outro microfone na lista acima (o do computador ou o da câmera). A troca vale na hora, mesmo gravando.",
                "Gravata4W: microfone sem som",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // //////////////////////////////////////////////////////////////////
        // Atualização automática
        // //////////////////////////////////////////////////////////////////

        // Confere se há versão nova: a primeira vez 15 s depois de abrir, e
        // depois de hora em hora.
        void ConferirAtualizacao()
        {
            // Na pasta de desenvolvimento não: ali a versão vem do projeto,
            // não do servidor no ar. Para testar este caminho, com a variável
            // GRAVATA4W_ATUALIZAR=1.
            if (Config.Raiz != null
                && Environment.GetEnvironmentVariable("GRAVATA4W_ATUALIZAR") != "1") return;
            // A download starts only when nothing is downloaded yet, none is running and the time
            // has come. proxConferir moves ahead before the thread starts, so even a failed check
            // waits an hour. The result is applied on the UI thread.
            if (novoExe == null && !conferindo && DateTime.Now >= proxConferir)
            {
                conferindo = true;
                proxConferir = DateTime.Now.AddHours(1);
                ThreadPool.QueueUserWorkItem(_ => {
                    string v = null, exe = null;
                    try { exe = Atualizacao.Baixar(cfg, out v); } catch (Exception ex) { Programa.Anotar("atualização: " + ex.Message); }
                    try
                    {
                        BeginInvoke(new Action(() => { conferindo = false; if (exe != null) { novoExe = exe; novaVersao = v; } }));
                    }
                    catch { }
                });
            }
            // A downloaded version waits while Ocupado, and the link stays hidden meanwhile.
            if (novoExe == null || Ocupado())
            {
                if (lkAtualizar.Visible) lkAtualizar.Visible = false;
                return;
            }

            bool dev = Config.Raiz != null;      // pasta de desenvolvimento: troca sem esperar o clique

            // Sem a janela aberta, não há o que mostrar: troca de uma vez, no
            // escondido. Na pasta de desenvolvimento, a mesma troca: lá o
            // programa é recopiado o tempo todo.
            if (!Visible || dev) { Atualizar(!Visible); return; }
            // The pairing screen has no place for the link.
            if (!telaGravar.Visible) return;

            if (!lkAtualizar.Visible)
            {
                lkAtualizar.Text = "Atualizar para a " + novaVersao;
                lkAtualizar.Visible = true;
            }
        }

        // Troca o programa pela versão nova e reinicia, ou, se não der, avisa
        // de que precisa baixar a versão nova.
        void Atualizar(bool naBandeja)
        {
            // novoExe is cleared before trying, so a failed swap is not retried every second; on
            // failure a balloon links to the download folder.
            if (novoExe == null || Ocupado()) return;
            string exe = novoExe;
            novoExe = null;
            lkAtualizar.Visible = false;

            if (Atualizacao.Trocar(exe, naBandeja))
            {
                sairDeVez = true;
                Close();
                return;
            }
            Avisar("Gravata4W: versão " + novaVersao + " disponível",
                   "Não consegui me atualizar nesta pasta. Clique para baixar a versão nova.",
                   Atualizacao.Pasta(cfg) + "Gravata4W.exe");
        }

        static void Aviso(Label l, string erro, string nome, string silencio)
        {
            string txt; Color cor;
            // Error beats silence warning, which beats "Ouvindo: name"; text and colour are set
            // only when they differ, so 20 ticks a second do not keep resetting them.
            if (erro != null) { txt = "⚠  " + Primeira(erro); cor = C.Aviso; }
            else if (silencio != null) { txt = "⚠  " + silencio; cor = C.Aviso; }
            else { txt = string.IsNullOrEmpty(nome) ? "" : "Ouvindo: " + nome; cor = C.Tinta2; }
            if (l.Text != txt) l.Text = txt;
            if (l.ForeColor != cor) l.ForeColor = cor;
        }

        /// <summary>
        /// Capitalizes and ends with a period: "sem rede" becomes "Sem rede."; an empty string is
        /// returned as is.
        /// </summary>
        static string Primeira(string s) { return s.Length == 0 ? s : char.ToUpper(s[0]) + s.Substring(1) + (s.EndsWith(".") ? "" : "."); }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Fechar a janela só a esconde na bandeja; sair é pelo menu do ícone.
            if (!sairDeVez && e.CloseReason == CloseReason.UserClosing && !saindo)
            {
                e.Cancel = true;
                EsconderNaBandeja();
                return;
            }
            if (!sairDeVez && e.CloseReason == CloseReason.UserClosing)
            {
                // Reset so a later click on the close button hides again.
                saindo = false;
                if (estado == Estado.Iniciando)    // pedindo o id ao servidor: não sai agora
                {
                    e.Cancel = true;
                    return;
                }
                if (estado == Estado.Gravando)
                {
                    // Parar a gravação é irreversível e uma reunião dura horas.
                    // "Sair" tem de pedir confirmação, como o "Desconectar" faz.
                    e.Cancel = true;
                    Mostrar();
                    var r = MessageBox.Show(this, "Você está gravando (" + Hms(Interlocked.Read(ref motor.Quadros)) + ").\n\nConcluir a gravação e sair? Ela fica nas pendentes, para você enviar ou descartar quando abrir o Gravata4W de novo.",
                        "Gravata4W", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r == DialogResult.Yes) { fecharAoTerminar = true; Concluir(); }
                    return;
                }
                if (Ocupado())
                {
                    // A última pode estar no meio do envio: sair agora deixa o que
                    // faltar só na cópia deste computador.
                    e.Cancel = true;
                    Mostrar();
                    var r = MessageBox.Show(this, "Ainda estou mandando o final de uma gravação para o Gravata4D.\n\nSim: sair agora. Ela fica nas pendentes, mas o pedaço que faltar fica só na cópia deste computador.\nNão: esperar terminar e sair sozinho.",
                        "Gravata4W", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
                    if (r == DialogResult.Yes) { sairDeVez = true; Close(); }
                    else if (r == DialogResult.No) { fecharAoTerminar = true; }
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // The timer stops first so Tique does not run against a disposed icon or a stopped
            // Motor.
            tm.Stop();
            bandeja.Visible = false;    // senão o ícone fica preso até a pessoa passar o mouse
            bandeja.Dispose();
            if (motor != null) motor.Sair();
            base.OnFormClosed(e);
        }
    }
}
