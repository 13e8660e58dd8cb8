using System;
using System.Collections.Generic;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace GarnoVex
{
    // How a 7-byte UID becomes the number of the access-control system.
    class Rule
    {
        public bool InputReverse;
        // 0 none, 1 in front, 2 behind.
        public int PadPos;
        public byte PadVal;
        // 0 leaves the number as it comes.
        public int Digits = 19;

        public string Describe()
        {
            return (InputReverse ? "UID invertido" : "UID en orden normal")
                + (PadPos == 0 ? ", sin byte extra" : ", byte " + PadVal.ToString("X2") + (PadPos == 1 ? " delante" : " detrás"))
                + (Digits > 0 ? ", " + Digits + " dígitos" : ", sin rellenar");
        }

        // One line: reverse;pad position;pad value;digits, for example "0;1;00;19".
        public string Save()
        {
            return (InputReverse ? "1" : "0") + ";" + PadPos + ";" + PadVal.ToString("X2") + ";" + Digits;
        }

        public static Rule Load(string text)
        {
            string[] p = text.Split(';');
            Rule r = new Rule();
            r.InputReverse = p[0].Trim() == "1";
            r.PadPos = int.Parse(p[1]);
            r.PadVal = Convert.ToByte(p[2].Trim(), 16);
            r.Digits = int.Parse(p[3]);
            return r;
        }
    }

    static class Conv
    {
        // The 7-byte UID of a reading: 14 hex digits, or 16 starting with the 88 cascade byte.
        public static byte[] ParseUid(string text, out string err)
        {
            string h = text.Replace(" ", "");
            err = null;
            foreach (char c in h)
                if (!Uri.IsHexDigit(c)) { err = "carácter no hexadecimal «" + c + "»"; return null; }
            if (h.Length == 16 && h.StartsWith("88")) h = h.Substring(2);
            if (h.Length != 14) { err = h.Length + " dígitos hex; se esperan 14 (o 16 empezando por 88)"; return null; }
            return Hex.Parse(h);
        }

        public static string Apply(Rule r, byte[] uid)
        {
            List<byte> b = new List<byte>(uid);
            if (r.InputReverse) b.Reverse();
            if (r.PadPos == 1) b.Insert(0, r.PadVal);
            else if (r.PadPos == 2) b.Add(r.PadVal);
            return Sample.D(b.ToArray(), r.Digits);
        }

        // The bytes as one unsigned big-endian number.
        public static BigInteger FromBytes(byte[] b)
        {
            byte[] le = new byte[b.Length + 1];
            for (int i = 0; i < b.Length; i++) le[i] = b[b.Length - 1 - i];
            return new BigInteger(le);
        }

        // Every rule under which each UID gives its number, simplest first.
        public static List<Rule> Detect(List<KeyValuePair<byte[], string>> pairs)
        {
            List<Rule> fits = new List<Rule>();
            for (int rev = 0; rev < 2; rev++)
                for (int pos = 0; pos < 3; pos++)
                    for (int val = 0; val < (pos == 0 ? 1 : 256); val++)
                    {
                        Rule r = new Rule { InputReverse = rev == 1, PadPos = pos, PadVal = (byte)val, Digits = pairs[0].Value.Length };
                        if (pairs.TrueForAll(delegate(KeyValuePair<byte[], string> p) { return Apply(r, p.Key) == p.Value; })) fits.Add(r);
                    }
            return fits;
        }
    }

    static class Hex
    {
        public static string Of(byte[] b) { return Of(b, 0, b.Length); }

        public static string Of(byte[] b, int offset, int count)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = offset; i < offset + count; i++) sb.Append(i > offset ? " " : "").Append(b[i].ToString("X2"));
            return sb.ToString();
        }

        public static byte[] Parse(string text)
        {
            StringBuilder h = new StringBuilder();
            foreach (char c in text) if (!char.IsWhiteSpace(c)) h.Append(c);
            if (h.Length % 2 != 0) throw new FormatException("número impar de dígitos hex");
            byte[] r = new byte[h.Length / 2];
            for (int i = 0; i < r.Length; i++)
                if (!byte.TryParse(h.ToString(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out r[i]))
                    throw new FormatException("«" + h.ToString(i * 2, 2) + "» no es hexadecimal");
            return r;
        }
    }
}
