// Stand-in for the outside program xrit2pic, which no package registry serves. It does only what
// Dorranor.Io.Xrit2Pic asks of it, with the arguments it passes: OPTIONS -o OUTFOLDER FILE...
//   -avhrr               joins the raw AVHRR files, in the order given, into one file.
//   -compose [-hrvlum]   stacks the uncompressed XRIT image segments of one channel (HRV with
//                        -hrvlum, else the first channel by name) into one 8-bit binary PGM (P5),
//                        north up; 10-bit samples lose their two low bits.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Xrit2PicStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            List<string> options = new List<string>();
            List<string> files = new List<string>();
            string outFolder = null;

            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-o") outFolder = args[++i];
                else if (args[i].StartsWith("-")) options.Add(args[i]);
                else files.Add(args[i]);
            }

            if (outFolder == null || files.Count == 0)
            {
                Console.Error.WriteLine("usage: xrit2pic (-avhrr | -compose [-hrvlum]) -o OUTFOLDER FILE...");
                return 2;
            }

            if (options.Contains("-avhrr"))
                JoinAvhrr(files, outFolder);
            else if (options.Contains("-compose"))
                Compose(files, outFolder, options.Contains("-hrvlum"));
            else
            {
                Console.Error.WriteLine("xrit2pic: no mode given");
                return 2;
            }

            return 0;
        }

        private static void JoinAvhrr(List<string> files, string outFolder)
        {
            string target = Path.Combine(outFolder, Path.GetFileNameWithoutExtension(files[0]) + ".rah");

            using (FileStream output = File.Create(target))
            {
                foreach (string file in files)
                {
                    using (FileStream input = File.OpenRead(file))
                        input.CopyTo(output);
                }
            }
        }

        private class Segment
        {
            public string Channel;
            public int Number;
            public int Bits, Columns, Lines;
            public byte[] Data;
        }

        private static void Compose(List<string> files, string outFolder, bool hrv)
        {
            List<Segment> segments = files.Select(Read).Where(s => s != null).ToList();
            if (segments.Count == 0)
                throw new ApplicationException("xrit2pic: no image segments");

            List<string> channels = segments.Select(s => s.Channel).Distinct().OrderBy(c => c, StringComparer.Ordinal).ToList();
            string channel = hrv && channels.Contains("HRV") ? "HRV" : channels[0];
            segments = segments.Where(s => s.Channel == channel).OrderBy(s => s.Number).ToList();

            int columns = segments[0].Columns;
            int lines = segments.Sum(s => s.Lines);
            byte[] pixels = new byte[columns * lines];

            // Segment 1 is the south end, and each line runs east to west: turned half round.
            int line = lines - 1;
            foreach (Segment segment in segments)
            {
                for (int y = 0; y < segment.Lines; y++, line--)
                {
                    for (int x = 0; x < columns; x++)
                        pixels[line * columns + (columns - 1 - x)] = Sample(segment, y * columns + x);
                }
            }

            string target = Path.Combine(outFolder, channel + ".pgm");
            using (FileStream output = File.Create(target))
            {
                byte[] header = Encoding.ASCII.GetBytes("P5\n" + columns + " " + lines + "\n255\n");
                output.Write(header, 0, header.Length);
                output.Write(pixels, 0, pixels.Length);
            }
        }

        private static byte Sample(Segment segment, int index)
        {
            if (segment.Bits == 8)
                return segment.Data[index];

            // Packed big-endian samples of Bits bits each.
            long bit = (long)index * segment.Bits;
            int value = 0;
            for (int b = 0; b < segment.Bits; b++, bit++)
                value = (value << 1) | ((segment.Data[bit / 8] >> (7 - (int)(bit % 8))) & 1);

            return (byte)(value >> (segment.Bits - 8));
        }

        /// <summary>
        /// An uncompressed image segment: primary header, then headers of type 1 (image structure)
        /// and 128 (segment identification) among others, then the data. Other files give null.
        /// </summary>
        private static Segment Read(string file)
        {
            byte[] data = File.ReadAllBytes(file);
            if (data.Length < 16 || data[0] != 0 || data[3] != 0)
                return null;

            long totalHeader = Big(data, 4, 4);
            long dataBits = Big(data, 8, 8);

            Segment segment = new Segment();
            for (int at = 16; at < totalHeader;)
            {
                int type = data[at];
                int length = (int)Big(data, at + 1, 2);

                if (type == 1)
                {
                    segment.Bits = data[at + 3];
                    segment.Columns = (int)Big(data, at + 4, 2);
                    segment.Lines = (int)Big(data, at + 6, 2);
                }
                else if (type == 128)
                {
                    segment.Channel = ChannelName(data[at + 5]);
                    segment.Number = (int)Big(data, at + 6, 2);
                }

                at += length;
            }

            if (segment.Columns == 0 || segment.Channel == null)
                return null;

            segment.Data = new byte[(dataBits + 7) / 8];
            Array.Copy(data, totalHeader, segment.Data, 0, segment.Data.Length);
            return segment;
        }

        private static string ChannelName(int id)
        {
            string[] names = { "VIS006", "VIS008", "IR_016", "IR_039", "WV_062", "WV_073", "IR_087", "IR_097", "IR_108", "IR_120", "IR_134", "HRV" };
            return id >= 1 && id <= names.Length ? names[id - 1] : "CH" + id.ToString("00");
        }

        private static long Big(byte[] data, int offset, int count)
        {
            long value = 0;
            for (int i = 0; i < count; i++)
                value = (value << 8) | data[offset + i];
            return value;
        }
    }
}
