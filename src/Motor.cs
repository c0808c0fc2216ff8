/*
 * The sound engine. One thread opens the microphone (left) and the meeting's outputs by loopback
 * (right), and every tenth of a second takes 1 600 frames of each at 16 kHz: it measures them for
 * the meters and warnings and, while recording, writes them to the WAV copy and into 5 s chunks
 * (Pedaco) for Envio. All device work happens on that thread; TrocarVoce and TrocarReuniao only
 * ask for it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Gravata4W
{
    /// <summary>
    /// A device's endpoint ID and friendly name as enumerated, kept so a choice can be found again
    /// by either.
    /// </summary>
    internal class Disp
    {
        public string Id, Nome;
    }

    internal static class Som
    {
        /// <summary>Active devices of a flow: 1 microphones, 0 outputs.</summary>
        public static List<Disp> Listar(int fluxo)
        {
            // The int is cast to NAudio's DataFlow, where Render is 0 and Capture is 1; on failure
            // the error is logged and the devices gathered so far, possibly none, are returned.
            var l = new List<Disp>();
            try
            {
                using (var en = new MMDeviceEnumerator())
                    foreach (var d in en.EnumerateAudioEndPoints((DataFlow)fluxo, DeviceState.Active))
                        l.Add(new Disp { Id = d.ID, Nome = d.FriendlyName });
            }
            catch (Exception ex) { Programa.Anotar("aparelhos: " + ex.Message); }
            return l;
        }
    }

    /// <summary>One open device, giving 16 kHz mono samples.</summary>
    internal class Fonte : IDisposable
    {
        public readonly string Id, Nome;
        /// <summary>
        /// Set on the capture's own thread when it stops with an error; Motor's Vigiar polls it to
        /// reopen the side.
        /// </summary>
        public volatile Exception Caiu;
        readonly WasapiCapture cap;
        readonly BufferedWaveProvider buf;
        readonly ISampleProvider saida;

        public Fonte(MMDevice d, bool loopback)
        {
            Id = d.ID; Nome = d.FriendlyName;
            cap = loopback ? new WasapiLoopbackCapture(d) : new WasapiCapture(d);
            // Holds one second of device audio; data that would overflow it is dropped, and
            // ReadFully off makes a read return only what is buffered instead of padding with
            // silence.
            buf = new BufferedWaveProvider(cap.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false, BufferDuration = TimeSpan.FromSeconds(1) };
            ISampleProvider s = buf.ToSampleProvider();
            // The chain is buffer → float samples → channel average → resampler to 16 kHz, each
            // step added only when the format needs it.
            if (s.WaveFormat.Channels > 1) s = new Mono(s);
            if (s.WaveFormat.SampleRate != 16000) s = new WdlResamplingSampleProvider(s, 16000);
            saida = s;
            // Runs on the capture thread; the buffer is the handoff to Motor's thread, which
            // drains it through Ler.
            cap.DataAvailable += (o, e) => buf.AddSamples(e.Buffer, 0, e.BytesRecorded);
            cap.RecordingStopped += (o, e) => { if (e.Exception != null) Caiu = e.Exception; };
            cap.StartRecording();
        }

        /// <summary>Fills what the device delivered since the last call; returns how many.</summary>
        public int Ler(float[] a)
        {
            int n = 0, k;
            while (n < a.Length && (k = saida.Read(a, n, a.Length - n)) > 0) n += k;
            return n;
        }

        public void Dispose()
        {
            // Errors from stopping are ignored, so closing a device that has been pulled out
            // cannot throw.
            try { cap.StopRecording(); cap.Dispose(); } catch { }
        }

        /// <summary>The average of all channels.</summary>
        class Mono : ISampleProvider
        {
            readonly ISampleProvider fonte;
            float[] tmp = new float[0];
            public Mono(ISampleProvider f) { fonte = f; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(f.WaveFormat.SampleRate, 1); }
            public WaveFormat WaveFormat { get; }

            public int Read(float[] buffer, int offset, int count)
            {
                int c = fonte.WaveFormat.Channels;
                // The scratch array only grows and is reused between reads.
                if (tmp.Length < count * c) tmp = new float[count * c];
                // Integer division counts whole frames of c samples; with c = 2 and count 1600, up
                // to 3200 floats are asked for.
                int n = fonte.Read(tmp, 0, count * c) / c;
                for (int i = 0; i < n; i++)
                {
                    float s = 0;
                    for (int j = 0; j < c; j++) s += tmp[i * c + j];
                    // For stereo samples 0.4 and 0.2 the output is 0.3.
                    buffer[offset + i] = s / c;
                }
                return n;
            }
        }
    }

    internal class Motor
    {
        /// <summary>
        /// 1600 frames at 16 kHz are one tenth of a second, so a chunk of 50 ticks holds 5 seconds.
        /// </summary>
        const int Frames = 1600, PorPedaco = 50;
        /// <summary>
        /// 20·log10(0.00316) ≈ −50.
        /// </summary>
        const float Silencio = 0.00316f;      // -50 dB

        /// <summary>
        /// Guards the meter fields and the recording state, written by Motor's thread in Quadro and
        /// by callers of Gravar and Parar.
        /// </summary>
        public readonly object Trava = new object();
        /// <summary>
        /// Ring buffers of the last 240 levels (24 seconds) scaled to 0..1; HPos is the slot
        /// written next.
        /// </summary>
        public readonly float[] H0 = new float[240], H1 = new float[240];
        /// <summary>
        /// Morto0, Silencio0 and Silencio1 count consecutive ticks with no microphone signal or a
        /// peak below −50 dB; each resets to 0 on the first tick that breaks the run.
        /// </summary>
        public int HPos, N0, N1, Morto0, Silencio0, Silencio1;
        public long Quadros;
        public volatile bool Gravando;
        /// <summary>
        /// Index 0 is the microphone side and 1 the meeting side; Falta0 names the chosen
        /// microphone while it is missing.
        /// </summary>
        public volatile string Nome0, Nome1, Erro0, Erro1, Falta0;

        readonly List<Fonte> voce = new List<Fonte>(), reu = new List<Fonte>();
        string micId, micNome, saidaId, saidaNome;
        /// <summary>
        /// Written by callers and read on Motor's thread, hence volatile.
        /// </summary>
        volatile bool trocarVoce, trocarReu, sair;
        bool faltaReu;
        Thread linha;
        /// <summary>
        /// Set after the first Vigiar, so Iniciar can return once the device names are filled.
        /// </summary>
        readonly ManualResetEvent aberto = new ManualResetEvent(false);

        WaveFileWriter copia;
        BlockingCollection<Pedaco> fila;
        MemoryStream pedaco;
        /// <summary>
        /// nPedaco is the next chunk's number; qPedaco is the count of ticks already in the current
        /// chunk.
        /// </summary>
        int nPedaco, qPedaco;

        public void Iniciar(string mic, string saida, string micNome, string saidaNome)
        {
            micId = mic; this.micNome = micNome; saidaId = saida; this.saidaNome = saidaNome;
            // Both flags start true, so the first Vigiar opens both sides.
            trocarVoce = trocarReu = true;
            linha = new Thread(Rodar) { IsBackground = true, Name = "Motor" };
            linha.Start();
            // After five seconds it returns even if the devices are not open yet.
            aberto.WaitOne(5000);    // the names are known before the window asks for them
        }

        /// <summary>
        /// Only records the choice; Vigiar opens it on its next run, which comes every ten ticks,
        /// so up to about a second later.
        /// </summary>
        public void TrocarVoce(string id, string nome) { micId = id; micNome = nome; trocarVoce = true; }
        public void TrocarReuniao(string id, string nome) { saidaId = id; saidaNome = nome; trocarReu = true; }

        /// <summary>
        /// Resets the counters and starts a fresh chunk; f is the queue that Envio consumes.
        /// </summary>
        public void Gravar(BlockingCollection<Pedaco> f, string arquivo)
        {
            lock (Trava)
            {
                fila = f;
                Quadros = 0; nPedaco = 0; qPedaco = 0;
                pedaco = new MemoryStream();
                // 16 kHz, 16-bit stereo: the microphone on the left and the meeting on the right,
                // 4 bytes per frame; if the file can't be created, recording goes on with chunks
                // only.
                try { copia = new WaveFileWriter(arquivo, new WaveFormat(16000, 16, 2)); }
                catch (Exception ex) { Programa.Anotar("cópia: " + ex.Message); copia = null; }
                Gravando = true;
            }
        }

        public void Parar()
        {
            lock (Trava)
            {
                // The early return keeps a second call from completing the queue again, which
                // BlockingCollection would reject.
                if (!Gravando) return;
                Gravando = false;
                // The partial chunk is handed over: stopping after 123 ticks gives chunks 0 and 1
                // of 50 ticks and chunk 2 of 23.
                if (qPedaco > 0) Entregar();
                try { copia?.Dispose(); } catch (Exception ex) { Programa.Anotar("cópia: " + ex.Message); }
                copia = null;
                // Completing the queue lets Envio's loop end once it has drained.
                fila.CompleteAdding();
            }
        }

        public void Sair()
        {
            // Recording stops first so the last chunk reaches the queue; then the thread is told
            // to end and awaited for at most three seconds.
            Parar();
            sair = true;
            linha?.Join(3000);
        }

        void Rodar()
        {
            var a = new float[Frames];
            var b = new float[Frames];
            var t = new float[Frames];
            var relogio = Stopwatch.StartNew();
            long tique = 0;
            while (!sair)
            {
                // Device checks run on ticks 0, 10, 20…, about once a second, the first before any
                // audio is read.
                if (tique % 10 == 0) Vigiar();
                aberto.Set();
                tique++;
                // Each tick waits until tique × 100 ms after the start, so slow ticks do not add
                // drift: tick 5 reached at 480 ms sleeps 20 ms, and a tick that is late does not
                // sleep.
                int espera = (int)(tique * 100 - relogio.ElapsedMilliseconds);
                if (espera > 0) Thread.Sleep(espera);

                Array.Clear(a, 0, Frames);
                // Only the first microphone source is read; lidos counts the samples it delivered.
                int lidos = voce.Count > 0 ? voce[0].Ler(a) : 0;
                Array.Clear(b, 0, Frames);
                // The meeting channel is the sum of every open output, since a fallback may open
                // several; the sum can pass ±1, which Pcm clips.
                foreach (var f in reu)
                {
                    int n = f.Ler(t);
                    for (int i = 0; i < n; i++) b[i] += t[i];
                }
                // The microphone counts as dead when one is open but delivered nothing, or only
                // zeros, this tick.
                Quadro(a, b, voce.Count > 0 && (lidos == 0 || a.All(x => x == 0)));
            }
            // Sources are disposed on this thread, where they were opened.
            foreach (var f in voce.Concat(reu)) f.Dispose();
        }

        void Quadro(float[] a, float[] b, bool morto)
        {
            // Peaks are measured before taking the lock, keeping the lock short.
            float pa = Pico(a), pb = Pico(b);
            lock (Trava)
            {
                N0 = Nivel(pa); N1 = Nivel(pb);
                H0[HPos] = N0 / 100f; H1[HPos] = N1 / 100f;
                HPos = (HPos + 1) % 240;
                Morto0 = morto ? Morto0 + 1 : 0;
                Silencio0 = pa < Silencio ? Silencio0 + 1 : 0;
                Silencio1 = pb < Silencio ? Silencio1 + 1 : 0;
                // Meters and counters update on every tick; the audio is only kept while
                // recording.
                if (!Gravando) return;

                // Interleaved little-endian 16-bit samples: left low byte, left high byte, right
                // low, right high.
                var q = new byte[Frames * 4];
                for (int i = 0; i < Frames; i++)
                {
                    short l = Pcm(a[i]), r = Pcm(b[i]);
                    q[i * 4] = (byte)l; q[i * 4 + 1] = (byte)(l >> 8);
                    q[i * 4 + 2] = (byte)r; q[i * 4 + 3] = (byte)(r >> 8);
                }
                try { copia?.Write(q, 0, q.Length); }
                catch (Exception ex) { Programa.Anotar("cópia: " + ex.Message); Parar(); return; }
                pedaco.Write(q, 0, q.Length);
                // Quadros counts ticks of 0.1 s each, the unit Envio's chunks and the server's
                // confirmations use.
                Interlocked.Increment(ref Quadros);
                // The 50th tick of a chunk hands it over.
                if (++qPedaco == PorPedaco) Entregar();
            }
        }

        /// <summary>Hands the chunk filled so far to Envio and starts the next one.</summary>
        void Entregar()
        {
            // ToArray copies the bytes, so the chunk owns its data once queued; chunk numbers run
            // from 0 with no gaps.
            fila.Add(new Pedaco { N = nPedaco++, Quadros = qPedaco, Dados = pedaco.ToArray() });
            pedaco = new MemoryStream();
            qPedaco = 0;
        }

        static float Pico(float[] x)
        {
            float p = 0;
            foreach (var v in x) p = Math.Max(p, Math.Abs(v));
            return p;
        }

        static int Nivel(float pico)
        {
            // Decibels plus 100, clamped to 0..100: peak 1 gives 100, 0.1 gives 80, 0.00316 gives
            // 50, and 0.00001 (−100 dB) gives 0.
            return pico <= 0 ? 0 : Math.Max(0, Math.Min(100, (int)Math.Round(20 * Math.Log10(pico) + 100)));
        }

        /// <summary>
        /// Clips to ±1 before scaling, so 1.7 gives 32767 and −1 gives −32767.
        /// </summary>
        static short Pcm(float v) { return (short)(Math.Max(-1f, Math.Min(1f, v)) * 32767); }

        // Once a second and on each request: opens what was asked, falls back when a device is
        // missing or pulled out, and goes back to the chosen one when it returns.
        void Vigiar()
        {
            using (var en = new MMDeviceEnumerator())
            {
                // The microphone is reopened when asked, when a source has crashed, or when a
                // chosen microphone that was missing has come back.
                if (trocarVoce || voce.Any(f => f.Caiu != null) || (Falta0 != null && Achar(en, DataFlow.Capture, micId, micNome) != null))
                {
                    trocarVoce = false;
                    Fechar(voce);
                    var d = Achar(en, DataFlow.Capture, micId, micNome);
                    // Falta0 gets the chosen microphone's name, or its ID when no name was saved,
                    // only when one was chosen and not found.
                    Falta0 = d == null && !string.IsNullOrEmpty(micId) ? (string.IsNullOrEmpty(micNome) ? micId : micNome) : null;
                    // Falls back to the default communications microphone; if there is none, the
                    // call throws inside Abrir's try and becomes Erro0.
                    Nome0 = Abrir(voce, () => new[] { d ?? en.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications) }, false, out string e0);
                    Erro0 = e0;
                    // Reset under Trava because Quadro updates Morto0 under it.
                    lock (Trava) Morto0 = 0;
                }
                // When the chosen output is missing, every active output is opened by loopback and
                // Rodar sums them, until the chosen one returns.
                if (trocarReu || reu.Any(f => f.Caiu != null) || (faltaReu && Achar(en, DataFlow.Render, saidaId, saidaNome) != null))
                {
                    trocarReu = false;
                    Fechar(reu);
                    var d = Achar(en, DataFlow.Render, saidaId, saidaNome);
                    faltaReu = d == null && !string.IsNullOrEmpty(saidaId);
                    Nome1 = Abrir(reu, () => d != null ? new[] { d } : en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToArray(), true, out string e1);
                    Erro1 = e1;
                }
            }
        }

        /// <summary>The chosen device by Id, else by name; null for the default or when missing.</summary>
        static MMDevice Achar(MMDeviceEnumerator en, DataFlow fluxo, string id, string nome)
        {
            // An empty ID means the default was chosen, and null tells the caller to use it.
            if (string.IsNullOrEmpty(id)) return null;
            var l = en.EnumerateAudioEndPoints(fluxo, DeviceState.Active).ToList();
            // The ID is tried first, then the friendly name, so a device whose ID changed is still
            // found.
            return l.FirstOrDefault(d => d.ID == id) ?? (string.IsNullOrEmpty(nome) ? null : l.FirstOrDefault(d => d.FriendlyName == nome));
        }

        /// <summary>
        /// The device list comes through a delegate so that errors while enumerating are caught
        /// here like errors while opening.
        /// </summary>
        static string Abrir(List<Fonte> lado, Func<MMDevice[]> quais, bool loopback, out string erro)
        {
            erro = null;
            try
            {
                var ds = quais();
                if (ds.Length == 0) throw new InvalidOperationException("nenhum aparelho de som ativo");
                foreach (var d in ds)
                {
                    try { lado.Add(new Fonte(d, loopback)); }
                    catch (Exception ex) { erro = "não abriu " + d.FriendlyName + ": " + ex.Message; }
                }
            }
            catch (Exception ex) { erro = "não abriu o aparelho de som: " + ex.Message; }
            // Any opened device clears the error even if others failed; only a side left with
            // nothing is logged.
            if (lado.Count > 0) erro = null;
            else Programa.Anotar(erro);
            // Names are joined with " + "; the result is empty when nothing opened.
            return string.Join(" + ", lado.Select(f => f.Nome));
        }

        static void Fechar(List<Fonte> lado)
        {
            foreach (var f in lado) f.Dispose();
            lado.Clear();
        }
    }
}
