/*
 * Sets up one temporary root for the whole test process: a config file, an SQLite database loaded
 * from Schema.sql, and ready, store, thumbs and web folders. The DORRANOR_CONFIG environment
 * variable points to the config. TestRun's static constructor does this once, before any member of
 * TestRun is used. Reset then empties the rows and folders between tests. Folder and Item build
 * inputs, and Output, Count and Indexes read results back. Make writes synthetic received files
 * (XRIT segments, GRIB messages, HRPT frames) whose sample values follow simple formulas, so tests
 * can work out expected pixels. Parallel test runs are turned off for the assembly, because every
 * test shares this database, these folders and Console.Out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Dorranor.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorranor.MetSat.Tests
{
    /// <summary>
    /// One run folder for the test process: settings, database and folders, as the example sets
    /// them up. Reset empties them before each test.
    /// </summary>
    public static class TestRun
    {
        /// <summary>
        /// A fresh GUID gives each test process its own root under the temp folder.
        /// </summary>
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "metsat-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Ready = Path.Combine(Root, "ready");
        public static readonly string Store = Path.Combine(Root, "store");
        public static readonly string Thumbs = Path.Combine(Root, "thumbs");
        public static readonly string Web = Path.Combine(Root, "web");
        /// <summary>
        /// Assigned once in the static constructor, after the config it reads from is in place.
        /// </summary>
        public static readonly IDAL Database;

        static TestRun()
        {
            // Schema.sql, the logo and xrit2pic.exe are expected next to the test binaries.
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Root);
            string config = Path.Combine(Root, "Dorranor.config");
            // Each line is a key, a tab and a value. The Thumbs and MetSatWeb keys come in
            // FilePath and WebPath pairs.
            File.WriteAllLines(config, new[]
            {
                "MetSat\tData Source=" + Path.Combine(Root, "metsat.db"),
                "MetSat.Ready\t" + Ready,
                "MetSat.Store\t" + Store,
                "MetSat.Thumbs.FilePath\t" + Thumbs,
                "MetSat.Thumbs.WebPath\t/thumbs/",
                "MetSatWeb.FilePath\t" + Web,
                "MetSatWeb.WebPath\t/web/",
                "MetSatWeb.Logo\t" + Path.Combine(bin, "DorranorLogo40mm300dpi.png"),
                "Xrit2Pic\t" + Path.Combine(bin, "xrit2pic.exe"),
            });
            // Set before DAL.Create and before any test code runs.
            Environment.SetEnvironmentVariable("DORRANOR_CONFIG", config);

            Database = DAL.Create("@MetSat");
            // The whole schema script runs as one batch against the new database file.
            Database.ExecuteNonQuery(File.ReadAllText(Path.Combine(bin, "Schema.sql")));
            // A pattern that overlaps the 0 degree one for MSG1 names, and for any name dated 2099
            // that is not trimmed.
            Database.ExecuteNonQuery("INSERT INTO DataProducts (DataProductId, Name, Match) VALUES ('TEST_OVERLAP', 'Overlap', '^H-000-MSG1__|-2099')");
        }

        /// <summary>
        /// Clears the file rows before the item rows they reference. Clearing sqlite_sequence
        /// restarts AUTOINCREMENT ids at 1, which the expected ids and paths in the tests rely on.
        /// </summary>
        public static void Reset()
        {
            Database.ExecuteNonQuery("DELETE FROM DataItemFiles");
            Database.ExecuteNonQuery("DELETE FROM DataItems");
            Database.ExecuteNonQuery("DELETE FROM sqlite_sequence");
            foreach (string folder in new[] { Ready, Store, Thumbs, Web })
            {
                // Each folder is deleted with all its contents, then made again empty.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
                Directory.CreateDirectory(folder);
            }
        }

        /// <summary>
        /// Runs the action and returns what it wrote to standard output.
        /// </summary>
        public static string Output(Action action)
        {
            // Keeps the original writer so that it can be put back.
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            // The finally block puts the console back even if the action throws. In that case the
            // exception propagates and the captured text is lost.
            try { action(); }
            finally { Console.SetOut(console); }
            return writer.ToString();
        }

        public static string Folder(string product)
        {
            // Makes ready/<product>, the folder ingestion reads for that product. An existing
            // folder is left as it is.
            string folder = Path.Combine(Ready, product);
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A stored item with one file per (type, channel, image) triple; an image is a solid
        /// grey PNG of that level, and null stores a small file that is no image.
        /// </summary>
        public static long Item(string product, DateTime captureTime, params object[] files)
        {
            // The item's satellite is always MSG4 and its name 'Item'. last_insert_rowid in the
            // same batch returns the new id.
            long itemId = (long)Database.Select("INSERT INTO DataItems (ImportSourceId, SatIntdesId, DataProductId, CaptureTime, Name) VALUES ('', 'MSG4', @P, @T, 'Item'); SELECT last_insert_rowid() AS Id", product, captureTime).Rows[0]["Id"];

            // files is read in triples (file type, channel, grey level). Its length must be a
            // multiple of 3, or indexing fails.
            for (int i = 0; i < files.Length; i += 3)
            {
                // A null level stores a .7z holding the text "source". Any other level stores a 20
                // x 20 PNG.
                int? level = (int?)files[i + 2];
                string extention = level == null ? ".7z" : ".png";
                // Every file row gets Filename 'f' and Format 'x'.
                long fileId = (long)Database.Select("INSERT INTO DataItemFiles (DataItemId, DataItemFileTypeId, Filename, Channel, Format, StoreExtention) VALUES (@I, @Type, 'f', @C, 'x', @E); SELECT last_insert_rowid() AS Id", itemId, files[i], files[i + 1], extention).Rows[0]["Id"];
                string path = Io.FileStore.FilePath(fileId, Store, extention, true);

                if (level == null)
                    File.WriteAllText(path, "source");
                else
                    using (Bitmap bitmap = new Bitmap(20, 20, PixelFormat.Format24bppRgb))
                    using (Graphics graphics = Graphics.FromImage(bitmap))
                    {
                        // The level must be 0 to 255; Color.FromArgb throws outside that range.
                        graphics.Clear(Color.FromArgb(level.Value, level.Value, level.Value));
                        bitmap.Save(path, ImageFormat.Png);
                    }
            }

            return itemId;
        }

        public static int Count(string sql, params object[] values)
        {
            // Convert copes with SQLite returning COUNT as a 64-bit integer.
            return Convert.ToInt32(Database.Select(sql, values).Rows[0][0]);
        }

        public static byte[] Indexes(string png)
        {
            // The tests read index 0 as the top left pixel, and y x width + x for other pixels.
            using (Bitmap bitmap = new Bitmap(png))
                return Drawing.Bitmaps.ReadBitmapData(bitmap, PixelFormat.Format8bppIndexed);
        }
    }

    /// <summary>
    /// Makes received files: uncompressed XRIT segments, GRIB messages and HRPT frames.
    /// </summary>
    public static class Make
    {
        /// <summary>
        /// The spectral channel id written into header 128. A channel not listed here makes Segment
        /// throw KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<string, byte> ChannelIds = new Dictionary<string, byte> { { "VIS006", 1 }, { "WV_062", 5 }, { "IR_108", 9 }, { "HRV", 12 } };

        /// <summary>
        /// e.g. H-000-MSG4__-MSG4________-IR_108___-000001___-202612101200-C_
        /// </summary>
        public static string Name(string kind, string satellite, string product, string channel, string sequence, DateTime time)
        {
            // Fields are padded with underscores to widths 6, 12, 9 and 9, so an empty field
            // becomes all underscores. Any name built here is 61 characters long.
            return kind + "-000-" + satellite.PadRight(6, '_') + "-" + product.PadRight(12, '_') + "-" + channel.PadRight(9, '_') + "-" + sequence.PadRight(9, '_') + "-" + time.ToString("yyyyMMddHHmm") + "-C_";
        }

        /// <summary>
        /// Big-endian fields: byte, ushort, int or string.
        /// </summary>
        public static byte[] Header(byte type, params object[] fields)
        {
            List<byte> body = new List<byte>();
            foreach (object field in fields)
            {
                // A byte takes one byte, a ushort two and an int four. Any other value is cast to
                // string and written as ASCII, so another type throws InvalidCastException.
                if (field is byte) body.Add((byte)field);
                else if (field is ushort) body.AddRange(Big((ushort)field, 2));
                else if (field is int) body.AddRange(Big((uint)(int)field, 4));
                else body.AddRange(Encoding.ASCII.GetBytes((string)field));
            }
            List<byte> header = new List<byte> { type };
            // The record length counts the type byte and the two length bytes as well. For
            // example, Header(4, name) with a 61-character name gives 64.
            header.AddRange(Big((uint)body.Count + 3, 2));
            header.AddRange(body);
            return header.ToArray();
        }

        public static byte[] Xrit(byte fileType, byte[] data, long dataBits, params byte[][] headers)
        {
            // Primary header: type 0, length 16 in two bytes, then the file type.
            List<byte> file = new List<byte> { 0, 0, 16, fileType };
            // The total header length starts at the 16-byte primary header.
            int total = 16;
            foreach (byte[] header in headers) total += header.Length;
            file.AddRange(Big((uint)total, 4));
            // The 64-bit data length in bits is written as its high and low 32-bit halves.
            file.AddRange(Big((uint)(dataBits >> 32), 4));
            file.AddRange(Big((uint)dataBits, 4));
            foreach (byte[] header in headers) file.AddRange(header);
            file.AddRange(data);
            return file.ToArray();
        }

        public static byte[] Pack10(int[] values)
        {
            // Rounds up to whole bytes: 8 values take 80 bits = 10 bytes, and 3 values take 30
            // bits = 4 bytes.
            byte[] data = new byte[(values.Length * 10 + 7) / 8];
            for (int i = 0; i < values.Length; i++)
                for (int b = 0; b < 10; b++)
                    if ((values[i] >> (9 - b) & 1) != 0)
                    {
                        // Bit b = 0 is the value's most significant bit. It lands at bit i x 10 +
                        // b, counted from the top bit of byte 0.
                        int bit = i * 10 + b;
                        data[bit / 8] |= (byte)(0x80 >> (bit % 8));
                    }
            return data;
        }

        /// <summary>
        /// Segment k of n of a 16 x 4 10-bit channel; sample (x, y) is 100 k + 10 y + x. The
        /// navigation puts segment 1 at the south end.
        /// </summary>
        public static void Segment(string folder, string satellite, string product, string channel, int k, int n, DateTime time)
        {
            // 16 columns x 4 lines.
            int[] values = new int[64];
            for (int i = 0; i < values.Length; i++)
                values[i] = 100 * k + 10 * (i / 16) + i % 16;

            string name = Name("H", satellite, product, channel, k.ToString("000000"), time);
            // 64 samples x 10 bits gives 640 data bits. The last navigation field is 2n - 4(k -
            // 1). With n = 4, that is 8 for k = 1 and -4 for k = 4.
            File.WriteAllBytes(Path.Combine(folder, name), Xrit(0, Pack10(values), 640,
                Header(1, (byte)10, (ushort)16, (ushort)4, (byte)0),
                Header(2, "GEOS(+000.0)".PadRight(32), -13642337, -13642337, 8, 2 * n - (k - 1) * 4),
                Header(4, name),
                Header(128, (ushort)324, ChannelIds[channel], (ushort)k, (ushort)1, (ushort)n, (byte)0)));
        }

        public static void Epilogue(string folder, string satellite, string product, DateTime time)
        {
            // The sequence field is EPI and the file type 129, the same code the IsComplete test
            // treats as an epilogue.
            string name = Name("H", satellite, product, "", "EPI", time);
            File.WriteAllBytes(Path.Combine(folder, name), Xrit(129, new byte[] { 1, 2 }, 16, Header(4, name)));
        }

        /// <summary>
        /// A GRIB edition 2 message with the given data section bytes.
        /// </summary>
        public static byte[] Grib(byte[] data)
        {
            List<byte> body = new List<byte>();
            // Each section is a 4-byte length, a section number and its body. Section 1 is 4 + 1 +
            // 16 = 21 bytes; sections 3 and 4 are 14 and 9.
            body.AddRange(Big(21, 4)); body.Add(1); body.AddRange(new byte[16]);
            body.AddRange(Big(14, 4)); body.Add(3); body.AddRange(new byte[9]);
            body.AddRange(Big(9, 4)); body.Add(4); body.AddRange(new byte[4]);
            // Section 5 gives the number of values as four per data byte, since each byte holds
            // four 2-bit values.
            body.AddRange(Big(11, 4)); body.Add(5); body.AddRange(Big((uint)data.Length * 4, 4)); body.AddRange(new byte[2]);
            // Bitmap indicator 255 means no bitmap section follows.
            body.AddRange(Big(6, 4)); body.Add(6); body.Add(255);
            body.AddRange(Big((uint)data.Length + 5, 4)); body.Add(7); body.AddRange(data);
            body.AddRange(Encoding.ASCII.GetBytes("7777"));

            // The indicator section: GRIB, two reserved bytes, discipline 3, edition 2, then an
            // 8-byte total length whose high four bytes are zero.
            List<byte> message = new List<byte>(Encoding.ASCII.GetBytes("GRIB")) { 0, 0, 3, 2, 0, 0, 0, 0 };
            // The total adds the 16-byte indicator section to the body. For 3 data bytes the body
            // is 21 + 14 + 9 + 11 + 6 + 8 + 4 = 73, so the total is 89.
            message.AddRange(Big((uint)(16 + body.Count), 4));
            message.AddRange(body);
            return message.ToArray();
        }

        /// <summary>
        /// HRPT frames of 22180 bytes; channel c (0 to 4) of sample x holds 200 c + x % 100.
        /// </summary>
        public static void Hrpt(string folder, string satellite, DateTime time, double frames)
        {
            // 2048 samples x 5 channels x 2 bytes take 20480 bytes from byte 1500, well within the
            // 22180-byte frame.
            byte[] frame = new byte[22180];
            for (int x = 0; x < 2048; x++)
                for (int c = 0; c < 5; c++)
                {
                    // A 10-bit value in a big-endian 16-bit word at word 750 + 5x + c. For
                    // example, x = 10, c = 3 is word 803, value 610.
                    int value = 200 * c + x % 100, o = (750 + c + x * 5) * 2;
                    frame[o] = (byte)(value >> 8);
                    frame[o + 1] = (byte)value;
                }

            using (FileStream file = File.Create(Path.Combine(folder, "avhrr_" + time.ToString("yyyyMMdd_HHmmss") + "_" + satellite + ".hrp")))
            {
                // The whole frames come first. The fractional part then writes a partial frame:
                // 1.5 gives 11090 extra bytes, and a whole number writes nothing more.
                for (int f = 0; f < (int)frames; f++)
                    file.Write(frame, 0, frame.Length);
                file.Write(frame, 0, (int)(frame.Length * (frames % 1)));
            }
        }

        /// <summary>
        /// Writes the low count bytes of value, most significant first. Any higher bits are
        /// dropped.
        /// </summary>
        private static byte[] Big(uint value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = (byte)(value >> (8 * (count - 1 - i)));
            return bytes;
        }
    }
}
