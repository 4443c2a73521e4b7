/*
 * Parses a GRIB edition 2 message from memory or a file, reading sections in the order the format
 * defines and checking each section number and the message's total length. Section 0 and section 1
 * are read into their own objects; optional section 2 and section 3 are skipped. A few counts and
 * template numbers are kept from sections 4 and 5, section 6 is read past, and the section 7
 * payload is kept whole in Data for callers such as CLM. Any mismatch throws ApplicationException.
 */
using System;
using System.IO;
using System.Text;

using Dorranor.Io;

namespace Dorranor.MetSat
{
    public class GRIB
    {
        /// <summary>
        /// The one string field, Grib, is read as 4 characters, the "GRIB" marker.
        /// </summary>
        private int[] IndicatorSection_StringLengths = new int[] { 4 };

        public IndicatorSection IndicatorSection;
        public IdentificationSection IdentificationSection;
        public UInt32 NumberOfDataPoints;
        public UInt16 NumberOfCoordinateValues;
        public UInt16 ProductDefinitionTemplateNumber;
        public UInt16 DataRepresentationTemplateNumber;

        public byte[] Data;

        /// <summary>
        /// Passed to every BinaryIO read; GRIB stores its numbers big-endian.
        /// </summary>
        private bool Endian = true;

        public GRIB(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                Load(ms);
            }
        }

        public GRIB(String filename)
        {
            using (FileStream fileStream = new FileStream(filename, FileMode.Open))
            {
                Load(fileStream);
            }
        }

        /// <summary>
        /// Load disposes its BinaryReader, which closes the stream passed in here as well.
        /// </summary>
        public GRIB(FileStream stream)
        {
            Load(stream);
        }

        public void Load(Stream stream)
        {
            byte[] section;

            using (BinaryReader reader = new BinaryReader(stream))
            {
                IndicatorSection = new IndicatorSection();
                BinaryIO.ReadBinary(reader, IndicatorSection, Endian, IndicatorSection_StringLengths);

                if (IndicatorSection.Grib != "GRIB") throw new ApplicationException("Not a GRIB");

                // Totallength must equal the whole stream, so the message cannot share a stream
                // with other data.
                if ((Int64)IndicatorSection.Totallength != stream.Length) throw new ApplicationException("GRIB Bad File length, header:" +
                    IndicatorSection.Totallength.ToString() + ", stream:" + stream.Length.ToString());

                IdentificationSection = new IdentificationSection();
                BinaryIO.ReadBinary(reader, IdentificationSection, Endian);

                // After this check, whatever follows the 21 fixed bytes of section 1 is skipped.
                if (IdentificationSection.SectionNumber != 1) throw new ApplicationException("Not GRIB Identification Section");

                // Read remaining
                reader.ReadBytes((Int32)IdentificationSection.SectionLength - 21);

                UInt32 gridDescLength;

                // Skip local user 2
                gridDescLength = BinaryIO.ReadUInt32(reader, Endian);
                Byte sectionNumber = reader.ReadByte();

                // Section 2, local use, is optional; when present it is skipped and the next
                // header is read, which must then be section 3.
                if (sectionNumber == 2)
                {
                    reader.ReadBytes((Int32)gridDescLength - 5);

                    gridDescLength = BinaryIO.ReadUInt32(reader, Endian);
                    sectionNumber = reader.ReadByte();
                }

                if (sectionNumber != 3) throw new ApplicationException("Not GRIB Grid Definition Section");

                // Section lengths include the 5-byte header already consumed, hence the - 5.
                reader.ReadBytes((Int32)gridDescLength - 5);


                //
                // Product Definition
                //
                section = ReadSection(reader, 4, "Product Definition");

                // Offsets equal the format's octet number minus one, because ReadSection keeps the
                // header positions: octets 6–7 are read at index 5.
                NumberOfCoordinateValues = BinaryIO.ReadUInt16(section, 5, Endian);
                ProductDefinitionTemplateNumber = BinaryIO.ReadUInt16(section, 7, Endian);

                //
                // Data Representation
                //
                section = ReadSection(reader, 5, "Data Representation");

                // Octets 6–9 hold the data point count, and octets 10–11 the template number.
                NumberOfDataPoints = BinaryIO.ReadUInt32(section, 5, Endian);
                DataRepresentationTemplateNumber = BinaryIO.ReadUInt16(section, 9, Endian);

                // Bit-Map
                section = ReadSection(reader, 6, "Bit-Map");

                UInt32 dataSectionLength = BinaryIO.ReadUInt32(reader, Endian);
                Byte dataSectionNumber = reader.ReadByte();

                if (dataSectionNumber != 7) throw new ApplicationException("Not GRIB Data Section");

                // Data is the section 7 payload after its 5-byte header, left packed for the
                // caller.
                Data = reader.ReadBytes((Int32)dataSectionLength - 5);

                // End
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "7777") throw new ApplicationException("GRIB Bad End");

                // This final check requires the 7777 marker to end exactly at the declared total
                // length.
                if ((Int64)IndicatorSection.Totallength != stream.Position) throw new ApplicationException("GRIB Unexpected data on End");
            }
        }

        /// <summary>
        /// Reads a section's 5-byte header, checks its number and returns a buffer of the full
        /// declared length with the body from index 5 onward. The first five bytes stay zero, so
        /// body offsets line up with the format's octet numbers.
        /// </summary>
        private byte[] ReadSection(BinaryReader reader, byte sectionNumber, String sectionName)
        {
            UInt32 sectionLength = BinaryIO.ReadUInt32(reader, Endian);

            if (reader.ReadByte() != sectionNumber) throw new ApplicationException("Not GRIB " + sectionName + " Section");

            byte[] data = new byte[sectionLength];

            reader.Read(data, 5, (Int32)sectionLength - 5);

            return data;
        }
    }
}
