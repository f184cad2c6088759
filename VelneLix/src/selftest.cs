/*
 * Runs diagnostics that need no UI. Each one writes a UTF-8 text report to the given output file
 * and returns a process exit code. VerifyToken checks a license token three ways: with no machine
 * id, with this PC's id, and after tampering with it. NetTest and Status gather network and system
 * readings. Run writes a scratch registry key under HKCU and applies registry changes through
 * RegSet. It then restores them from Backup entries and compares the result with the seeded
 * values. Run points Backup at a temporary file and deletes both the key and that file in its
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using Microsoft.Win32;

namespace VelneLix
{
    // Auto-teste: toda a lógica que não mexe na interface.
    static class SelfTest
    {
        /// <summary>
        /// Returns 1 when the token fails the check without a machine id, or when it passes for
        /// this PC; otherwise returns 0. The tampered-token result is only written to the report
        /// and does not change the exit code.
        /// </summary>
        public static int VerifyToken(string tokenFile, string outFile)
        {
            var sb = new StringBuilder();
            string token = File.ReadAllText(tokenFile).Trim();
            string email;
            DateTime exp;
            // The first call passes null where the second passes this PC's id. The same email and
            // exp variables are overwritten by each later call.
            bool ok1 = License.Verify(token, null, out email, out exp);
            sb.AppendLine("token valido: " + ok1 + " email=" + email + " expira=" + exp.ToString("yyyy-MM-dd"));
            // Confere o que o programa principal recusa.

            bool ok2 = License.Verify(token, License.MachineId(), out email, out exp);
            sb.AppendLine("valido neste PC (deve ser False, o token de teste é de outro PC): " + ok2);
// Alteração dos dados do token tem de invalidar a assinatura.

            string[] parts = token.Split('.');
            // Builds a forged token. The first segment is a new base64 body carrying this PC's id
            // and a very large x value, and the original second segment (parts[1]) is reused. The
            // old signature therefore no longer matches the body. If the token has no '.',
            // parts[1] throws.
            string body = Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "{\"e\":\"x@y.z\",\"m\":\"" + License.MachineId() + "\",\"x\":9999999999}"))
                + "." + parts[1];
            sb.AppendLine("token adulterado aceito (deve ser False): " + License.Verify(body, License.MachineId(), out email, out exp));

            sb.AppendLine("machine id: " + License.MachineId());
            File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            if (!ok1 || ok2) return 1;
            return 0;
        }

        public static int NetTest(string outFile)
        {
            var sb = new StringBuilder();
            try
            {
                var ip = Net.Resolve("1.1.1.1");
                // Sends 5 pings to the address resolved above. r then supplies the received and
                // sent counts, average, jitter and loss percentage for the line below.
                var r = Net.PingMany(ip, 5, null);
                sb.AppendLine(string.Format("ping 1.1.1.1: {0}/{1} média {2:0} ms jitter {3:0.0} perda {4:0}%",
                    r.Received, r.Sent, r.Avg, r.Jitter, r.LossPct));
                sb.AppendLine("resolve discord.com: " + Net.Resolve("discord.com"));
                sb.AppendLine("rota (5 saltos):");

                // The callback appends each trace line straight into the same report.
                Net.Trace(ip, 5, delegate(string l) { sb.AppendLine(l); });
                sb.AppendLine("dns atual: " + string.Join(", ", Net.CurrentDns().ToArray()));
                sb.AppendLine("adaptadores: " + string.Join(" | ", Net.ActiveAdapters().Select(n => n.Name + " " + n.Id).ToArray()));
                var provs = Net.Providers();
                // Benchmark runs before the loop because the loop prints each provider's Ms value.
                Net.Benchmark(provs);
                foreach (var p in provs) sb.AppendLine("dns " + p.Name + ": " + p.Ms.ToString("0.0") + " ms");
            }
            catch (Exception e)
            {
                // Any failure is written into the report instead of propagating, so NetTest
                // returns 0 either way.
                sb.AppendLine("ERRO: " + e.ToString());
            }
            File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            return 0;
        }

        public static int Status(string outFile)
        {
            var sb = new StringBuilder();
            foreach (var t in Tweaks.All())
            {
                int n = -1;
                // n stays -1 if building the value list throws, and becomes 0 when the tweak has
                // no Regs.
                try { n = t.Regs == null ? 0 : t.Regs().Count; } catch { }

                sb.AppendLine(t.Id + "\t" + (t.IsApplied() ? "ATIVO" : "inativo") + "\tvalores=" + n);
            }
            sb.AppendLine("timer_ms\t" + Timer05.CurrentMs());
            sb.AppendLine("winget\t" + Sys.HasWinget());
            sb.AppendLine("plano_ativo\t" + Power.Active());
            sb.AppendLine("apps\t" + Apps.All().Count);

            sb.AppendLine("hardware\t" + Hw.Summary() + " · bateria=" + Hw.HasBattery + " · bitlocker=" + Hw.BitLockerOn);
            // A second pass over the tweaks lists only those that do not fit this PC, along with
            // the reason.
            foreach (var t in Tweaks.All())
                if (!t.FitsThisPc) sb.AppendLine("nao_serve\t" + t.Id + ": " + t.FitWhy);

            long free, standby;
            // When Mem.Query returns false, the line shows the no-access text instead of the
            // numbers.
            sb.AppendLine("memoria\t" + (Mem.Query(out free, out standby)
                ? "livre " + free + " MB, em espera " + standby + " MB" : "sem acesso (precisa de admin)"));
            File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            return 0;
        }

        // Aplica e lê, reverte e confere. Encostar no Windows de verdade,
        // usando uma chave só deste teste que é apagada no fim.
        public static int Run(string outFile)
        {
            var sb = new StringBuilder();
            bool pass = true;
            // Records each check as a report line. Any single failure turns pass false, and
            // nothing sets it back to true.
            Action<bool, string> t = delegate(bool ok, string name)
            {
                sb.AppendLine((ok ? "OK     " : "FALHA  ") + name);
                if (!ok) pass = false;
            };

            // Redirects the backup to a temporary file, which is deleted first so Backup.Count
            // starts from a known empty state.
            Backup.OverridePath = Path.Combine(Path.GetTempPath(), "velnelix-selftest-backup.tsv");
            try
            {
                if (File.Exists(Backup.OverridePath)) File.Delete(Backup.OverridePath);
                const string K = "HKCU\\Software\\VelneLix\\SelfTest";
                // Seeds the key: A is 5, C holds a tab, a literal backslash-n and a CRLF, and B is
                // made absent.
                using (var k = Reg.Open(K, true))
                {
                    k.SetValue("A", 5, RegistryValueKind.DWord);
                    k.SetValue("C", "a\tb\\n\r\nz", RegistryValueKind.String);
                    k.DeleteValue("B", false);
                }

                RegSet.D(K, "A", 1).Apply();   // registrado 1, espera voltar a 5
                RegSet.S(K, "B", "x").Apply(); // inexistente, espera sumir
                RegSet.S(K, "C", "novo").Apply(); // existente com caracteres de campo
                RegSet.D(K, "A", 2).Apply();   // segunda troca no mesmo valor

                t(RegSet.D(K, "A", 2).IsCurrent(), "A aplicado (2)");
                t(RegSet.S(K, "B", "x").IsCurrent(), "B criado");
                t(RegSet.S(K, "C", "novo").IsCurrent(), "C trocado");
                // Four applies but three entries expected: the second change to A must not add a
                // new entry, so restoring brings A back to 5, not 1.
                t(Backup.Count == 3, "backup com 3 itens (tem " + Backup.Count + ")");

                // Restores every backup entry, which should put A back, delete B and return C to
                // its seeded text.
                foreach (var e in Backup.Entries()) Tweaks.RestoreReg(e);

                object v;
                RegistryValueKind vk;
                t(Reg.TryGet(K, "A", out v, out vk) && v is int && (int)v == 5, "A voltou para 5");
                t(!Reg.TryGet(K, "B", out v, out vk), "B removido (não existia)");
                t(Reg.TryGet(K, "C", out v, out vk) && (string)v == "a\tb\\n\r\nz", "C com tab e quebras de linha restaurado");

                foreach (var tw in Tweaks.All())
                {
                    try { int n0 = tw.Regs == null ? 0 : tw.Regs().Count; tw.IsApplied();
                        // These tweak ids are allowed to build zero values without counting as a
                        // failure.
                        bool nulo = n0 == 0 && new[] { "nagle", "usbpower", "nic", "services", "msi" }.Contains(tw.Id);
                        t(tw.Regs == null || n0 > 0 || nulo, "monta " + tw.Id + " (" + n0 + " valores)"); }

                    catch (Exception e) { t(false, "monta " + tw.Id + ": " + e.Message); }
                }
                t(Apps.All().All(a => a.Url.StartsWith("https://")), "links dos apps em https");
            }
            catch (Exception e) { t(false, "exceção: " + e.ToString()); }
            finally
            {
                // Cleanup runs even after a failure, and its errors are swallowed so they cannot
                // replace the result.
                try { Registry.CurrentUser.DeleteSubKeyTree("Software\\VelneLix\\SelfTest", false); } catch { }
                try { File.Delete(Backup.OverridePath); } catch { }
            }

            sb.AppendLine(pass ? "RESULTADO: PASSOU" : "RESULTADO: FALHOU");
            File.WriteAllText(outFile, sb.ToString(), Encoding.UTF8);
            // Exit code 1 means at least one check failed.
            return pass ? 0 : 1;
        }
    }
}
