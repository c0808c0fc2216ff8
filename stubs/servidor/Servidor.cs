/*
 * Stand-in for the web app's server, for running and testing the recorder on this machine; it is
 * not the real server. It answers desktop.php (parear, eu) and online.php (iniciar, pedaco, enviar,
 * descartar) as the recorder calls them, serves the download folder desktop/ from disk, and, in
 * place of the web app's "Gerar código de conexão", GET codigo?nome=..&email=.. answers a new code.
 * Accounts, codes, tokens and recordings are kept in estado.json in its data folder, and each
 * recording's audio in {id}.wav there, as chunks arrive.
 * Use: Servidor.exe [prefix, e.g. http://localhost:47310/] [data folder] [download folder]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Servidor
{
    public class Codigo { public string Email; public long Vence; public bool Usado; }

    public class Gravacao
    {
        public string Email, Titulo, Rel, GravadoEm, GravadoFim, EnviadoEm;
        public bool Enviada;
        /// <summary>Chunk number to its quadros.</summary>
        public Dictionary<string, int> Pedacos = new Dictionary<string, int>();
    }

    public class Estado
    {
        public Dictionary<string, string> Contas = new Dictionary<string, string>();   // e-mail -> nome
        public Dictionary<string, Codigo> Codigos = new Dictionary<string, Codigo>();
        public Dictionary<string, string> Tokens = new Dictionary<string, string>();   // token -> e-mail
        public Dictionary<string, Gravacao> Gravacoes = new Dictionary<string, Gravacao>();
    }

    public class Servidor
    {
        const int BytesPorPedaco = 50 * 6400, Cabecalho = 44;
        readonly HttpListener ouvinte = new HttpListener();
        readonly string pasta, downloads;
        readonly Estado estado;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        class Erro : Exception { public readonly int Status; public Erro(int s, string m) : base(m) { Status = s; } }

        public Servidor(string prefixo, string pasta, string downloads)
        {
            this.pasta = pasta; this.downloads = downloads;
            Directory.CreateDirectory(pasta);
            string arq = Path.Combine(pasta, "estado.json");
            estado = File.Exists(arq) ? json.Deserialize<Estado>(File.ReadAllText(arq)) : new Estado();
            ouvinte.Prefixes.Add(prefixo);
        }

        static void Main(string[] args)
        {
            string prefixo = args.Length > 0 ? args[0] : "http://localhost:47310/";
            string pasta = args.Length > 1 ? args[1] : "servidor";
            var s = new Servidor(prefixo, pasta, args.Length > 2 ? args[2] : Path.Combine(pasta, "desktop"));
            s.Iniciar();
            Console.WriteLine("Servidor em " + prefixo + ", dados em " + Path.GetFullPath(pasta));
            Thread.Sleep(Timeout.Infinite);
        }

        public void Iniciar()
        {
            ouvinte.Start();
            ouvinte.BeginGetContext(Recebido, null);
        }

        void Recebido(IAsyncResult r)
        {
            HttpListenerContext c;
            try { c = ouvinte.EndGetContext(r); } catch { return; }     // stopped
            ouvinte.BeginGetContext(Recebido, null);
            Atender(c);
        }

        public void Parar() { ouvinte.Close(); }

        void Atender(HttpListenerContext c)
        {
            int status = 200;
            byte[] saida;
            string tipo = "application/json; charset=utf-8";
            try
            {
                string caminho = c.Request.Url.AbsolutePath.TrimStart('/');
                if (c.Request.HttpMethod == "GET" && caminho == "codigo")
                {
                    saida = Encoding.UTF8.GetBytes(NovoCodigo(c.Request.QueryString["nome"], c.Request.QueryString["email"]));
                    tipo = "text/plain; charset=utf-8";
                }
                else if (c.Request.HttpMethod == "GET" && caminho.StartsWith("desktop/"))
                {
                    string f = Path.Combine(downloads, Path.GetFileName(caminho));
                    if (!File.Exists(f)) throw new Erro(404, "Não há " + Path.GetFileName(caminho) + ".");
                    saida = File.ReadAllBytes(f);
                    tipo = "application/octet-stream";
                }
                else
                {
                    Dictionary<string, object> corpo;
                    using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8))
                        corpo = json.Deserialize<Dictionary<string, object>>(r.ReadToEnd()) ?? new Dictionary<string, object>();
                    string auth = c.Request.Headers["Authorization"] ?? "";
                    string token = auth.StartsWith("Bearer ") ? auth.Substring(7) : null;
                    Dictionary<string, object> r2;
                    lock (estado) { r2 = Acao(caminho + "?" + c.Request.QueryString["acao"], corpo, token); Guardar(); }
                    saida = Encoding.UTF8.GetBytes(json.Serialize(r2));
                }
            }
            catch (Erro ex) { status = ex.Status; saida = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "erro", ex.Message } })); }
            catch (Exception ex) { status = 500; saida = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "erro", ex.Message } })); }
            try
            {
                c.Response.StatusCode = status;
                c.Response.ContentType = tipo;
                c.Response.ContentLength64 = saida.Length;
                c.Response.OutputStream.Write(saida, 0, saida.Length);
                c.Response.Close();
            }
            catch { }
        }

        string NovoCodigo(string nome, string email)
        {
            if (string.IsNullOrEmpty(email)) throw new Erro(400, "Falta o e-mail da conta.");
            const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            var b = Aleatorio(8);
            string cod = new string(b.Select(x => letras[x % letras.Length]).ToArray());
            lock (estado)
            {
                estado.Contas[email] = string.IsNullOrEmpty(nome) ? (estado.Contas.ContainsKey(email) ? estado.Contas[email] : email) : nome;
                estado.Codigos[cod] = new Codigo { Email = email, Vence = DateTime.UtcNow.AddMinutes(10).Ticks };
                Guardar();
            }
            string txt = cod.Substring(0, 4) + "-" + cod.Substring(4);
            Console.WriteLine("Código para " + email + ": " + txt);
            return txt;
        }

        Dictionary<string, object> Acao(string acao, Dictionary<string, object> d, string token)
        {
            if (acao == "desktop.php?parear")
            {
                string cod = Texto(d, "codigo").ToUpperInvariant().Replace("-", "").Replace(" ", "");
                if (!estado.Codigos.TryGetValue(cod, out var c) || c.Usado || c.Vence < DateTime.UtcNow.Ticks)
                    throw new Erro(400, "Código inválido, vencido ou já usado. Gere outro no navegador.");
                c.Usado = true;
                string tk = Hex(24);
                estado.Tokens[tk] = c.Email;
                Console.WriteLine("Pareado: " + c.Email + " em " + Texto(d, "maquina"));
                return new Dictionary<string, object> { { "token", tk }, { "nome", estado.Contas[c.Email] }, { "email", c.Email } };
            }
            if (token == null || !estado.Tokens.TryGetValue(token, out string email))
                throw new Erro(401, "Este computador não está conectado a uma conta.");
            if (acao == "desktop.php?eu") return new Dictionary<string, object> { { "nome", estado.Contas[email] }, { "email", email } };
            if (acao == "online.php?iniciar")
            {
                string id = Hex(8);
                estado.Gravacoes[id] = new Gravacao { Email = email, Titulo = Texto(d, "titulo") };
                return new Dictionary<string, object> { { "id", id } };
            }
            string gid = Texto(d, "id");
            if (!estado.Gravacoes.TryGetValue(gid, out var g) || g.Email != email)
                throw new Erro(410, "Esta gravação não está mais no servidor.");
            string wav = Path.Combine(pasta, gid + ".wav");
            switch (acao)
            {
                case "online.php?pedaco":
                    if (g.Enviada) throw new Erro(410, "Esta gravação já foi enviada.");
                    int n = Convert.ToInt32(d["n"]);
                    byte[] audio = Convert.FromBase64String(Texto(d, "audio"));
                    using (var f = new FileStream(wav, FileMode.OpenOrCreate, FileAccess.ReadWrite))
                    {
                        f.Position = Cabecalho + (long)n * BytesPorPedaco;
                        f.Write(audio, 0, audio.Length);
                        CabecalhoWav(f);
                    }
                    g.Pedacos[n.ToString()] = Convert.ToInt32(d["quadros"]);
                    return new Dictionary<string, object> { { "confirmados", g.Pedacos.Values.Sum() } };
                case "online.php?enviar":
                    if (g.Enviada) throw new Erro(410, "Esta gravação já foi enviada.");
                    if (g.Pedacos.Count == 0)
                    {
                        estado.Gravacoes.Remove(gid);
                        return new Dictionary<string, object> { { "rel", null }, { "vazia", true } };
                    }
                    g.Enviada = true;
                    g.Rel = Hex(5);
                    g.GravadoEm = Texto(d, "gravado_em"); g.GravadoFim = Texto(d, "gravado_fim"); g.EnviadoEm = Texto(d, "enviado_em");
                    Console.WriteLine("Reunião " + g.Rel + ": " + (g.Titulo ?? "") + ", " + g.Pedacos.Values.Sum() / 10.0 + " s em " + wav);
                    return new Dictionary<string, object> { { "rel", g.Rel }, { "vazia", false } };
                case "online.php?descartar":
                    estado.Gravacoes.Remove(gid);
                    File.Delete(wav);
                    return new Dictionary<string, object>();
            }
            throw new Erro(404, "Ação desconhecida: " + acao);
        }

        // PCM 16-bit, 16 000 Hz, stereo, sized to what the file holds.
        static void CabecalhoWav(FileStream f)
        {
            int dados = (int)f.Length - Cabecalho;
            var w = new BinaryWriter(f);
            f.Position = 0;
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dados); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(16); w.Write((short)1); w.Write((short)2); w.Write(16000); w.Write(64000); w.Write((short)4); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dados);
            w.Flush();
        }

        static string Texto(Dictionary<string, object> d, string k) { return d.TryGetValue(k, out var v) && v != null ? Convert.ToString(v) : ""; }

        static byte[] Aleatorio(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }

        static string Hex(int n) { return BitConverter.ToString(Aleatorio(n)).Replace("-", "").ToLowerInvariant(); }

        void Guardar() { File.WriteAllText(Path.Combine(pasta, "estado.json"), json.Serialize(estado)); }
    }
}
