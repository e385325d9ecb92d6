/*
 * Detects a text file's encoding from its bytes and reads or writes the file with that encoding.
 * Detect first looks for a UTF-8, UTF-16 LE or UTF-16 BE byte order mark. Without one, it checks
 * that the bytes are valid UTF-8 and otherwise falls back to code page 936.
 * ReadAllTextWithEncoding returns the encoding it used, so a caller can pass that encoding to
 * WriteAllText and the file keeps its byte layout. ReadHead supplies the bytes for both head-only
 * detection and binary sniffing.
 */
using System;
using System.IO;
using System.Text;

namespace ShortcutToolkit.Services
{
    /// <summary>
    /// 按文件自身编码读写文本：识别 BOM、UTF-8 与 GBK（936），写回时沿用读到的编码和 BOM，
    /// 免得改完配置后中文变乱码。
    /// </summary>
    public static class TextEncodingService
    {
        /// <summary>
        /// UTF-8 without a preamble. It is returned for BOM-less UTF-8 and is also the default when
        /// WriteAllText gets no encoding.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);

        private static Encoding Gbk { get { return Encoding.GetEncoding(936); } }

        public static Encoding DetectEncoding(string path)
        {
            return Detect(File.ReadAllBytes(path), false);
        }

        /// <summary>只看文件开头 maxBytes 字节判断编码；末尾被截断的 UTF-8 字符不算错。</summary>
        public static Encoding DetectEncodingHead(string path, int maxBytes)
        {
            return Detect(ReadHead(path, maxBytes), true);
        }

        public static string ReadAllText(string path)
        {
            Encoding enc;
            return ReadAllTextWithEncoding(path, out enc);
        }

        public static string ReadAllTextWithEncoding(string path, out Encoding encoding)
        {
            byte[] bytes = File.ReadAllBytes(path);
            encoding = Detect(bytes, false);
            // Skips the BOM so it does not appear as a leading U+FEFF in the text. The BOM-less
            // encodings have an empty preamble, so skip is 0 for them.
            int skip = encoding.GetPreamble().Length;
            return encoding.GetString(bytes, skip, bytes.Length - skip);
        }

        /// <summary>按给定编码写回；带 BOM 的编码（如 UTF-8 BOM、UTF-16）会照样写出 BOM。</summary>
        public static void WriteAllText(string path, string text, Encoding encoding)
        {
            File.WriteAllText(path, text ?? "", encoding ?? Utf8NoBom);
        }

        /// <summary>
        /// 开头 headBytes 字节里出现 NUL，或控制字符超过三成，就当二进制文件；UTF-16 BOM 文件除外，空文件不算。
        /// </summary>
        public static bool IsLikelyBinary(string path, int headBytes = 4096)
        {
            byte[] head = ReadHead(path, headBytes);
            if (head.Length == 0) return false;
            if (head.Length >= 2 && ((head[0] == 0xFF && head[1] == 0xFE) || (head[0] == 0xFE && head[1] == 0xFF))) return false;
            int control = 0;
            foreach (byte b in head)
            {
                if (b == 0) return true;
                // Tab, CR, LF, form feed and ESC are allowed; every other byte below 0x20 counts
                // as a control byte.
                if (b < 0x20 && b != '\t' && b != '\r' && b != '\n' && b != '\f' && b != 0x1B) control++;
            }
            // True when more than 30% of the bytes are control bytes. For example, 4 control bytes
            // out of 5 gives 40 > 15.
            return control * 10 > head.Length * 3;
        }

        private static byte[] ReadHead(string path, int maxBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // A negative maxBytes becomes 0, and the buffer is never larger than the file. The
                // cast cannot overflow because the minimum is at most maxBytes, which is an int.
                var buf = new byte[(int)Math.Min(fs.Length, Math.Max(0, maxBytes))];
                int read = 0, n;
                while (read < buf.Length && (n = fs.Read(buf, read, buf.Length - read)) > 0) read += n;
                if (read < buf.Length) Array.Resize(ref buf, read);
                return buf;
            }
        }

        private static Encoding Detect(byte[] b, bool truncated)
        {
            // A BOM-emitting UTF-8 instance, so writing back with it restores the three-byte mark.
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(true);
            // Encoding.Unicode and Encoding.BigEndianUnicode also emit their BOM on write, which
            // matches what was read.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return Encoding.Unicode;
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return Encoding.BigEndianUnicode;
            return IsUtf8(b, truncated) ? Utf8NoBom : Gbk;
        }

        /// <summary>逐字节校验 UTF-8 序列（纯 ASCII 也算 UTF-8）。</summary>
        private static bool IsUtf8(byte[] b, bool truncated)
        {
            int i = 0;
            while (i < b.Length)
            {
                byte c = b[i];
                // follow is the number of continuation bytes. Stray continuation bytes, the
                // overlong leads C0 and C1, and leads above F4 give -1. For example, E8 gives 2.
                int follow = c < 0x80 ? 0 : (c & 0xE0) == 0xC0 && c >= 0xC2 ? 1 : (c & 0xF0) == 0xE0 ? 2 : (c & 0xF8) == 0xF0 && c <= 0xF4 ? 3 : -1;
                if (follow < 0) return false;
                // Reached only when a multi-byte sequence runs past the end. For "a赤b" cut to 2
                // bytes, i=1, follow=2 and 3 >= 2, so the result is the truncated flag.
                if (i + follow >= b.Length) return follow == 0 || truncated;
                for (int k = 1; k <= follow; k++)
                    if ((b[i + k] & 0xC0) != 0x80) return false;
                i += follow + 1;
            }
            return true;
        }
    }
}
