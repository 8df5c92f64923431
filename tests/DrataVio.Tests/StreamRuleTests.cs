/*
 * Tests two lower-level parts on their own: LZWInputStream, fed 12-bit codes that Packed writes
 * into a memory stream, and the Properties file reader and writer. The LZW tests cover a code for
 * the entry still being built, a code past the next free one, and the 4096-entry table limit; the
 * Properties tests cover comments, trimming, quotes, duplicate keys and saving.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using DrataVio;
using DrataVio.Streams;
using Xunit;

namespace DrataVio.Tests
{
    public class StreamRuleTests
    {
        /// <summary>Packs 12-bit codes two in three bytes, an odd last code in two.</summary>
        private static LZWInputStream Packed(params int[] codes)
        {
            // For 'a' (0x61) and 'b' (0x62) the bytes are 0x06, 0x10 and 0x62: the first code's
            // high eight bits, then its low four bits over the second code's high four, then the
            // second code's low eight bits.
            MemoryStream packed = new MemoryStream();
            for (int i = 0; i < codes.Length; i += 2)
            {
                // A missing partner counts as 0, so an odd last code fills only two bytes and ends
                // with a zero low nibble.
                int next = i + 1 < codes.Length ? codes[i + 1] : 0;
                packed.WriteByte((byte)(codes[i] >> 4));
                packed.WriteByte((byte)(((codes[i] & 0xf) << 4) | (next >> 8)));
                if (i + 1 < codes.Length)
                    packed.WriteByte((byte)(next & 0xff));
            }
            packed.Position = 0;
            return new LZWInputStream(packed, false);
        }

        private static string ReadAll(LZWInputStream lzw)
        {
            StringBuilder text = new StringBuilder();
            for (int b = lzw.read(); b != -1; b = lzw.read())
                text.Append((char)b);
            return text.ToString();
        }

        /// <summary>
        /// After "a" and "b", code 256 gives "ab" and adds 257 = "ba", which makes 258 the next
        /// free code. Past the end, both read forms keep returning -1, and an empty stream returns
        /// -1 at once.
        /// </summary>
        [Fact]
        public void DecodesPackedCodesIncludingTheEntryBeingMadeThenEnds()
        {
            // 256 = "ab" is in the table; 258 is the entry its own code is making: "ab" + 'a'.
            LZWInputStream lzw = Packed('a', 'b', 256, 258);
            Assert.Equal("abababa", ReadAll(lzw));
            Assert.Equal(-1, lzw.read());
            Assert.Equal(-1, lzw.read(new byte[8]));
            Assert.Equal(-1, Packed().read());
        }

        /// <summary>
        /// After "a" and "b" only 256 exists and 257 is the next free code, so 300 cannot be
        /// decoded.
        /// </summary>
        [Fact]
        public void RejectsACodeNeitherInTheTableNorTheNextFree()
        {
            Assert.Throws<InvalidDataException>(() => ReadAll(Packed('a', 'b', 300)));
        }

        [Fact]
        public void TableStopsGrowingAt4096Entries()
        {
            List<int> codes = new List<int> { 'a' };
            for (int i = 0; i < 4096 - 256; i++)
                codes.Add('b');
            // The table is full after 3840 codes; 4095 is its last entry, "bb", and the codes after
            // it add nothing.
            codes.Add(4095);
            codes.Add('b');
            codes.Add(4095);
            string text = ReadAll(Packed(codes.ToArray()));
            // The sum counts 'a', the 3840 'b's, then "bb", "b" and "bb".
            Assert.Equal(1 + 3840 + 2 + 1 + 2, text.Length);
            Assert.EndsWith("bbbbb", text);
        }

        /// <summary>
        /// Lines starting with #, ; or ' are skipped, as are empty lines and lines with no '='.
        /// Keys and values are trimmed, the value keeps any '=' after the first, enclosing double
        /// or single quotes are removed, and the first of two equal keys wins.
        /// </summary>
        [Fact]
        public void PropertiesLoadRules()
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "# comment=1", "; comment=2", "' comment=3", "", "no separator",
                " url = http://h/?a=b ", "quoted=\"x y\"", "single='z'", "dup=first", "dup=second"
            });
            Properties prop = new Properties(file);
            Assert.Null(prop.get("# comment"));
            Assert.Null(prop.get("no separator"));
            Assert.Equal("http://h/?a=b", prop.get("url"));
            Assert.Equal("x y", prop.get("quoted"));
            Assert.Equal("z", prop.get("single"));
            Assert.Equal("first", prop.get("dup"));
        }

        /// <summary>
        /// Save writes only keys with non-blank values, so both "" and " " are left out of the
        /// file.
        /// </summary>
        [Fact]
        public void PropertiesSaveLeavesOutEmptyValues()
        {
            string file = Path.GetTempFileName();
            Properties prop = new Properties(file);
            prop.set("kept", "1");
            prop.set("empty", "");
            prop.set("blank", " ");
            prop.Save();
            Assert.Equal(new[] { "kept=1" }, File.ReadAllLines(file));
        }
    }
}
