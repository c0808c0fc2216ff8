/*
 * Tests for the Gravata4W desktop recorder, run one at a time because they share process-wide
 * state: the static Config folders, Pendentes.Lista, Programa.NaBandeja and the APARELHOS
 * variable. Each test gets a fresh Ambiente with a temp folder, WAV files standing for devices and
 * a Servidor on a free loopback port; disposal stops the server and deletes the folder. Tests pair
 * by code and token, start sessions, feed chunks to Envio through a BlockingCollection, drive
 * Motor, and drive Janela on an STA thread through NaJanela, reaching private members by
 * reflection. The last three copy the built program into the temp folder and run it under mono
 * with its own HOME and XDG_CONFIG_HOME, then check the files it leaves.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Gravata4W;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Testes
{
    /// <summary>A temporary data folder, sample devices and the server stand-in on a free port.</summary>
    internal class Ambiente : IDisposable
    {
        /// <summary>
        /// A new GUID per instance gives each test its own tree, which Dispose removes.
        /// </summary>
        public readonly string Pasta = Path.Combine(Path.GetTempPath(), "gravata4w-" + Guid.NewGuid().ToString("N"));
        public readonly string Url;
        public Servidor.Servidor Srv;

        public Ambiente()
        {
            // Port 0 makes the OS pick a free loopback port; the listener is stopped at once so
            // Servidor can bind that port through Url.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Url = "http://localhost:" + ((IPEndPoint)l.LocalEndpoint).Port + "/";
            l.Stop();
            // These are static, so every Config reader in the process now writes data and copies
            // inside the temp tree.
            Config.Pasta = Path.Combine(Pasta, "dados");
            Config.PastaCopias = Path.Combine(Pasta, "copias");
            // The tests expect the devices to be listed from this folder: files under captura are
            // capture devices and files under saida are outputs, named after the file.
            Environment.SetEnvironmentVariable("APARELHOS", Path.Combine(Pasta, "aparelhos"));
            // The recording test expects these amplitudes back, the microphone in the left channel
            // and the output in the right, of a 16 kHz stereo copy.
            Tom("captura/Microfone.wav", new WaveFormat(16000, 16, 1), 0.5f);
            Tom("saida/Alto-falantes.wav", new WaveFormat(44100, 16, 2), 0.25f);
            Ligar();
        }

        /// <summary>
        /// The data folder decides what the server remembers: the default "srv" keeps tokens across
        /// a restart, while another name gives a server that never issued them. Both share the
        /// downloads folder.
        /// </summary>
        public void Ligar(string dados = "srv")
        {
            // A new server on the same Url, so an Api built earlier still reaches it.
            Srv = new Servidor.Servidor(Url, Path.Combine(Pasta, dados), Path.Combine(Pasta, "downloads"));
            Srv.Iniciar();
        }

        /// <summary>
        /// The name and email are what pairing later returns; the code comes back as XXXX-XXXX.
        /// </summary>
        public string Codigo() { using (var w = new WebClient()) return w.DownloadString(Url + "codigo?nome=Ana&email=ana@exemplo.br"); }

        public Api Pareada() { return new Api(Url, Token()); }

        /// <summary>
        /// An Api with a null token trades a fresh pairing code for the session token.
        /// </summary>
        public string Token() { return (string)new Api(Url, null).Json("desktop.php", "parear", Api.D("codigo", Codigo(), "maquina", "pc"))["token"]; }

        public Config Cfg(string token)
        {
            return new Config { Servidor = Url, App = Url + "app/", Token = token, Mic = "", MicNome = "", Saida = "", SaidaNome = "" };
        }

        public string Iniciar(Api api)
        {
            // The returned id names the session for Envio and for the server's own copy,
            // srv/<id>.wav.
            return (string)api.Json("online.php", "iniciar", Api.D("titulo", "T", "saida", "desktop", "diag", Api.D(), "decidir", true))["id"];
        }

        /// <summary>A one-second sample device: a 440 Hz tone of that amplitude in every channel.</summary>
        public void Tom(string nome, WaveFormat f, float amp)
        {
            // Relative names such as captura/Microfone.wav put the file in the device folder of
            // that kind.
            string arq = Path.Combine(Pasta, "aparelhos", nome);
            Directory.CreateDirectory(Path.GetDirectoryName(arq));
            // SampleRate frames make one second; every channel gets the same sample. A sine of
            // peak amp has an RMS of amp/√2, so 0.5 gives about 0.354 and 0.25 about 0.177.
            using (var w = new WaveFileWriter(arq, f))
                for (int i = 0; i < f.SampleRate; i++)
                    for (int c = 0; c < f.Channels; c++) w.WriteSample(amp * (float)Math.Sin(2 * Math.PI * 440 * i / f.SampleRate));
        }

        /// <summary>
        /// Polls every 50 ms and fails the test through Assert once ms have passed; a condition
        /// already true returns at once.
        /// </summary>
        public static void Esperar(Func<bool> cond, int ms = 15000)
        {
            var t = Stopwatch.StartNew();
            while (!cond()) { Assert.True(t.ElapsedMilliseconds < ms, "tempo esgotado"); Thread.Sleep(50); }
        }

        public void Dispose()
        {
            // Stopping the server first releases its files; any failure to delete the folder is
            // ignored.
            Srv.Parar();
            try { Directory.Delete(Pasta, true); } catch { }
        }
    }

    /// <summary>The window run as Programa runs it, on a thread of its own.</summary>
    internal sealed class NaJanela : IDisposable
    {
        public Janela J;
        readonly Thread linha;

        public NaJanela(Config cfg)
        {
            // The window is built inside the lambda so it belongs to the thread whose message loop
            // Programa.Rodar runs; as a background thread it cannot keep the test process alive.
            linha = new Thread(() => Programa.Rodar(J = new Janela(cfg))) { IsBackground = true };
            // WinForms needs a single-threaded apartment, and it must be set before Start.
            linha.SetApartmentState(ApartmentState.STA);
            linha.Start();
            // Invoke needs a window handle, so nothing may call F before this wait ends.
            Ambiente.Esperar(() => J != null && J.IsHandleCreated);
        }

        /// <summary>Runs f on the window's thread.</summary>
        public T F<T>(Func<T> f) { return (T)J.Invoke(f); }

        /// <summary>
        /// Reads a private instance field by name on the window's thread; a wrong name makes
        /// GetField return null and the call throw.
        /// </summary>
        public T Campo<T>(string nome) { return F(() => (T)typeof(Janela).GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(J)); }

        public void Dispose()
        {
            // Close alone only hides the window (see the tray test), so the private sairDeVez flag
            // is set first to make it really close and let Rodar return. The Join result is
            // ignored.
            F(() => { typeof(Janela).GetField("sairDeVez", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(J, true); J.Close(); return 0; });
            linha.Join(10000);
        }
    }

    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own Ambiente and server.
    /// </summary>
    public class Testes : IDisposable
    {
        readonly Ambiente amb = new Ambiente();
        public void Dispose() { amb.Dispose(); }

        /// <summary>
        /// Root mean square; Average throws on an empty array.
        /// </summary>
        static float Rms(float[] x) { return (float)Math.Sqrt(x.Average(v => v * v)); }

        /// <summary>
        /// Checks the copy is 16 kHz, 16-bit stereo, then splits each frame into its left and right
        /// sample until ReadNextSampleFrame returns null.
        /// </summary>
        static void Canais(string wav, out float[] esq, out float[] dir)
        {
            var l = new List<float>(); var r = new List<float>();
            using (var f = new WaveFileReader(wav))
            {
                Assert.Equal(new WaveFormat(16000, 16, 2), f.WaveFormat);
                float[] q;
                while ((q = f.ReadNextSampleFrame()) != null) { l.Add(q[0]); r.Add(q[1]); }
            }
            esq = l.ToArray(); dir = r.ToArray();
        }

        [Fact]
        public void Pareamento_e_sessao()
        {
            string cod = amb.Codigo();
            // Four plus four uppercase letters or digits around a hyphen.
            Assert.Matches("^[A-Z0-9]{4}-[A-Z0-9]{4}$", cod);
            // A leading space, no hyphen and lowercase letters: the server must still accept the
            // code.
            var r = new Api(amb.Url, null).Json("desktop.php", "parear", Api.D("codigo", " " + cod.Replace("-", "").ToLower(), "maquina", "pc"));
            Assert.Equal("Ana", r["nome"]);
            Assert.Equal("ana@exemplo.br", r["email"]);
            // A code that has been used once is refused with status 400 and a message.
            var usado = Assert.Throws<ApiErro>(() => new Api(amb.Url, null).Json("desktop.php", "parear", Api.D("codigo", cod, "maquina", "pc")));
            Assert.Equal(400, usado.Status);
            Assert.NotEmpty(usado.Message);

            var api = new Api(amb.Url, (string)r["token"]);
            amb.Srv.Parar();
            // With the server down the call must fail some other way than ApiErro, which carries
            // an HTTP status.
            Assert.IsNotType<ApiErro>(Record.Exception(() => api.Json("desktop.php", "eu", null)));
            amb.Ligar();                               // a restart keeps the token
            Assert.Equal("Ana", api.Json("desktop.php", "eu", null)["nome"]);
            amb.Srv.Parar();
            amb.Ligar("outro");                        // a server that never knew it
            // A token the server has never seen gets 401.
            Assert.Equal(401, Assert.Throws<ApiErro>(() => api.Json("desktop.php", "eu", null)).Status);
        }

        [Fact]
        public void Gravacao_sobe_em_pedacos_e_vira_reuniao()
        {
            var api = amb.Pareada();
            string id = amb.Iniciar(api);
            var fila = new BlockingCollection<Pedaco>();
            var envio = new Envio(api, id, fila, true);
            var m = new Motor();
            // Empty Ids and names leave the choice to Motor, which takes the first capture and the
            // first output.
            m.Iniciar("", "", "", "");
            Assert.Equal("Microfone", m.Nome0);
            Assert.Equal("Alto-falantes", m.Nome1);
            string copia = Path.Combine(Config.PastaCopias, "c.wav");
            m.Gravar(fila, copia);
            // One quadro is 1600 frames, 100 ms at 16 kHz, so 55 quadros is about 5.5 s of audio.
            Ambiente.Esperar(() => Interlocked.Read(ref m.Quadros) >= 55);
            m.Parar();
            long q = m.Quadros;
            Thread.Sleep(300);
            // After Parar the count must stay still for 300 ms.
            Assert.Equal(q, m.Quadros);
            Assert.False(m.Gravando);
            Ambiente.Esperar(() => envio.Acabou);
            m.Sair();
            Assert.Null(envio.Fatal);
            // Every quadro Motor counted must be confirmed by the server.
            Assert.Equal(q, envio.Confirmados);

            Canais(copia, out var esq, out var dir);
            // 1600 samples per channel per quadro: 55 quadros give 88000 samples.
            Assert.Equal(q * 1600, esq.Length);
            // Skip(8000) leaves out the first half second at 16 kHz; 0.354 falls inside the range.
            Assert.InRange(Rms(esq.Skip(8000).ToArray()), 0.3f, 0.4f);    // the microphone, 0.5 peak
            Assert.InRange(Rms(dir.Skip(8000).ToArray()), 0.15f, 0.2f);   // the meeting, 0.25 peak
            // The local copy has a 46-byte header and the server's file a 44-byte one; the audio
            // bytes after them must be identical.
            Assert.Equal(File.ReadAllBytes(copia).Skip(46), File.ReadAllBytes(Path.Combine(amb.Pasta, "srv", id + ".wav")).Skip(44));

            // Concluding the session reports a recording that is not empty and a non-empty rel.
            var r = api.Json("online.php", "enviar", Api.D("id", id, "gravado_em", Pendente.Agora(), "gravado_fim", Pendente.Agora(), "enviado_em", Pendente.Agora()));
            Assert.False((bool)r["vazia"]);
            Assert.NotEmpty((string)r["rel"]);
            // Once concluded, the session id is gone: 410.
            Assert.Equal(410, Assert.Throws<ApiErro>(() => api.Json("online.php", "enviar", Api.D("id", id))).Status);
        }

        /// <summary>
        /// 50 quadros of 6400 bytes, 1600 stereo 16-bit frames each, so 320000 bytes or 5 s per
        /// chunk.
        /// </summary>
        static Pedaco P(int n) { return new Pedaco { N = n, Quadros = 50, Dados = new byte[50 * 6400] }; }

        [Fact]
        public void Sem_rede_espera_e_sobe_quando_volta()
        {
            var api = amb.Pareada();
            string id = amb.Iniciar(api);
            // The server is down before Envio starts, so its first send fails.
            amb.Srv.Parar();
            var fila = new BlockingCollection<Pedaco> { P(0), P(1) };
            var envio = new Envio(api, id, fila, true);
            Ambiente.Esperar(() => envio.Aviso != null);
            // Both chunks are still counted as queued while the network is away.
            Assert.Equal(2, envio.NaFila);
            amb.Ligar();
            fila.Add(P(1));                            // the same chunk twice is kept once
            fila.CompleteAdding();
            Ambiente.Esperar(() => envio.Acabou);
            Assert.Null(envio.Aviso);
            Assert.Null(envio.Fatal);
            // Two distinct chunks of 50 quadros: the second copy of N=1 adds nothing.
            Assert.Equal(100, envio.Confirmados);
        }

        [Fact]
        public void Envio_recusado_vazio_e_descartado()
        {
            var api = amb.Pareada();
            var fila = new BlockingCollection<Pedaco> { P(0), P(1) };
            // An unknown session id is refused with 410, which ends the sender even though the
            // queue was never completed.
            var recusado = new Envio(api, "nao-existe", fila, true);
            Ambiente.Esperar(() => recusado.Acabou);
            Assert.Equal(410, recusado.StatusFatal);
            Assert.NotNull(recusado.Fatal);
            // Of the two chunks one is left in the collection.
            Assert.Single(fila);               // nothing more was sent

            var vazia = new BlockingCollection<Pedaco>();
            // A queue completed with no chunks ends as Vazia.
            vazia.CompleteAdding();
            var e = new Envio(api, amb.Iniciar(api), vazia, true);
            Ambiente.Esperar(() => e.Acabou);
            Assert.True(e.Vazia);

            string id = amb.Iniciar(api);
            var resto = new BlockingCollection<Pedaco> { P(0) };
            // Descartar is set before the queue is completed; the session then ends discarded and
            // is gone on the server.
            var d = new Envio(api, id, resto, true) { Descartar = true };
            resto.CompleteAdding();
            Ambiente.Esperar(() => d.Acabou);
            Assert.True(d.Descartada);
            Assert.Equal(410, Assert.Throws<ApiErro>(() => api.Json("online.php", "enviar", Api.D("id", id))).Status);
        }

        [Fact]
        public void Microfone_mudo_desligado_e_de_volta()
        {
            // A silent 48 kHz stereo capture device; listing is by name, so it comes after
            // Microfone.
            amb.Tom("captura/Zero.wav", new WaveFormat(48000, 16, 2), 0);
            var mics = Som.Listar(1);
            Assert.Equal(new[] { "Microfone", "Zero" }, mics.Select(d => d.Nome));
            var m = new Motor();
            m.Iniciar(mics[1].Id, "", mics[1].Nome, "");
            try
            {
                Assert.Equal("Zero", m.Nome0);
                // Morto0 counts silence on the chosen microphone; a zero tone raises it.
                Ambiente.Esperar(() => m.Morto0 >= 20);
                string zero = Path.Combine(amb.Pasta, "aparelhos", "captura", "Zero.wav");
                // Renaming the file removes the device: Motor must note Zero as missing and fall
                // back to Microfone.
                File.Move(zero, zero + ".fora");
                Ambiente.Esperar(() => m.Falta0 == "Zero" && m.Nome0 == "Microfone");
                // On the working microphone the silence count drops to 0 and N0 keeps rising.
                Ambiente.Esperar(() => m.Morto0 == 0 && m.N0 > 90);
                // Restoring the file brings the chosen microphone back and clears Falta0.
                File.Move(zero + ".fora", zero);
                Ambiente.Esperar(() => m.Falta0 == null && m.Nome0 == "Zero");

                m.TrocarReuniao("sumiu", "Fone");      // a missing output: every output
                Ambiente.Esperar(() => m.Nome1 == "Alto-falantes" && m.Erro1 == null);
            }
            finally { m.Sair(); }
        }

        [Fact]
        public void Pendentes_de_um_programa_que_acabou_voltam()
        {
            // One entry per state, each with its own copy name.
            foreach (var e in new[] { "gravando", "subindo", "enviando", "descartando", "erro", "pendente" })
                Pendentes.Lista.Add(new Pendente { Id = e, Estado = e, Copia = e + ".wav", Inicio = Pendente.Agora() });
            // An entry still recording is not listed as pending.
            Assert.DoesNotContain(Pendentes.Visiveis(), p => p.Id == "gravando");
            Pendentes.Salvar();
            Pendentes.Carregar();
            // After a reload the in-progress states (gravando, subindo, enviando, descartando)
            // come back as pendente; erro stays.
            Assert.Equal(new[] { "pendente", "pendente", "pendente", "pendente", "erro", "pendente" }, Pendentes.Lista.Select(p => p.Estado));
            Assert.Equal(6, Pendentes.Visiveis().Count);
            Assert.Contains("erro.wav", Pendentes.Copias());
            // Tirar also saves, since the next Carregar no longer brings erro.wav back.
            Pendentes.Tirar(Pendentes.Lista[4]);
            Pendentes.Carregar();
            Assert.DoesNotContain("erro.wav", Pendentes.Copias());

            // copies: the newest ones and those still pending stay
            var nomes = Enumerable.Range(1, 12).Select(d => Path.Combine(Config.PastaCopias, "2026-11-" + d.ToString("00") + "_100000_reuniao.wav")).ToList();
            // Twelve empty copies named by date, so name order is date order; nomes[0] is the
            // oldest.
            foreach (var f in nomes) File.WriteAllText(f, "");
            // The oldest copy now belongs to a pending entry.
            Pendentes.Lista[0].Copia = nomes[0];
            // LimparCopias is private static, reached by reflection.
            typeof(Janela).GetMethod("LimparCopias", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            // Left are the nine newest (nomes[3] to nomes[11]) and nomes[0], kept because it is
            // pending; it sorts first, hence Prepend.
            Assert.Equal(nomes.Skip(3).Prepend(nomes[0]), Directory.GetFiles(Config.PastaCopias).OrderBy(f => f));
            // The list is static, so it is emptied for the other tests.
            Pendentes.Lista.Clear();
        }

        [Fact]
        public void Atualizacao_baixa_so_versao_mais_nova()
        {
            string pasta = Path.Combine(amb.Pasta, "downloads");
            Directory.CreateDirectory(pasta);
            // Ambiente gave the server this folder to serve downloads from.
            File.WriteAllBytes(Path.Combine(pasta, "Gravata4W.exe"), new byte[] { 1, 2, 3 });
            var cfg = new Config { Servidor = amb.Url };
            File.WriteAllText(Path.Combine(pasta, "versao.txt"), "2.0\n");
            // Version 2.0 is not taken as newer, so nothing is downloaded and null comes back.
            Assert.Null(Atualizacao.Baixar(cfg, out string v));
            File.WriteAllText(Path.Combine(pasta, "versao.txt"), "2.1");
            // With 2.1 the executable is downloaded, its path returned and the version given in v.
            string exe = Atualizacao.Baixar(cfg, out v);
            Assert.Equal("2.1", v);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(exe));
        }

        /// <summary>Started in the tray, the menu records and concludes while the window stays hidden.</summary>
        [Fact]
        public void Pela_bandeja_grava_e_conclui_com_a_janela_escondida()
        {
            // Static, so it is reset in finally whatever the outcome.
            Programa.NaBandeja = true;
            try
            {
                var cfg = amb.Cfg(amb.Token());
                using (var n = new NaJanela(cfg))
                {
                    var menu = n.Campo<NotifyIcon>("bandeja").ContextMenuStrip;
                    // OnOpening is protected; calling it lets the menu refresh its items as if the
                    // tray menu had been opened. rec reports the first item's text, or "" if it is
                    // disabled.
                    var abrir = typeof(ToolStripDropDown).GetMethod("OnOpening", BindingFlags.NonPublic | BindingFlags.Instance);
                    Func<string> rec = () => n.F(() => {
                        abrir.Invoke(menu, new object[] { new System.ComponentModel.CancelEventArgs() });
                        return menu.Items[0].Enabled ? menu.Items[0].Text : "";
                    });
                    Assert.Equal("Começar a gravar", rec());
                    n.F(() => { menu.Items[0].PerformClick(); return 0; });
                    Ambiente.Esperar(() => rec() == "Concluir a gravação");
                    // About 1.5 s of recording, enough for the 10 quadros checked below.
                    Thread.Sleep(1500);
                    n.F(() => { menu.Items[0].PerformClick(); return 0; });
                    Ambiente.Esperar(() => rec() == "Começar a gravar");
                    // The concluded recording must appear as the single pending entry.
                    Ambiente.Esperar(() => n.F(() => Pendentes.Visiveis().Count == 1 && Pendentes.Visiveis()[0].Estado == "pendente"));
                    Assert.False(n.F(() => n.J.Visible));
                    // 10 quadros of 100 ms is one second.
                    Assert.True(n.F(() => Pendentes.Visiveis()[0].Quadros) >= 10);

                    var inicio = (ToolStripMenuItem)menu.Items.Cast<ToolStripItem>().Single(i => i.Text == "Abrir junto com o Windows");
                    // Clicking twice turns starting with Windows on and then off, and the menu
                    // check mark must follow what Programa reports.
                    foreach (bool esperado in new[] { true, false })
                    {
                        n.F(() => { inicio.PerformClick(); rec(); return 0; });
                        Assert.Equal(esperado, n.F(() => inicio.Checked));
                        Assert.Equal(esperado, Gravata4W.Programa.IniciaComWindows());
                    }

                    // the close button only hides, with the balloon once
                    n.F(() => { n.J.Mostrar(); n.J.Close(); return 0; });
                    Assert.False(n.F(() => n.J.Visible));
                    Assert.True(n.Campo<bool>("avisouBandeja"));

                    // disconnecting goes back to pairing and keeps the pending recording
                    n.F(() => typeof(Janela).GetMethod("Desconectar", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(n.J, new object[] { null }));
                    Assert.Null(cfg.Token);
                    // Without a token the first item is disabled.
                    Assert.Equal("", rec());
                    Assert.Single(Pendentes.Visiveis());
                }
            }
            finally { Programa.NaBandeja = false; Pendentes.Lista.Clear(); }
        }

        /// <summary>The program installed (outside the checkout) in a folder of the test, with its own HOME.</summary>
        Process Instalado(string args)
        {
            // Walks up from the test assembly until it finds the folder holding
            // src/Gravata4W.csproj.
            string raiz = Path.GetDirectoryName(typeof(Testes).Assembly.Location);
            while (!File.Exists(Path.Combine(raiz, "src", "Gravata4W.csproj"))) raiz = Path.GetDirectoryName(raiz);
            string app = Path.Combine(amb.Pasta, "app");
            // The build is copied once per Ambiente; later calls reuse the app folder.
            if (!Directory.Exists(app))
            {
                Directory.CreateDirectory(app);
                foreach (var f in Directory.GetFiles(Path.Combine(raiz, "src", "bin", "Debug", "net48")))
                    File.Copy(f, Path.Combine(app, Path.GetFileName(f)));
                string conf = Path.Combine(app, "Gravata4W.exe.config");
                File.WriteAllText(conf, File.ReadAllText(conf).Replace("http://localhost:47310/", amb.Url));
            }
            var i = new ProcessStartInfo("mono", "\"" + Path.Combine(app, "Gravata4W.exe") + "\" " + args) { UseShellExecute = false, WorkingDirectory = app };
            // A HOME and XDG_CONFIG_HOME inside the temp tree keep the program's data in Dados.
            i.EnvironmentVariables["HOME"] = Path.Combine(amb.Pasta, "casa");
            i.EnvironmentVariables["XDG_CONFIG_HOME"] = Dados;
            return Process.Start(i);
        }

        string Dados { get { return Path.Combine(amb.Pasta, "casa", ".config"); } }

        /// <summary>Janela's own trial: it pairs, records, concludes and sends.</summary>
        [Fact]
        public void Ensaio_do_programa_envia()
        {
            // Two minutes at most; otherwise the process is killed and the test fails.
            using (var p = Instalado("--teste " + amb.Codigo() + " 3"))
                if (!p.WaitForExit(120000)) { p.Kill(); Assert.Fail("o ensaio não terminou"); }
            // Exactly one resultado.txt anywhere under the data folder.
            string res = File.ReadAllText(Directory.GetFiles(Dados, "resultado.txt", SearchOption.AllDirectories).Single());
            Assert.Contains("status=Enviada", res);
            Assert.Contains("mic=Microfone", res);
            // The server received exactly one recording.
            Assert.Single(Directory.GetFiles(Path.Combine(amb.Pasta, "srv"), "*.wav"));
        }

        [Fact]
        public void Sessao_que_o_servidor_nao_conhece_volta_ao_pareamento()
        {
            string pasta = Path.Combine(Dados, "Gravata4W");
            Directory.CreateDirectory(pasta);
            // the chosen microphone under an Id it no longer has: found again by its name
            File.WriteAllText(Path.Combine(pasta, "config.json"), "{\"Token\":\"desconhecido\",\"Mic\":\"velho\",\"MicNome\":\"Microfone\"}");
            File.WriteAllText(Path.Combine(pasta, "pendentes.json"), "[{\"Id\":\"a\",\"Estado\":\"pendente\"}]");
            // The program is killed once config.json shows a null token, or after 30 s.
            using (var p = Instalado(""))
                try { Ambiente.Esperar(() => File.ReadAllText(Path.Combine(pasta, "config.json")).Contains("\"Token\":null"), 30000); }
                finally { p.Kill(); }
            // Going back to pairing keeps the pending entry.
            Assert.Contains("\"Id\":\"a\"", File.ReadAllText(Path.Combine(pasta, "pendentes.json")));
            // The microphone is saved again under the current Id of the device named Microfone.
            Assert.Contains("\"Mic\":\"" + Som.Listar(1)[0].Id + "\"", File.ReadAllText(Path.Combine(pasta, "config.json")));
        }

        /// <summary>Installed and hidden in the tray, a newer version offered is swapped in and started.</summary>
        [Fact]
        public void Versao_nova_entra_no_lugar_e_reinicia()
        {
            string baixar = Path.Combine(amb.Pasta, "downloads"), novo = Path.Combine(baixar, "Gravata4W.exe");
            Directory.CreateDirectory(baixar);
            File.WriteAllText(Path.Combine(baixar, "versao.txt"), "2.1");
            string pasta = Path.Combine(Dados, "Gravata4W");
            Directory.CreateDirectory(pasta);
            // A valid token, so the installed program reaches the server.
            File.WriteAllText(Path.Combine(pasta, "config.json"), "{\"Token\":\"" + amb.Token() + "\"}");
            var p = Instalado("--bandeja");
            string app = Path.Combine(amb.Pasta, "app");
            File.Copy(Path.Combine(app, "Gravata4W.exe"), novo);
            // Appending bytes makes the downloaded file differ from the installed one.
            File.AppendAllText(novo, "2.1");                     // other bytes, as a new build has
            try
            {
                Ambiente.Esperar(() => p.HasExited, 40000);      // the first check comes 15 s after the start
                // The installed executable now holds the downloaded bytes, and the previous one is
                // kept as .old.
                Assert.Equal(File.ReadAllBytes(novo), File.ReadAllBytes(Path.Combine(app, "Gravata4W.exe")));
                Assert.True(File.Exists(Path.Combine(app, "Gravata4W.exe.old")));
                // /proc/<pid>/cmdline separates arguments with NUL, so this finds a new process
                // running the swapped executable with --bandeja.
                Ambiente.Esperar(() => Directory.GetDirectories("/proc").Any(d => Linha(d).Contains(app + "/Gravata4W.exe\0--bandeja")));
            }
            finally { Process.Start("pkill", "-f " + app).WaitForExit(); }
        }

        /// <summary>
        /// A process may exit while /proc is read, and some folders have no cmdline; any error
        /// gives "".
        /// </summary>
        static string Linha(string proc) { try { return File.ReadAllText(Path.Combine(proc, "cmdline")); } catch { return ""; } }
    }
}
