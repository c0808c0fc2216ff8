/*
 * The user's settings, saved as config.json in the data folder; Servidor and App come from the
 * settings file shipped with the exe (App.config). Run from a build inside a checkout, the data and
 * the WAV copies live in its git-ignored folder dados/; installed, in the user's folders.
 */
using System;
using System.Configuration;
using System.IO;
using System.Web.Script.Serialization;

namespace Gravata4W
{
    internal class Config
    {
        public string Token, Nome, Email, Mic = "", MicNome = "", Saida = "", SaidaNome = "";
        public bool InicioDecidido;
        [ScriptIgnore] public string Servidor, App;

        /// <summary>The checkout the exe was built in, or null when installed.</summary>
        public static readonly string Raiz = AcharRaiz();
        public static string Pasta = Raiz != null ? Path.Combine(Raiz, "dados")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gravata4W");
        static string copias = Raiz != null ? Path.Combine(Raiz, "dados", "copias")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Gravata4W");

        public static string PastaCopias
        {
            get { Directory.CreateDirectory(copias); return copias; }
            set { copias = value; }
        }

        static string AcharRaiz()
        {
            for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, ".git"))) return d.FullName;
            return null;
        }

        static string Arquivo { get { return Path.Combine(Pasta, "config.json"); } }

        public static Config Carregar()
        {
            Config c = null;
            try { if (File.Exists(Arquivo)) c = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(Arquivo)); }
            catch (Exception ex) { Programa.Anotar("config: " + ex.Message); }
            c = c ?? new Config();
            c.Mic = c.Mic ?? ""; c.MicNome = c.MicNome ?? ""; c.Saida = c.Saida ?? ""; c.SaidaNome = c.SaidaNome ?? "";
            c.Servidor = ConfigurationManager.AppSettings["Servidor"];
            c.App = ConfigurationManager.AppSettings["App"];
            return c;
        }

        public void Salvar()
        {
            try
            {
                Directory.CreateDirectory(Pasta);
                File.WriteAllText(Arquivo, new JavaScriptSerializer().Serialize(this));
            }
            catch (Exception ex) { Programa.Anotar("config: " + ex.Message); }
        }
    }
}
