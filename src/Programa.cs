/*
 * Start of the program: reads the command line, loads Config and runs Janela. Also the small
 * services Janela asks of the system: screen scale, the log, the system's name, the dark title bar
 * and the start with Windows.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Gravata4W
{
    internal static class Programa
    {
        /// <summary>--bandeja: start in the tray.</summary>
        public static bool NaBandeja;
        /// <summary>--teste CODIGO [SEGUNDOS]: Janela's own trial, writing into TestePasta.</summary>
        public static string TesteCodigo, TestePasta;
        public static int TesteSegundos = 10;

        const string Chave = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static readonly object travaLog = new object();
        static float escala;

        [STAThread]
        static void Main(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--bandeja") NaBandeja = true;
                else if (args[i] == "--teste" && i + 1 < args.Length)
                {
                    TesteCodigo = args[++i];
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out int s)) { TesteSegundos = s; i++; }
                    TestePasta = Path.Combine(Config.Pasta, "teste_" + DateTime.Now.ToString("yyyyMMdd_HHmmss"));
                    Directory.CreateDirectory(TestePasta);
                    Console.WriteLine("Ensaio em " + TestePasta);
                }
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Rodar(new Janela(Config.Carregar()));
        }

        /// <summary>Runs the window on this thread until it closes.</summary>
        internal static void Rodar(Janela janela)
        {
            if (Type.GetType("Mono.Runtime") != null) AlinharLinks(janela);
            // Not the main form: Mono ticks no timer until a main form has been shown, and with
            // --bandeja it may never be. Closing it ends the program all the same.
            janela.FormClosed += (s, e) => Application.ExitThread();
            janela.Show();
            Application.Run();
        }

        // Mono draws a LinkLabel aligned to the right as nothing, and it can't be clicked: such a link
        // is made as wide as its text and put where the alignment would put it.
        static void AlinharLinks(Control c)
        {
            foreach (Control f in c.Controls)
            {
                if (f is LinkLabel l && l.TextAlign == ContentAlignment.TopRight)
                {
                    int direita = l.Right;
                    EventHandler ajustar = (s, e) => l.SetBounds(direita - l.PreferredWidth, l.Top, l.PreferredWidth, l.Height);
                    l.TextAlign = ContentAlignment.TopLeft;
                    l.TextChanged += ajustar;
                    ajustar(null, null);
                }
                AlinharLinks(f);
            }
        }

        /// <summary>Base units (96 DPI) in pixels of this screen.</summary>
        public static int S(float v)
        {
            if (escala == 0)
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) escala = g.DpiX / 96f;
            return (int)Math.Round(v * escala);
        }

        public static void Anotar(string txt)
        {
            try
            {
                lock (travaLog)
                {
                    Directory.CreateDirectory(Config.Pasta);
                    File.AppendAllText(Path.Combine(Config.Pasta, "gravata4w.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + txt + Environment.NewLine);
                }
            }
            catch { }
        }

        public static string Windows()
        {
            return Environment.OSVersion.VersionString + (Environment.Is64BitOperatingSystem ? " 64 bits" : " 32 bits");
        }

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int atributo, ref int valor, int tamanho);

        public static void TituloEscuro(IntPtr janela)
        {
            // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE; without DWM (older Windows, Mono) nothing happens.
            try { int sim = 1; DwmSetWindowAttribute(janela, 20, ref sim, 4); } catch { }
        }

        static string Comando { get { return "\"" + Assembly.GetEntryAssembly().Location + "\" --bandeja"; } }

        public static bool IniciaComWindows()
        {
            try
            {
                using (var k = Registry.CurrentUser.OpenSubKey(Chave))
                    return k != null && Comando.Equals(k.GetValue("Gravata4W") as string, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex) { Anotar("registro: " + ex.Message); return false; }
        }

        public static void IniciarComWindows(bool sim)
        {
            try
            {
                using (var k = Registry.CurrentUser.CreateSubKey(Chave))
                {
                    if (sim) k.SetValue("Gravata4W", Comando);
                    else k.DeleteValue("Gravata4W", false);
                }
            }
            catch (Exception ex) { Anotar("registro: " + ex.Message); }
        }
    }
}
