/*
 * The recordings that the server has not yet confirmed as meetings, saved in pendentes.json in the
 * data folder, and the row that shows one of them in the window.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Gravata4W
{
    /// <summary>
    /// Stored in pendentes.json; the Envio worker is left out because it exists only while the
    /// program runs.
    /// </summary>
    internal class Pendente
    {
        /// <summary>
        /// Copia is the WAV copy's path; Msg is the text shown in the row in place of "Pendente",
        /// in the warning colour.
        /// </summary>
        public string Id, Titulo, Inicio, Fim, Copia, Msg;
        /// <summary>gravando, subindo, pendente, erro, enviando or descartando.</summary>
        public string Estado;
        /// <summary>
        /// Tenths recorded; the row divides Envio's confirmed tenths by this for its progress bar.
        /// </summary>
        public long Quadros;
        /// <summary>Enviar was clicked while the last chunks still went up.</summary>
        public bool QuerEnviar;
        [ScriptIgnore] public Envio Envio;

        /// <summary>
        /// While it is true, the row disables both buttons.
        /// </summary>
        [ScriptIgnore] public bool Ocupada { get { return Estado == "enviando" || Estado == "descartando"; } }

        /// <summary>Now, as the server takes it.</summary>
        public static string Agora() { return DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture); }
    }

    internal static class Pendentes
    {
        /// <summary>
        /// Every access to Lista in this class takes this lock.
        /// </summary>
        public static readonly object Trava = new object();
        public static readonly List<Pendente> Lista = new List<Pendente>();

        static string Arquivo { get { return Path.Combine(Config.Pasta, "pendentes.json"); } }

        /// <summary>What a program that ended left under way is pending again.</summary>
        public static void Carregar()
        {
            lock (Trava)
            {
                Lista.Clear();
                try
                {
                    // A file that can't be read or parsed leaves the list empty, and the error is
                    // logged.
                    if (File.Exists(Arquivo))
                        Lista.AddRange(new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<List<Pendente>>(File.ReadAllText(Arquivo)));
                }
                catch (Exception ex) { Programa.Anotar("pendentes: " + ex.Message); }
                // Any state that needs a live worker or recording returns to "pendente", since
                // nothing carries it on after a restart; "erro" and "pendente" are kept.
                foreach (var p in Lista)
                    if (p.Estado == "enviando" || p.Estado == "subindo" || p.Estado == "descartando" || p.Estado == "gravando")
                        p.Estado = "pendente";
            }
        }

        public static void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Config.Pasta);
                // The list is serialized under the lock so it cannot change midway.
                lock (Trava) File.WriteAllText(Arquivo, new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(Lista));
            }
            catch (Exception ex) { Programa.Anotar("pendentes: " + ex.Message); }
        }

        /// <summary>All but the recording in progress, oldest first.</summary>
        public static List<Pendente> Visiveis() { lock (Trava) return Lista.FindAll(p => p.Estado != "gravando"); }

        public static void Tirar(Pendente p)
        {
            // Removes by reference, then saves the list at once.
            lock (Trava) Lista.Remove(p);
            Salvar();
        }

        /// <summary>The WAV copies that pending recordings still hold.</summary>
        public static HashSet<string> Copias()
        {
            // Empty paths are skipped, and a path held by two recordings appears once.
            lock (Trava) return new HashSet<string>(Lista.Where(p => !string.IsNullOrEmpty(p.Copia)).Select(p => p.Copia));
        }

        public static string Quando(Pendente p)
        {
            // Inicio is shown in local time as dd/MM/yyyy HH:mm; a missing or unparseable value
            // shows nothing.
            return DateTimeOffset.TryParse(p.Inicio, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? d.LocalDateTime.ToString("dd/MM/yyyy HH:mm") : "";
        }
    }

    /// <summary>One row of the pending list, in a 40-unit slot: 38 high, so two fill the 78-high list without scrolling.</summary>
    internal class LinhaPendente : Panel
    {
        public readonly Pendente P;
        public readonly Botao Enviar, Descartar;
        readonly Label info;
        /// <summary>
        /// −1 means no bar; otherwise the confirmed fraction, 0 to 1.
        /// </summary>
        float barra = -1;

        public LinhaPendente(Pendente p, int largura)
        {
            P = p;
            BackColor = C.Painel;
            DoubleBuffered = true;
            Size = new Size(largura, Programa.S(38));
            // The text column leaves 172 units for the buttons: Enviar starts 166 from the right
            // and is 78 wide, Descartar starts 82 from the right and is 82 wide, with a 4-unit gap
            // between them.
            int w = largura - Programa.S(172);
            // UseMnemonic is off, so an "&" in the title is shown as written.
            var tit = new Label { Text = string.IsNullOrEmpty(p.Titulo) ? "Reunião sem título" : p.Titulo, Font = C.F(9, FontStyle.Bold),
                                  ForeColor = C.Tinta, AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
            tit.SetBounds(0, Programa.S(2), w, Programa.S(18));
            info = new Label { Font = C.F(8.5f), ForeColor = C.Tinta2, AutoSize = false, AutoEllipsis = true, UseMnemonic = false };
            info.SetBounds(0, Programa.S(19), w, Programa.S(17));
            Enviar = new Botao { Text = "Enviar" };
            Enviar.SetBounds(largura - Programa.S(166), Programa.S(5), Programa.S(78), Programa.S(28));
            Descartar = new Botao { Text = "Descartar" };
            Descartar.SetBounds(largura - Programa.S(82), Programa.S(5), Programa.S(82), Programa.S(28));
            Controls.AddRange(new Control[] { tit, info, Enviar, Descartar });
            Pintar();
        }

        /// <summary>
        /// Called again and again while the row is visible; it sets text and colour only when they
        /// change, and repaints only when the bar moves.
        /// </summary>
        public void Pintar()
        {
            var e = P.Envio;
            // With 300 of 600 tenths confirmed, the bar is 0.5; it is capped at 1 and is −1
            // without a worker or with no tenths.
            float b = e != null && P.Quadros > 0 ? Math.Min(1f, e.Confirmados / (float)P.Quadros) : -1;
            string estado;
            switch (P.Estado)
            {
                // A bar of 0.5 shows "50%"; with no bar it shows 0%.
                case "subindo": estado = "Subindo o final… " + (int)(Math.Max(b, 0) * 100) + "%" + (P.QuerEnviar ? ", depois envia" : ""); break;
                case "enviando": estado = "Enviando…"; break;
                case "descartando": estado = "Descartando…"; break;
                // Covers "pendente", "erro" and any other state, showing the message when there is
                // one.
                default: estado = string.IsNullOrEmpty(P.Msg) ? "Pendente" : P.Msg; break;
            }
            string txt = Pendentes.Quando(P) + "  ·  " + Janela.Hms(P.Quadros) + "  ·  " + estado;
            if (info.Text != txt) info.Text = txt;
            Color cor = string.IsNullOrEmpty(P.Msg) ? C.Tinta2 : C.Aviso;
            if (info.ForeColor != cor) info.ForeColor = cor;
            Enviar.Enabled = Descartar.Enabled = !P.Ocupada;
            if (b != barra) { barra = b; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // A one-pixel line sits two pixels above the bottom; the three-pixel progress bar is
            // drawn over it from the left edge.
            using (var l = new SolidBrush(C.Linha)) e.Graphics.FillRectangle(l, 0, Height - 2, Width, 1);
            if (barra >= 0)
                using (var r = new SolidBrush(C.Reu)) e.Graphics.FillRectangle(r, 0, Height - 3, (int)(Width * barra), 3);
        }
    }
}
