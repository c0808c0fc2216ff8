/*
 * The automatic update: the server's download folder says the newest version in versao.txt and
 * offers the exe; a newer one is downloaded and put in the running one's place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;

namespace Gravata4W
{
    internal static class Atualizacao
    {
        public static string Pasta(Config cfg) { return cfg.Servidor + "desktop/"; }

        /// <summary>The path of the downloaded exe when the server's version is newer, else null.</summary>
        public static string Baixar(Config cfg, out string versao)
        {
            using (var w = new WebClient())
            {
                versao = w.DownloadString(Pasta(cfg) + "versao.txt").Trim();
                var v = new Version(versao);
                v = new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
                if (v <= Assembly.GetExecutingAssembly().GetName().Version) return null;
                string exe = Path.Combine(Path.GetTempPath(), "Gravata4W-" + versao + ".exe");
                w.DownloadFile(Pasta(cfg) + "Gravata4W.exe", exe);
                return exe;
            }
        }

        /// <summary>
        /// Moves the running exe aside, puts the new one in its place and starts it; when the folder
        /// can't be written, the old one is left working and the answer is false.
        /// </summary>
        public static bool Trocar(string exe, bool naBandeja)
        {
            string atual = Assembly.GetEntryAssembly().Location, velho = atual + ".old";
            try
            {
                if (File.Exists(velho)) File.Delete(velho);
                File.Move(atual, velho);
                try { File.Copy(exe, atual); }
                catch { File.Move(velho, atual); throw; }
                Process.Start(atual, naBandeja ? "--bandeja" : "");
                return true;
            }
            catch (Exception ex) { Programa.Anotar("atualização: " + ex.Message); return false; }
        }
    }
}
