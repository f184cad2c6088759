/*
 * Checks and stores a license token tied to this machine. MachineId hashes the machine GUID into a
 * 32-character hex id. Activate sends the e-mail and that id to the server, writes the returned
 * token to the registry, then calls LoadLocal, which reads the token back and runs Verify against
 * the embedded RSA public key, the machine id and the expiry. The results live in the static
 * Active, Email and Expires fields that every caller shares, so LoadLocal must run before they are
 * read. RefreshIfNeeded re-activates close to expiry, and Clear drops the stored token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace VelneLix
{
    static class License
    {
        // VELNELIX_LICENSE_SERVER, when set, replaces the server address (the local stand-in here).
        public static readonly string Server = Environment.GetEnvironmentVariable("VELNELIX_LICENSE_SERVER") ?? "https://license.velnelix.example";
        public const string BuyUrl = "https://velnelix.example/#preco";

        // Chave pública de validação. A privada fica só no servidor, que assina o token.
        // Sem a privada ninguém fabrica um token aceito por este app.
        const string Modulus = "m0FxCoX8aYDvteLdUmoEzE2wqs2arTFE1x05oCsT0/qoB9cirNaiJId0EiSuJlZ7HOnwBg97wWFws5P8pUFvQYmSgEbkCVEp7hLa4CcOp6Tms3gnPZtd9OVVO3L4BwlkQ9mHiD426Q9EmTqK7PGEJQUR8DVuiqmTOUf60sSE51OmF0xWkdrsLA0os7vXn4Lih9HTMiW76zvDnbcQHKNoq7ciIRb/M3a42yAKdU5mMeMQ/a2ATF+3lLpIWoWLTcgl7z3M+ESk1BKqJdHZJX8+bpppjQRaZUK/sez/YLwOU7xkw5mEGE2bkunvf5ndNKQQbb7jgl1o25I+zSnz4NUnUQ==";
        const string Exponent = "AQAB";

        /// <summary>
        /// Registry key, in the path form Reg.TryGet and Reg.Open take, that holds the License and
        /// LicenseEmail values.
        /// </summary>
        const string K = @"HKCU\Software\VelneLix";

        /// <summary>
        /// Set by LoadLocal, and false until it runs.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// May hold the stored LicenseEmail even while Active is false, because LoadLocal falls
        /// back to it.
        /// </summary>
        public static string Email;
        public static DateTime Expires;

        public static string MachineId()
        {
            object o; RegistryValueKind k;
            // When Reg.TryGet fails, the machine name is hashed instead.
            string guid = Reg.TryGet(@"HKLM\SOFTWARE\Microsoft\Cryptography", "MachineGuid", out o, out k)
                ? Convert.ToString(o) : Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                // The "velnelix:" prefix and the lowercasing must match the server side, or tokens
                // stop matching this machine.
                var h = sha.ComputeHash(Encoding.UTF8.GetBytes("velnelix:" + guid.ToLowerInvariant()));
                // The 32-byte hash gives 64 hex characters and only the first 32 are kept,
                // lowercased, so a hash starting 0xAB 0x01 yields "ab01…".
                return BitConverter.ToString(h).Replace("-", "").Substring(0, 32).ToLowerInvariant();
            }
        }

        // Confere a assinatura com a chave pública embutida e a validade do token.
        public static bool Verify(string token, string machine, out string email, out DateTime expires)
        {
            // Outputs start cleared for early failures. A token rejected for its machine or its
            // expiry still leaves them filled.
            email = null; expires = DateTime.MinValue;
            try
            {
                // Expected form is base64 payload, a dot, then base64 signature. Any other part
                // count is rejected, and a null token throws into the catch, which returns false.
                var parts = token.Trim().Split('.');
                if (parts.Length != 2) return false;
                var data = Convert.FromBase64String(parts[0]);
                var sig = Convert.FromBase64String(parts[1]);
                using (var rsa = new RSACng())
                {
                    var p = new RSAParameters { Modulus = Convert.FromBase64String(Modulus), Exponent = Convert.FromBase64String(Exponent) };
                    rsa.ImportParameters(p);
                    // The signature covers the raw decoded payload bytes (SHA-256, PKCS#1 v1.5)
                    // and is checked before any JSON is parsed.
                    if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return false;
                }
                // The payload must have the keys e, x and m. A missing key throws, and the catch
                // turns that into false.
                var c = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data));
                email = Convert.ToString(c["e"]);
                // x counts seconds since the Unix epoch in UTC. It is converted to local time so
                // the comparison with DateTime.Now is consistent.
                expires = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(Convert.ToInt64(c["x"])).ToLocalTime();
                // Passing a null machine skips the binding check and verifies only the signature
                // and expiry.
                if (machine != null && Convert.ToString(c["m"]) != machine) return false;
                return expires > DateTime.Now;
            }
            catch { return false; }
        }

        public static void LoadLocal()
        {
            object o; RegistryValueKind k;
            string token = Reg.TryGet(K, "License", out o, out k) ? Convert.ToString(o) : "";
            string e = null; DateTime x = DateTime.MinValue;
            // An empty token skips Verify entirely.
            Active = token.Length > 0 && Verify(token, MachineId(), out e, out x);
            // On failure Expires keeps its previous value, and Email changes only if a stored
            // LicenseEmail exists.
            if (Active) { Email = e; Expires = x; }
            else if (Reg.TryGet(K, "LicenseEmail", out o, out k)) Email = Convert.ToString(o);
        }

        // Ativa a licença neste PC. Devolve uma mensagem de erro, ou null se deu certo.
        public static string Activate(string email)
        {
            email = (email ?? "").Trim();
            // The only format check is the presence of "@", so empty input also gets this message.
            if (!email.Contains("@")) return "Digite o e-mail usado na compra.";
            string body;
            try
            {
                // OR-ing adds TLS 1.2 while keeping any protocols already enabled.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var wc = new WebClient())
                {
                    wc.Encoding = Encoding.UTF8;
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var payload = new JavaScriptSerializer().Serialize(new Dictionary<string, string> { { "email", email }, { "machine", MachineId() } });
                    // UploadString posts the JSON object with email and machine keys to the
                    // /activate path.
                    body = wc.UploadString(Server + "/activate", payload);
                }
            }
            catch (WebException ex)
            {
                // No response means the server was never reached. An HTTP error status still has a
                // body, which is read so the server's error JSON is handled below.
                if (ex.Response == null) return "Sem conexão com o servidor de licenças. Confira a internet e tente de novo.";
                using (var r = new System.IO.StreamReader(ex.Response.GetResponseStream())) body = r.ReadToEnd();
            }
            Dictionary<string, object> d;
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(body); }
            catch { return "Resposta inesperada do servidor. Tente de novo em alguns minutos."; }
            // ok must be a JSON boolean true. A string "true" does not match.
            if (d.ContainsKey("ok") && true.Equals(d["ok"]))
            {
                // After saving, LoadLocal re-verifies the token exactly as at startup, so a token
                // for another machine leaves Active false.
                using (var key = Reg.Open(K, true)) { key.SetValue("License", Convert.ToString(d["token"])); key.SetValue("LicenseEmail", email); }
                LoadLocal();
                return Active ? null : "O token recebido não é válido para este PC.";
            }
            var err = d.ContainsKey("error") ? Convert.ToString(d["error"]) : "";
            // On revocation the token is deleted first, which makes Active false before the
            // message is returned.
            if (err == "revoked") Clear();
            switch (err)
            {
                case "not_found": return "Não encontramos uma compra com este e-mail. Use o mesmo e-mail da compra na Kiwify (pode levar alguns minutos depois do pagamento).";
                case "revoked": return "Esta licença foi cancelada (reembolso ou contestação do pagamento).";
                case "machine_limit": return "Esta licença já está ativa em 2 PCs. Fale com o suporte para liberar um deles.";
                case "invalid": return "E-mail inválido.";
            }
            // Unknown codes are echoed in parentheses. A missing code gives "()".
            return "Não foi possível ativar agora (" + err + "). Tente de novo em alguns minutos.";
        }

        // Renova o token quando faltam 20 dias ou menos para o vencimento.
        // Falha silenciosa: entre renovações o token é offline.
        public static void RefreshIfNeeded()
        {
            // For example, an expiry 25 days away returns here, while one 20 days or less away
            // triggers Activate. An expired token was already left inactive by LoadLocal.
            if (!Active || string.IsNullOrEmpty(Email) || Expires - DateTime.Now > TimeSpan.FromDays(20)) return;
            var err = Activate(Email);
            // Reloads the stored state when the failed attempt left Active false.
            if (err != null && !Active) LoadLocal(); // continua válido até o vencimento
        }

        public static void Clear()
        {
            // The false argument makes deletion of an absent value not throw. Email, Expires and
            // LicenseEmail are left as they were.
            using (var key = Reg.Open(K, true)) key.DeleteValue("License", false);
            Active = false;
        }
    }
}
