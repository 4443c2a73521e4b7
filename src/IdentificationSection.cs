/*
 * Holds GRIB section 1 fields in their byte order; their sizes add up to 21 bytes, and GRIB.Load
 * skips any bytes the declared section length adds beyond that.
 */
using System;

using Dorranor.Io;

namespace Dorranor.MetSat
{
    public class IdentificationSection
    {
        public uint SectionLength;
        public byte SectionNumber;
        public UInt16 GeneratingCentre;
        public UInt16 GeneratingSubCentre;
        public byte MasterTablesVersion;
        public byte LocalTablesVersion;
        public byte SignificanceOfReference;
        public UInt16 Year;
        public byte Month;
        public byte Day;
        public byte Hour;
        public byte Minute;
        public byte Second;
        public byte ProductionStatus;
        public byte DataType;
    }
}
