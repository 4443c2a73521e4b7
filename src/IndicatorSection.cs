/*
 * Holds GRIB section 0: the 4-character marker, reserved bytes, discipline, edition and total
 * message length.
 */
using System;

using Dorranor.Io;

namespace Dorranor.MetSat
{
    public class IndicatorSection
    {
        public string Grib;
        public UInt16 Reserved;
        public byte Discipline;
        public byte EditionNumber;
        public UInt64 Totallength;
    }
}
