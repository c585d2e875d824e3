// Stand-in for the host framework's ILVSLib.ilLIB helpers that src/ calls.
using System;
using System.Data;

namespace ILVSLib
{
    public static class ilLIB
    {
        public static ILStandardLIB.ApplicationFlags AppFlags = new ILStandardLIB.ApplicationFlags();

        /// <summary>
        /// The value of name=value in text split at sep; names ignore case. "" when absent.
        /// </summary>
        public static string ReadToken(string name, string text, string sep)
        {
            foreach (var token in (text ?? "").Split(new[] { sep }, StringSplitOptions.None))
            {
                var i = token.IndexOf('=');
                if (IsToken(token, name))
                    return token.Substring(i + 1).Trim();
            }
            return "";
        }

        /// <summary>
        /// text with the value of name replaced, or name=value appended when it is missing.
        /// </summary>
        public static string WriteToken(string name, string text, string value, string sep)
        {
            var tokens = new System.Collections.Generic.List<string>();
            bool found = false;
            foreach (var token in (text ?? "").Split(new[] { sep }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = token.IndexOf('=');
                if (IsToken(token, name))
                {
                    tokens.Add(token.Substring(0, i + 1) + value);
                    found = true;
                }
                else tokens.Add(token);
            }
            if (!found) tokens.Add(name + "=" + value);
            return string.Join(sep, tokens);
        }

        /// <summary>
        /// Whether token is name=value for name, ignoring case.
        /// </summary>
        static bool IsToken(string token, string name)
        {
            var i = token.IndexOf('=');
            return i >= 0 && IsEqual(token.Substring(0, i).Trim(), name.Trim());
        }

        public static int s2i(string text, int def)
        {
            int i;
            return int.TryParse(text, out i) ? i : def;
        }

        public static int ToInt(object obj, int def)
        {
            return s2i(Convert.ToString(obj), def);
        }

        public static void ThrowExceptionSNH(string msg)
        {
            throw new Exception(msg);
        }

        /// <summary>
        /// There is no message table here: the key itself is the message.
        /// </summary>
        public static void MessageExceptionRsrc(string key)
        {
            throw new Exception(key);
        }

        public static bool IsEqual(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsGuid(string s)
        {
            Guid g;
            return Guid.TryParse(s, out g);
        }

        /// <summary>
        /// A new table with a's rows, then b's. With addColumns b's extra columns are added.
        /// </summary>
        public static DataTable MergeTables(DataTable a, DataTable b, bool addColumns)
        {
            var dt = a.Copy();
            foreach (DataColumn cl in b.Columns)
                if (addColumns && !dt.Columns.Contains(cl.ColumnName)) dt.Columns.Add(cl.ColumnName, cl.DataType);
            foreach (DataRow dr in b.Rows)
            {
                var drn = dt.NewRow();
                foreach (DataColumn cl in b.Columns)
                    if (dt.Columns.Contains(cl.ColumnName)) drn[cl.ColumnName] = dr[cl];
                dt.Rows.Add(drn);
            }
            return dt;
        }

        /// <summary>
        /// Every column read-only except those named in names ("A;B").
        /// </summary>
        public static void SetColumnsToEditable(DataTable dt, string names)
        {
            var editable = names.Split(';');
            foreach (DataColumn cl in dt.Columns)
                cl.ReadOnly = Array.FindIndex(editable, n => IsEqual(n, cl.ColumnName)) < 0;
        }
    }
}
