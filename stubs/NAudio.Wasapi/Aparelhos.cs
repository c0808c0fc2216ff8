/*
 * Stand-in for NAudio.Wasapi on systems without Windows' sound devices (COM). It is not the real
 * package: only the members that Som and Motor call, with the same names and signatures.
 * The devices are WAV files: {dir}/captura/*.wav are microphones, {dir}/saida/*.wav are outputs
 * (loopback gives their sound), {dir} being the environment variable APARELHOS, else stubs/aparelhos.
 * A capture plays its file in real time, looping, in the file's own format; a device whose file is
 * gone is not active, and a capture whose file goes away stops with an exception.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    [Flags]
    public enum DeviceState { Active = 1, Disabled = 2, NotPresent = 4, Unplugged = 8, All = 15 }

    public enum Role { Console, Multimedia, Communications }

    public class MMDevice : IDisposable
    {
        internal readonly string Arquivo;

        internal MMDevice(string arquivo, DataFlow fluxo)
        {
            Arquivo = arquivo;
            FriendlyName = Path.GetFileNameWithoutExtension(arquivo);
            // The file's time stands for the port: a device put back in another one gets a new ID.
            ID = "{0.0." + (int)fluxo + ".00000000}." + FriendlyName + "." + File.GetLastWriteTimeUtc(arquivo).Ticks.ToString("x");
        }

        public string ID { get; }
        public string FriendlyName { get; }
        public void Dispose() { }
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        readonly List<MMDevice> lista;
        internal MMDeviceCollection(List<MMDevice> l) { lista = l; }
        public IEnumerator<MMDevice> GetEnumerator() { return lista.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return lista.GetEnumerator(); }
    }

    public class MMDeviceEnumerator : IDisposable
    {
        static string Pasta(DataFlow fluxo)
        {
            string dir = Environment.GetEnvironmentVariable("APARELHOS");
            if (string.IsNullOrEmpty(dir)) dir = Path.Combine("stubs", "aparelhos");
            return Path.Combine(dir, fluxo == DataFlow.Capture ? "captura" : "saida");
        }

        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask)
        {
            var l = new List<MMDevice>();
            foreach (var f in new[] { DataFlow.Render, DataFlow.Capture })
                if ((dataFlow == f || dataFlow == DataFlow.All) && (dwStateMask & DeviceState.Active) != 0 && Directory.Exists(Pasta(f)))
                    l.AddRange(Directory.GetFiles(Pasta(f), "*.wav").OrderBy(a => a, StringComparer.Ordinal).Select(a => new MMDevice(a, f)));
            return new MMDeviceCollection(l);
        }

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        {
            var d = EnumerateAudioEndPoints(dataFlow, DeviceState.Active).FirstOrDefault();
            if (d == null) throw new InvalidOperationException("Element not found (no " + dataFlow + " device)");
            return d;
        }

        public void Dispose() { }
    }

    public class WasapiCapture : IWaveIn
    {
        readonly string arquivo;
        readonly byte[] som;
        Thread linha;
        volatile bool parar;

        public WasapiCapture(MMDevice captureDevice)
        {
            arquivo = captureDevice.Arquivo;
            using (var r = new WaveFileReader(arquivo))
            {
                WaveFormat = r.WaveFormat;
                som = new byte[r.Length];
                r.Read(som, 0, som.Length);
            }
        }

        public virtual WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            parar = false;
            linha = new Thread(Tocar) { IsBackground = true, Name = "aparelho " + arquivo };
            linha.Start();
        }

        // Every 10 ms hands on what the file plays in that time, as a device does.
        void Tocar()
        {
            Exception erro = null;
            int bloco = WaveFormat.BlockAlign, pos = 0;
            long entregue = 0;
            var relogio = System.Diagnostics.Stopwatch.StartNew();
            while (!parar)
            {
                Thread.Sleep(10);
                if (!File.Exists(arquivo)) { erro = new IOException("O aparelho foi desligado: " + arquivo); break; }
                long devido = relogio.ElapsedMilliseconds * WaveFormat.AverageBytesPerSecond / 1000 / bloco * bloco;
                int n = (int)(devido - entregue);
                if (n <= 0 || som.Length < bloco) continue;
                var buf = new byte[n];
                for (int i = 0; i < n; )
                {
                    int k = Math.Min(n - i, som.Length / bloco * bloco - pos);
                    Buffer.BlockCopy(som, pos, buf, i, k);
                    i += k; pos = (pos + k) % (som.Length / bloco * bloco);
                }
                entregue = devido;
                DataAvailable?.Invoke(this, new WaveInEventArgs(buf, n));
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs(erro));
        }

        public void StopRecording() { parar = true; }

        public void Dispose()
        {
            parar = true;
            if (linha != null && linha != Thread.CurrentThread) linha.Join(1000);
        }
    }
}

namespace NAudio.Wave
{
    using NAudio.CoreAudioApi;

    public class WasapiLoopbackCapture : WasapiCapture
    {
        public WasapiLoopbackCapture(MMDevice captureDevice) : base(captureDevice) { }
    }
}
