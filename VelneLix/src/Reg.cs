using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

namespace VelneLix
{
    // Registro com caminhos escritos por extenso: HKLM\... ou HKCU\...
    static class Reg
    {
        static RegistryKey Root(string path, out string sub)
        {
            int i = path.IndexOf('\\');
            string hive = i < 0 ? path : path.Substring(0, i);
            sub = i < 0 ? "" : path.Substring(i + 1);
            if (hive.Equals("HKLM", StringComparison.OrdinalIgnoreCase)) return Registry.LocalMachine;
            if (hive.Equals("HKCU", StringComparison.OrdinalIgnoreCase)) return Registry.CurrentUser;
            throw new ArgumentException("Caminho do Registro inválido: " + path);
        }

        /// <summary>
        /// Writable opens create the key when it is missing; a read-only open of a missing key
        /// returns null.
        /// </summary>
        public static RegistryKey Open(string path, bool writable)
        {
            string sub;
            RegistryKey root = Root(path, out sub);
            return writable ? root.CreateSubKey(sub) : root.OpenSubKey(sub);
        }

        public static RegistryKey OpenExisting(string path, bool writable)
        {
            string sub;
            return Root(path, out sub).OpenSubKey(sub, writable);
        }

        public static bool TryGet(string path, string name, out object value, out RegistryValueKind kind)
        {
            value = null; kind = RegistryValueKind.Unknown;
            using (var k = OpenExisting(path, false))
            {
                if (k == null) return false;
                // REG_EXPAND_SZ is read unexpanded, so a value written back keeps its %variables%.
                value = k.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                if (value == null) return false;
                kind = k.GetValueKind(name);
                return true;
            }
        }
    }

    // Um valor que uma otimização grava.
    class RegSet
    {
        public string Path, Name;
        public object Value;
        public RegistryValueKind Kind;

        public static RegSet D(string path, string name, int value) { return new RegSet { Path = path, Name = name, Value = value, Kind = RegistryValueKind.DWord }; }
        public static RegSet S(string path, string name, string value) { return new RegSet { Path = path, Name = name, Value = value, Kind = RegistryValueKind.String }; }

        public void Apply()
        {
            Backup.SaveReg(Path, Name);   // sempre antes de gravar
            using (var k = Reg.Open(Path, true)) k.SetValue(Name, Value, Kind);
        }

        public bool IsCurrent()
        {
            object v; RegistryValueKind k;
            return Reg.TryGet(Path, Name, out v, out k) && Equals(v, Value);
        }
    }

    // Backup dos valores originais: um item por linha, campos separados por tab.
    static class Backup
    {
        /// <summary>
        /// When set, the backup lives in this file instead of Sys.DataDir (used by the self-test).
        /// </summary>
        public static string OverridePath;

        static string FilePath { get { return OverridePath ?? Path.Combine(Sys.DataDir, "backup.tsv"); } }

        public static int Count { get { return Entries().Count; } }

        public static List<string[]> Entries()
        {
            if (!File.Exists(FilePath)) return new List<string[]>();
            return File.ReadAllLines(FilePath, Encoding.UTF8).Where(l => l.Length > 0).Select(l => l.Split('\t')).Where(e => e.Length >= 5).ToList();
        }

        // Só o primeiro original de cada lugar fica: uma segunda troca não o substitui.
        static void Add(string type, string key, string name, string kind, string data)
        {
            if (Entries().Any(e => e[0] == type && string.Equals(e[1], key, StringComparison.OrdinalIgnoreCase)
                                   && string.Equals(e[2], name, StringComparison.OrdinalIgnoreCase))) return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            File.AppendAllText(FilePath, string.Join("\t", type, key, name, kind, Enc(data)) + "\r\n", Encoding.UTF8);
        }

        /// <summary>
        /// Records the current value (or ABSENT when it does not exist) before it is changed.
        /// </summary>
        public static void SaveReg(string path, string name)
        {
            object v; RegistryValueKind k;
            if (Reg.TryGet(path, name, out v, out k)) Add("REG", path, name, k.ToString(), ToStr(v, k));
            else Add("REG", path, name, "ABSENT", "");
        }

        /// <summary>
        /// For entries that are not registry values (BCD, POWER): the value is kept in field [4].
        /// </summary>
        public static void SaveValue(string type, string name, string value)
        {
            Add(type, name, "", "String", value);
        }

        // Tab, CR, LF e a própria barra invertida viram sequências de escape, para caber numa linha.
        public static string Enc(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\0': sb.Append("\\0"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        public static string Dec(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                c = s[++i];
                sb.Append(c == 't' ? '\t' : c == 'r' ? '\r' : c == 'n' ? '\n' : c == '0' ? '\0' : c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Multi-strings are joined with NUL and binary data is kept as base64.
        /// </summary>
        static string ToStr(object v, RegistryValueKind kind)
        {
            if (kind == RegistryValueKind.MultiString) return string.Join("\0", (string[])v);
            if (v is byte[]) return Convert.ToBase64String((byte[])v);
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static object FromStr(string s, RegistryValueKind kind)
        {
            switch (kind)
            {
                case RegistryValueKind.DWord: return int.Parse(s, CultureInfo.InvariantCulture);
                case RegistryValueKind.QWord: return long.Parse(s, CultureInfo.InvariantCulture);
                case RegistryValueKind.MultiString: return s.Length == 0 ? new string[0] : s.Split('\0');
                case RegistryValueKind.Binary: return Convert.FromBase64String(s);
                default: return s;
            }
        }

        /// <summary>
        /// After a restore the file is renamed with the date and time, so it stays on disk but
        /// the backup counts as empty.
        /// </summary>
        public static void Archive()
        {
            if (!File.Exists(FilePath)) return;
            File.Move(FilePath, Path.ChangeExtension(FilePath, null) + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmssfff") + ".tsv");
        }
    }
}
