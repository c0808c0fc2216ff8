/*
 * The web app's server: POST {servidor}{arquivo}?acao={acao} with a JSON object, the token as a
 * Bearer header. A reply of status >= 400 throws ApiErro with the server's message; any other
 * failure is the network's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Gravata4W
{
    /// <summary>
    /// Carries the HTTP status beside the server's message, so a caller can tell a refusal
    /// (400–499) from a server failure; Envio stops for good on the first and retries the second.
    /// </summary>
    internal class ApiErro : Exception
    {
        public readonly int Status;
        public ApiErro(int status, string msg) : base(msg) { Status = status; }
    }

    internal class Api
    {
        readonly string servidor, token;

        public Api(string servidor, string token) { this.servidor = servidor; this.token = token; }

        /// <summary>
        /// A new serializer is made for each call, with the length limit raised from the default so
        /// that large bodies, such as base64 audio chunks, are neither refused on the way out nor
        /// on the way back.
        /// </summary>
        static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }; }

        /// <summary>A body from pairs: D("id", 1, "n", 2).</summary>
        public static Dictionary<string, object> D(params object[] pares)
        {
            var d = new Dictionary<string, object>();
            // Elements are read as key, value pairs: a trailing odd element is ignored, a repeated
            // key keeps its last value, and a non-string key throws InvalidCastException; D("id",
            // 1, "n") gives {id: 1}.
            for (int i = 0; i + 1 < pares.Length; i += 2) d[(string)pares[i]] = pares[i + 1];
            return d;
        }

        public Dictionary<string, object> Json(string arquivo, string acao, Dictionary<string, object> corpo)
        {
            // The server and file names are joined with no separator, so the server address must
            // already end where the file name can follow; only the action is escaped.
            var req = (HttpWebRequest)WebRequest.Create(servidor + arquivo + "?acao=" + Uri.EscapeDataString(acao));
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            // Thirty seconds apply both to getting the response and to each read or write of the
            // streams.
            req.Timeout = req.ReadWriteTimeout = 30000;
            // With an empty or null token, no Authorization header is sent.
            if (!string.IsNullOrEmpty(token)) req.Headers["Authorization"] = "Bearer " + token;
            // A null body is sent as an empty JSON object.
            byte[] b = Encoding.UTF8.GetBytes(Json().Serialize(corpo ?? new Dictionary<string, object>()));
            // The body is written before the try, so any failure while connecting or sending
            // leaves the method unchanged, not as ApiErro.
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
            try
            {
                using (var r = (HttpWebResponse)req.GetResponse()) return Ler(r);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse r && (int)r.StatusCode >= 400)
            {
                // The error body's "erro" string becomes the message; when the body is not JSON,
                // or has no such string, the fallback names the status, and the response is
                // disposed either way.
                string msg = null;
                try { using (r) msg = Ler(r)["erro"] as string; } catch { }
                throw new ApiErro((int)r.StatusCode, msg ?? "O servidor respondeu " + (int)r.StatusCode + ".");
            }
        }

        /// <summary>
        /// Raises for a body that is not a JSON object; a JSON null comes back as an empty
        /// dictionary.
        /// </summary>
        static Dictionary<string, object> Ler(HttpWebResponse r)
        {
            using (var s = new StreamReader(r.GetResponseStream(), Encoding.UTF8))
                return Json().Deserialize<Dictionary<string, object>>(s.ReadToEnd()) ?? new Dictionary<string, object>();
        }
    }
}
