/*
 * The upload of one recording while it records: a worker of its own takes the chunks that Motor
 * puts into the queue and sends them in order (online.php pedaco), waiting out network failures.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Gravata4W
{
    /// <summary>Chunk N of a recording: Quadros tenths of 16 kHz stereo PCM.</summary>
    internal class Pedaco
    {
        public int N, Quadros;
        public byte[] Dados;
    }

    internal class Envio
    {
        /// <summary>Set by the window: send no more and ask the server to discard.</summary>
        public volatile bool Descartar;
        public volatile bool Acabou, Descartada, Vazia;
        /// <summary>The network failure being waited out, or null.</summary>
        public volatile string Aviso;
        /// <summary>The server refused the recording (400–499): nothing more is sent.</summary>
        public volatile string Fatal;
        public int StatusFatal;
        long confirmados;
        volatile int naMao;

        readonly Api api;
        readonly string id;
        readonly BlockingCollection<Pedaco> fila;

        /// <summary>
        /// segundoPlano: the worker does not keep the program alive, so quitting in the middle of an
        /// upload leaves the rest in the local copy.
        /// </summary>
        public Envio(Api api, string id, BlockingCollection<Pedaco> fila, bool segundoPlano)
        {
            this.api = api; this.id = id; this.fila = fila;
            new Thread(Trabalhar) { IsBackground = segundoPlano, Name = "Envio " + id }.Start();
        }

        /// <summary>The quadros the server holds.</summary>
        public long Confirmados { get { return Interlocked.Read(ref confirmados); } }

        /// <summary>Chunks still waiting to go up.</summary>
        public int NaFila { get { return fila.Count + naMao; } }

        void Trabalhar()
        {
            try
            {
                bool algum = false;
                foreach (var p in fila.GetConsumingEnumerable())
                {
                    algum = true;
                    if (Descartar) break;
                    naMao = 1;
                    while (!Descartar)
                    {
                        try
                        {
                            var r = api.Json("online.php", "pedaco", Api.D("id", id, "n", p.N, "quadros", p.Quadros,
                                                                           "audio", Convert.ToBase64String(p.Dados)));
                            Interlocked.Exchange(ref confirmados, Convert.ToInt64(r["confirmados"]));
                            Aviso = null;
                            break;
                        }
                        catch (ApiErro ex) when (ex.Status >= 400 && ex.Status < 500)
                        {
                            StatusFatal = ex.Status;
                            Fatal = ex.Message;
                            return;
                        }
                        catch (Exception ex)
                        {
                            Aviso = ex.Message;
                            Thread.Sleep(2000);
                        }
                    }
                    naMao = 0;
                }
                if (Descartar)
                {
                    for (int t = 0; t < 3 && !Descartada; t++)
                    {
                        try { api.Json("online.php", "descartar", Api.D("id", id)); Descartada = true; }
                        catch (ApiErro ex) when (ex.Status >= 400 && ex.Status < 500) { break; }
                        catch (Exception) { Thread.Sleep(2000); }
                    }
                }
                else if (!algum) Vazia = true;
            }
            finally { Acabou = true; }
        }
    }
}
