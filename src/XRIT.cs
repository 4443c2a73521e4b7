using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using Dorranor.Io;
using Dorranor.Data;
using Dorranor.Drawing;
using Dorranor.MetSat;
using Dorranor;

namespace Dorranor.MetSat
{
	public class XRIT
	{
		#region Binary Definitions

		// Image Navigation Record Strings
		public static int[] ImageNavigationRecord_StringLengths = new int[] { 32 };

		/// <summary>
		/// Reads a 32-byte string plus four ints, 48 bytes, so the stored header length must be 51.
		/// </summary>
		public class ImageNavigationRecord
		{
			public string ProjectionName;
			public int ColumnScalingFactor;
			public int LineScalingFactor;
			public int ColumnOffset;
			public int LineOffset;
			public ImageNavigationRecord() { }
		}



		// Annotation Strings
		public static int[] AnnotationRecord_StringLengths = new int[]
			{
				1, // XRITchannelID
				1, // Field Separator
				3, // DisseminationID
				1, // Field Separator
				6, // DisseminatingSC
				1, // Field Separator
				12, // ProductID1
				1, // Field Separator
				9, // ProductID2
				1, // Field Separator
				9, // ProductID3
				1, // Field Separator
				12, // ProductID4
				1, // Field Separator
				2  // Flags
			}; // 61

		/// <summary>
		/// The string lengths add up to 61 bytes, so the stored header length must be 64.
		/// </summary>
		public class AnnotationRecord
		{
			public string XRITchannelID;
			public string FieldSeparator0;
			public string DisseminationID;
			public string FieldSeparator1;
			public string DisseminatingSC;
			public string FieldSeparator2;
			public string ProductID1;
			public string FieldSeparator3;
			public string ProductID2;
			public string FieldSeparator4;
			public string ProductID3;
			public string FieldSeparator5;
			public string ProductID4;
			public string FieldSeparator6;
			public string Flags;
			public AnnotationRecord() { }
		}


		/// <summary>
		/// Reads 1+2+4 = 7 bytes, so the stored header length must be 10.
		/// </summary>
		public class TimeStampRecord
		{
			public byte CDS_P_Field;
			public ushort CDS_T_Field_Days;
			public uint CDS_T_Field_Milliseconds;
			public TimeStampRecord() { }
		}



		/// <summary>
		/// Field types set the bytes read: 1+2+2+1 = 6, so the stored header length must be 9
		/// including the 3-byte prefix.
		/// </summary>
		public class ImageStructureRecord
		{
			public byte BitsPerPixel;
			public ushort Columns;
			public ushort Lines;
			public byte Compression;
			public ImageStructureRecord() { }
		}

		/// <summary>
		/// Reads 2+1+2+2+2+1 = 10 bytes, so the stored header length must be 13.
		/// </summary>
		public class SegmentIdentificationRecord
		{
			public ushort GP_SC_ID;
			public byte Spectral_Channel_ID;
			public ushort Segm_Seq_No;
			public ushort Planned_Start_Segm_Seq_No;
			public ushort Planned_End_Segm_Seq_No;
			public byte Representation;
			public SegmentIdentificationRecord() { }
		}


		#endregion

		#region Data Classes


		// Static

		private static bool Endian = true; // XRIT First byte MSB

		/// <summary>
		/// Each bitmap is 8-bit indexed with one byte per pixel, which Draw relies on when it
		/// writes values as palette indexes.
		/// </summary>
		private static PixelFormat DefaultPixelFormat = PixelFormat.Format8bppIndexed;

		private static DataItems DataItems = new DataItems();

		#endregion

		#region Embedded Data Table

		private static string[] fileTypesLookupData = new string[]{
				"0\t\tImage Data",
				"1\t\tGTS Message",
				"2\t\tAlphanumeric Text",
				"128\tRepeat Cycle Prologue",
				"129\tRepeat Cycle Epilogue"
			};

		/// <summary>
		/// Codes match the cases in LoadFile. 129 has no case there and is skipped.
		/// </summary>
		private static string[] headerTypesLookupData = new string[]{
				"1\t\tImage Structure",
				"2\t\tImage Navigation",
				"4\t\tAnnotation",
				"5\t\tTime Stamp",
				"128\tImage Segment Identification",
				"129\tImage Segment Line Quality"
			};

		/// <summary>
		/// The second row gives column types. Rows.Find with two values in OutputChannelBitmaps
		/// relies on DataProductId and Channel forming the key. Brightness is the pixel multiplier
		/// passed to Draw, and 0 asks for a histogram-derived scale.
		/// </summary>
		private static DataTable ChannelVaribles = TextTable.ReadText(new string[]{
			"DataProductId\t\t\t\t\tChannel\tPalette\t\t\t\tBrightness",
			"String*\t\t\t\t\t\tString*\tString\t\t\t\tDouble",
			"EO_EUM_DAT_MSG_LRSEVIRI\t\tIR_016\tBlue-Green-2White\t1.9",
			"EO_EUM_DAT_MSG_LRSEVIRI\t\tIR_039\tBlackRedYellowWhite\t1.9",
			"EO_EUM_DAT_MSG_LRSEVIRI\t\tIR_108\tBlackRedYellowWhite\t1.6",
			"EO_EUM_DAT_MSG_LRSEVIRI\t\tVIS006\tBlue-Green-2White\t1.4",
			"EO_EUM_DAT_MSG_LRSEVIRI\t\tWV_062\tBlueCyan\t\t\t1.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tHRV\t\tBlue-Green-4White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_016\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_039\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_087\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_097\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_108\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_120\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tIR_134\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tVIS006\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tVIS008\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tWV_062\tBlueCyan\t\t\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI\t\tWV_073\tGreenYellow\t\t\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tHRV\t\tBlue-Green-4White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_016\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_039\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_087\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_097\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_108\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_120\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tIR_134\tBlackRedYellowWhite\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tVIS006\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tVIS008\tBlue-Green-2White\t0.4",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tWV_062\tBlueCyan\t\t\t0.3",
			"EO_EUM_DAT_MSG_HRSEVIRI-IODC\tWV_073\tGreenYellow\t\t\t0.4",
		});

		#endregion

		#region Garbage
		public class XritFile
		{
			public PrimaryHeaderRecord Header;
			public ImageStructureRecord Structure;
			public ImageNavigationRecord Navigation;
			public AnnotationRecord Annotation;
			public TimeStampRecord TimeStamp;
			public SegmentIdentificationRecord SegmentIdentification;
			public byte[] Data;
			public byte[] HeaderTypes;
		}

		/// <summary>
		/// The primary header reads 1+2+1+4+8 = 16 bytes. TotalHeaderLength includes it, so the
		/// secondary headers get TotalHeaderLength minus the bytes already read.
		/// </summary>
		public class PrimaryHeaderRecord
		{
			public byte HeaderType;
			public ushort HeaderRecordLength;
			public byte FileTypeCode;
			public uint TotalHeaderLength;
			public ulong DataFieldLength;
			public PrimaryHeaderRecord() { }
		}
		#endregion

		#region Report
		/// <summary>
		/// Loads every file's headers and logs each group as Run does, but writes no data item and
		/// deletes no files. An incomplete last group is still included in the report.
		/// </summary>
		public static void Report(string directory)
		{
			// Document file names in use
			string[] headers = new string[]{
				"CId\t\t\t0\t\t1",
				"DId\t\t\t2\t\t3",
				"DSCId\t\t\t6\t\t6",
				"ProductID1\t\t13\t\t12",
				"ProductID2\t\t26\t\t9",
				"ProductID3\t\t36\t\t9",
				"ProductID4\t\t46\t\t12",
				"ext\t\t\t58\t\t3"
			};

			// Get XRIT files and Load filename info into data table
			string[] xritFilenames = Directory.GetFiles(directory);
			DataTable filenameTable = Process.LoadFilenameInfo(headers, xritFilenames);



			// Add columns for loaded file headers and decoded filename items
			filenameTable.Columns.Add("SatIntDesId", typeof(string));
			filenameTable.Columns.Add("SensingTime", typeof(DateTime));
			filenameTable.Columns.Add("Channel", typeof(string));
			filenameTable.Columns.Add("Sequence", typeof(string));
			filenameTable.Columns.Add("Group", typeof(string));
			filenameTable.Columns.Add("FileTypeCode", typeof(byte));
			filenameTable.Columns.Add("DataFieldLength", typeof(ulong));
			filenameTable.Columns.Add("GP_SC_ID", typeof(ushort));
			filenameTable.Columns.Add("Spectral_Channel_ID", typeof(byte));
			filenameTable.Columns.Add("Segm_Seq_No", typeof(ushort));
			filenameTable.Columns.Add("Planned_Start_Segm_Seq_No", typeof(ushort));
			filenameTable.Columns.Add("Planned_End_Segm_Seq_No", typeof(ushort));
			filenameTable.Columns.Add("NavigationColumnOffset", typeof(int));
			filenameTable.Columns.Add("NavigationLineOffset", typeof(int));
			filenameTable.Columns.Add("StructureBitsPerPixel", typeof(byte));
			filenameTable.Columns.Add("StructureColumns", typeof(ushort));
			filenameTable.Columns.Add("StructureLines", typeof(ushort));
			filenameTable.Columns.Add("HeaderTypes", typeof(string));



			// Loop table rows to decode and load filename info and group
			List<string> groupNames = new List<string>();

			foreach (DataRow row in filenameTable.Rows)
			{
				// Name
				string satIntDesId = (string)row["ProductID1"];
				// Some time it was missing being only 7 characters long
				if (satIntDesId.StartsWith("MPEF_"))
					satIntDesId = (string)row["DSCId"];
				// Time
				string timestamp = (string)row["ProductID4"];
				// "202102260000"
				string groupName = satIntDesId + "-" + timestamp;

				row["SatIntDesId"] = satIntDesId;
				row["SensingTime"] = DateTime.ParseExact(timestamp, "yyyyMMddHHmm", null);
				row["Channel"] = ((string)row["ProductID2"]).Trim('_'); // "_______", "______1"
				row["Sequence"] = ((string)row["ProductID3"]).Trim('_'); // "_______", "______1"
				row["Group"] = groupName;

				if (groupNames.Contains(groupName) == false)
					groupNames.Add(groupName);
			}
			// Sort group names
			groupNames.Sort();



			// Another new table and loop for Group
			List<DataTable> Groups = new List<DataTable>();

			for (int groupNameIdx = 0; groupNameIdx < groupNames.Count; groupNameIdx++)
			{
				string groupName = groupNames[groupNameIdx];

				// New table for this group, same columns as main input table
				DataTable groupTable = filenameTable.Clone();

				// Iterate rows of main table with filter on the group
				foreach (DataRow inputRow in filenameTable.Select("Group = '" + groupName.Replace("'", "''") + "'", "Channel, Sequence"))
				{

					// Import Row
					groupTable.ImportRow(inputRow);
				}

				// Add group table to the output list
				Groups.Add(groupTable);

				// Loop the group table adding header and filename info
				foreach (DataRow row in groupTable.Rows)
				{
					XritFile xritFile = LoadFile((string)row["Filename"]);

					// Header info
					row["FileTypeCode"] = xritFile.Header.FileTypeCode;
					row["DataFieldLength"] = xritFile.Header.DataFieldLength;



					// These may not be present
					if (xritFile.SegmentIdentification != null)
					{
						row["GP_SC_ID"] = xritFile.SegmentIdentification.GP_SC_ID;
						row["Spectral_Channel_ID"] = xritFile.SegmentIdentification.Spectral_Channel_ID;
						row["Segm_Seq_No"] = xritFile.SegmentIdentification.Segm_Seq_No;
						row["Planned_Start_Segm_Seq_No"] = xritFile.SegmentIdentification.Planned_Start_Segm_Seq_No;
						row["Planned_End_Segm_Seq_No"] = xritFile.SegmentIdentification.Planned_End_Segm_Seq_No;
					}

					if (xritFile.Navigation != null)
					{
						row["NavigationColumnOffset"] = xritFile.Navigation.ColumnOffset;
						row["NavigationLineOffset"] = xritFile.Navigation.LineOffset;
					}

					if (xritFile.Structure != null)
					{
						row["StructureBitsPerPixel"] = xritFile.Structure.BitsPerPixel;
						row["StructureColumns"] = xritFile.Structure.Columns;
						row["StructureLines"] = xritFile.Structure.Lines;
					}

					// Make comma seprated string of file headers
					StringBuilder headerTypesStringBuilder = new StringBuilder();

					foreach (byte value in xritFile.HeaderTypes)
					{
						if (headerTypesStringBuilder.Length > 0)
							headerTypesStringBuilder.Append(", ");
						headerTypesStringBuilder.Append(value);
					}

					row["HeaderTypes"] = headerTypesStringBuilder.ToString();
				}

				bool isComplete = IsComplete(groupTable);

				// Get the last group bevore outputting the report
				if (isComplete == false && groupNameIdx == groupNames.Count - 1)
					Log.Warning("XRIT Last Group Incomplete skipping: " + groupName);
				else
					Log.Info("Complete " + groupName + " " + isComplete.ToString());
			}

			Log.Report("Report", new object[] { groupNames.ToArray(), Groups.ToArray() });
		}
		#endregion

		#region Run

		/// <summary>
		/// A group is complete when it has exactly one file of type 129. Without one, it is
		/// complete when every channel seen in segment headers has as many rows as its planned
		/// range: start 1 and end 8 need 8 rows. Rows without segment identification are ignored,
		/// and a group with no such rows at all is incomplete.
		/// </summary>
		public static bool IsComplete(DataTable groupTable)
		{
			// Full Image Set
			DataRow[] rows = groupTable.Select("FileTypeCode = 129");
			if (rows.Length == 1)
				return true;
			// More than one 129 file is an error, not a complete group.
			if (rows.Length > 1)
				throw new ApplicationException("XRIT IsComplete Group table has more than one EPI(129)");

			// Do not have EPI, see if all channels complete

			List<int> uniqueChannels = new List<int>();

			// Get unique Spectral_Channel_ID
			foreach (DataRow row in groupTable.Rows)
			{
				if (row.IsNull("Spectral_Channel_ID") == false)
				{
					int spectraChannelId = (byte)row["Spectral_Channel_ID"];

					if (uniqueChannels.Contains(spectraChannelId) == false)
						uniqueChannels.Add(spectraChannelId);
				}
			}

			if (uniqueChannels.Count == 0)
				return false;

			// Loop the channels and see if all are complete
			foreach (int spectraChannelId in uniqueChannels)
			{
				rows = groupTable.Select("Spectral_Channel_ID = " + spectraChannelId.ToString());
				// The planned range comes from each channel's first row only. Because rows are
				// counted, a repeated segment counts twice.
				int plannedStartSegmSeqNo = (ushort)rows[0]["Planned_Start_Segm_Seq_No"];
				int plannedEndSegmSeqNo = (ushort)rows[0]["Planned_End_Segm_Seq_No"];

				if (rows.Length != plannedEndSegmSeqNo - plannedStartSegmSeqNo + 1)
					return false;
			}


			return true;
		}

		public static void Run(string directory)
		{
			// Get date product id from directory
			string dataProductId = Path.GetFileName(directory).ToUpper();

			// The CLM and CLM-IODC directories (upper-cased) go through LoadGribGroup; all others
			// are drawn as channel images.
			bool gridded = false;
			if (dataProductId == "EO_EUM_DAT_MSG_CLM")
				gridded = true;
			if (dataProductId == "EO_EUM_DAT_MSG_CLM-IODC")
				gridded = true;

			// Document file names in use
			string[] headers = new string[]{
				"CId\t\t\t0\t\t1",
				"DId\t\t\t2\t\t3",
				"DSCId\t\t\t6\t\t6",
				"ProductID1\t\t13\t\t12",
				"ProductID2\t\t26\t\t9",
				"ProductID3\t\t36\t\t9",
				"ProductID4\t\t46\t\t12",
				"ext\t\t\t58\t\t3"
			};

			// Get XRIT files and Load filename info into data table
			string[] xritFilenames = Directory.GetFiles(directory);
			// The numbers in headers match running offsets of AnnotationRecord_StringLengths:
			// DSCId at 1+1+3+1 = 6, ProductID1 at 6+6+1 = 13, and ext at 46+12 = 58.
			DataTable filenameTable = Process.LoadFilenameInfo(headers, xritFilenames);





			// Add columns for loaded file headers and decoded filename items
			filenameTable.Columns.Add("SatIntDesId", typeof(string));
			filenameTable.Columns.Add("SensingTime", typeof(DateTime));
			filenameTable.Columns.Add("Channel", typeof(string));
			filenameTable.Columns.Add("Sequence", typeof(string));
			filenameTable.Columns.Add("Group", typeof(string));

			filenameTable.Columns.Add("FileTypeCode", typeof(byte));
			filenameTable.Columns.Add("DataFieldLength", typeof(ulong));

			filenameTable.Columns.Add("GP_SC_ID", typeof(ushort));
			filenameTable.Columns.Add("Spectral_Channel_ID", typeof(byte));
			filenameTable.Columns.Add("Segm_Seq_No", typeof(ushort));
			filenameTable.Columns.Add("Planned_Start_Segm_Seq_No", typeof(ushort));
			filenameTable.Columns.Add("Planned_End_Segm_Seq_No", typeof(ushort));

			filenameTable.Columns.Add("NavigationColumnOffset", typeof(int));
			filenameTable.Columns.Add("NavigationLineOffset", typeof(int));

			filenameTable.Columns.Add("StructureBitsPerPixel", typeof(byte));
			filenameTable.Columns.Add("StructureColumns", typeof(ushort));
			filenameTable.Columns.Add("StructureLines", typeof(ushort));

			filenameTable.Columns.Add("HeaderTypes", typeof(string));



			// Loop table rows to decode and load filename info and group
			List<string> groupNames = new List<string>();

			// The group name joins SatIntDesId and the yyyyMMddHHmm time, so for one satellite id
			// the sorted names run in time order.
			foreach (DataRow row in filenameTable.Rows)
			{
				// Name
				string satIntDesId = (string)row["ProductID1"];
				// Some time it was missing being only 7 characters long
				if (satIntDesId.StartsWith("MPEF_"))
					satIntDesId = (string)row["DSCId"];
				// Time
				string timestamp = (string)row["ProductID4"];
				// "202102260000"
				string groupName = satIntDesId + "-" + timestamp;

				row["SatIntDesId"] = satIntDesId;
				// ProductID4 must be exactly yyyyMMddHHmm. Anything else throws and stops the
				// whole run.
				row["SensingTime"] = DateTime.ParseExact(timestamp, "yyyyMMddHHmm", null);
				row["Channel"] = ((string)row["ProductID2"]).Trim('_'); // "_______", "______1"
				row["Sequence"] = ((string)row["ProductID3"]).Trim('_'); // "_______", "______1"
				row["Group"] = groupName;

				if (groupNames.Contains(groupName) == false)
					groupNames.Add(groupName);
			}
			// Sort group names
			groupNames.Sort();


			DataItems dataItems = new DataItems();


			// Another new table and loop for Group
			for (int groupNameIdx = 0; groupNameIdx < groupNames.Count; groupNameIdx++)
			{
				string groupName = groupNames[groupNameIdx];

				// New table for this group, same columns as main input table
				DataTable groupTable = filenameTable.Clone();

				// Iterate rows of main table with filter on the group
				foreach (DataRow inputRow in filenameTable.Select("Group = '" + groupName.Replace("'", "''") + "'", "Channel, Sequence"))
				{

					// Import Row
					groupTable.ImportRow(inputRow);
				}

				// Load all the xrit files in this group and add to dictionary
				// Store for later reuse
				Dictionary<string, XritFile> xritFiles = new Dictionary<string, XritFile>();

				foreach (DataRow row in groupTable.Rows)
				{
					string filename = (string)row["Filename"];

					XritFile xritFile = LoadFile(filename);

					// Every loaded file goes into the dictionary that LoadGroup and LoadGribGroup
					// index by filename.
					xritFiles.Add(filename, xritFile); // Add now incase row add fails for some reason

					// Header info
					row["FileTypeCode"] = xritFile.Header.FileTypeCode;
					row["DataFieldLength"] = xritFile.Header.DataFieldLength;



					// These may not be present
					if (xritFile.SegmentIdentification != null)
					{
						row["GP_SC_ID"] = xritFile.SegmentIdentification.GP_SC_ID;
						row["Spectral_Channel_ID"] = xritFile.SegmentIdentification.Spectral_Channel_ID;
						row["Segm_Seq_No"] = xritFile.SegmentIdentification.Segm_Seq_No;
						row["Planned_Start_Segm_Seq_No"] = xritFile.SegmentIdentification.Planned_Start_Segm_Seq_No;
						row["Planned_End_Segm_Seq_No"] = xritFile.SegmentIdentification.Planned_End_Segm_Seq_No;
					}

					if (xritFile.Navigation != null)
					{
						row["NavigationColumnOffset"] = xritFile.Navigation.ColumnOffset;
						row["NavigationLineOffset"] = xritFile.Navigation.LineOffset;
					}

					if (xritFile.Structure != null)
					{
						row["StructureBitsPerPixel"] = xritFile.Structure.BitsPerPixel;
						row["StructureColumns"] = xritFile.Structure.Columns;
						row["StructureLines"] = xritFile.Structure.Lines;
					}

					// Make comma seprated string of file headers
					StringBuilder headerTypesStringBuilder = new StringBuilder();

					foreach (byte value in xritFile.HeaderTypes)
					{
						if (headerTypesStringBuilder.Length > 0)
							headerTypesStringBuilder.Append(", ");
						headerTypesStringBuilder.Append(value);
					}

					row["HeaderTypes"] = headerTypesStringBuilder.ToString();
				}

				// Only the last group in sorted order is held back when incomplete, while earlier
				// incomplete groups are loaded as they are. The skipped group's files stay in the
				// directory, because only LoadGroup and LoadGribGroup delete files.
				if (IsComplete(groupTable) == false && groupNameIdx == groupNames.Count - 1)
				{
					Log.Warning("XRIT Group Incomplete skipping: " + dataProductId + " " + directory + ", " + groupName, new object[] { groupTable });
					continue;
				}

				// Do the real work of loading the group into the database
				if (gridded == false)
					LoadGroup(groupTable, dataProductId, dataItems, xritFiles);
				else
					LoadGribGroup(groupTable, dataProductId, dataItems, xritFiles);

				Log.Report(dataProductId + " " + directory + ", " + groupName, new object[] { groupTable });
			}

			Log.Finish(dataProductId + " Finished; Groups:" + groupNames.Count.ToString() + ", Files:" + filenameTable.Rows.Count.ToString());
		}

		/// <summary>
		/// Follows the same flow as LoadGroup, except that the data fields of positive-Sequence
		/// files are joined into one buffer and handed to GRIB and CLM.ProcessGRIB to make a single
		/// image.
		/// </summary>
		private static void LoadGribGroup(DataTable groupTable, string dataProductId, DataItems dataItems, Dictionary<string, XRIT.XritFile> xritFiles)
		{
			List<XritFile> allFiles = new List<XritFile>();
			DataRow dataItemRow = null;
			int allFilesSize = 0;
			List<string> segmentFileNames = new List<string>();

			// Iterate files in group
			foreach (DataRow row in groupTable.Rows)
			{
				string filename = (string)row["Filename"];
				string sequence = (string)row["Sequence"];// "000000001"

				try
				{
					// Only load sequence one as this is a hireso mask item
					int sequenceInt = 0;
					if (sequence.Length > 0 && sequence[0] == '0')
						sequenceInt = int.Parse(sequence);

					if (sequenceInt > 0)
					{
						if (dataItemRow == null)
							dataItemRow = row; // Grab a row for main data

						XritFile xritFile = xritFiles[filename];
						allFiles.Add(xritFile);
						allFilesSize += xritFile.Data.Length;
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Loading File :\t" + filename + "\t" + ex.Message, ex);
				}
				segmentFileNames.Add(filename);
			}

			if (dataItemRow != null)
			{
				Schema.DataItemFilesDataTable dataItemFilesDataTable = new Schema.DataItemFilesDataTable();
				dataItemFilesDataTable.DataItemFileIdColumn.ReadOnly = false;
				dataItemFilesDataTable.DataItemIdColumn.AllowDBNull = true;

				// Main data info
				string satIntDesId = (string)dataItemRow["SatIntDesId"];
				DateTime sensingTime = (DateTime)dataItemRow["SensingTime"];
				string dataItemName = "SatId - SEVIRI - " + Text.TimeStamp(sensingTime);

				using (TempDirectory tempDirectory = new TempDirectory())
				{
					// Copy source XRIT files into output folder
					string sourceArchiveDirectory = dataItemName + "-SourceArchive";
					string sourceArchivePath = tempDirectory + @"\" + sourceArchiveDirectory;
					Directory.CreateDirectory(sourceArchivePath);

					foreach (string sourceFilename in segmentFileNames)
						File.Copy(sourceFilename, sourceArchivePath + @"\" + Path.GetFileName(sourceFilename));

					Schema.DataItemFilesRow fileRow = dataItems.MakeFileRow(dataItemFilesDataTable, "SA", sourceArchiveDirectory + ".7z", "");

					string[] splitFilename = ((string)fileRow["Filename"]).Split('@');
					Archive.Create(splitFilename[0], sourceArchivePath, true);

					// Join the segment data into one GRIB message
					string layer = "CLM";
					string layerName = dataItemName + "-" + layer;

					byte[] allData = new byte[allFilesSize];
					int offset = 0;
					// Data is joined in the group's Channel, Sequence order. Sequence is a
					// zero-padded string, so text order matches numeric order only while all
					// values have the same length.
					foreach (XritFile xritFile in allFiles)
					{
						Buffer.BlockCopy(xritFile.Data, 0, allData, offset, xritFile.Data.Length);
						offset += xritFile.Data.Length;
					}

					try
					{
						GRIB grib = new GRIB(allData);

						fileRow = dataItems.MakeFileRow(dataItemFilesDataTable, "CH", layerName + "-" + layer + ".png", layer);
						splitFilename = ((string)fileRow["Filename"]).Split('@');

						CLM.ProcessGRIB(grib, splitFilename[0]);

						// Set File Row sizes in the media archive
						Size size = Bitmaps.Dimensions(splitFilename[0]);
						fileRow.Size = (int)Files.FileLength(splitFilename[0]);
						fileRow.Width = size.Width;
						fileRow.Height = size.Height;
						fileRow.Pixels = size.Width * size.Height;
					}
					catch (Exception ex)
					{
						// If GRIB fails before the image row is made, fileRow is still the archive
						// row. The type check keeps that row and its file, and removes only an
						// image row and its file. The data item is saved either way.
						Log.Warning("MetSat XRIT Processing GRIB data: " + layerName, new object[] { ex });

						// No image row for an image that was not written
						if (fileRow.DataItemFileTypeId == "CH")
						{
							dataItemFilesDataTable.Rows.Remove(fileRow);
							File.Delete(splitFilename[0]);
						}
					}

					// Save the data item
					dataItems.SaveDataItem(dataItemFilesDataTable, satIntDesId, dataProductId, sensingTime, dataItemName);
				}
			}

			foreach (string filename in segmentFileNames)
				File.Delete(filename);
		}

		/// <summary>
		/// Groups positive-Sequence files by channel, archives every file in the group, draws one
		/// composite per channel and saves the data item. It then deletes every source file in the
		/// group, including files that gave no image, and does so even when nothing was saved.
		/// </summary>
		private static void LoadGroup(DataTable groupTable, string dataProductId, DataItems dataItems, Dictionary<string, XritFile> xritFiles)
		{
			Dictionary<string, List<XritFile>> channelFiles = new Dictionary<string, List<XritFile>>();

			DataRow firstRow = null;
			List<string> segmentFileNames = new List<string>();

			// Iterate files in group
			foreach (DataRow row in groupTable.Rows)
			{
				string filename = (string)row["Filename"];
				string channel = (string)row["Channel"];
				string sequence = (string)row["Sequence"];// "000000001"

				try
				{
					// Only load sequence one as this is a hireso mask item
					int sequenceInt = 0;
					// Rows whose Sequence is empty or does not start with '0' keep sequenceInt 0.
					// They are archived and deleted but add no image data. A Sequence starting
					// with '0' that is not a number throws, wrapped with the filename.
					if (sequence.Length > 0 && sequence[0] == '0')
						sequenceInt = int.Parse(sequence);

					if (sequenceInt > 0)
					{
						// Every row shares SatIntDesId and SensingTime because both come from the
						// group name, so the first qualifying row is enough.
						if (firstRow == null)
							firstRow = row; // Grab a row for main data

						XritFile xritFile = xritFiles[filename];
						if (channelFiles.ContainsKey(channel) == false)
							channelFiles[channel] = new List<XritFile>();
						channelFiles[channel].Add(xritFile);
					}
				}
				catch (Exception ex)
				{
					throw new ApplicationException("Loading File :\t" + filename + "\t" + ex.Message, ex);
				}
				segmentFileNames.Add(filename);
			}

			if (firstRow != null)
			{
				Schema.DataItemFilesDataTable filesTable = new Schema.DataItemFilesDataTable();
				filesTable.DataItemFileIdColumn.ReadOnly = false;
				filesTable.DataItemIdColumn.AllowDBNull = true;

				// Main data info
				string satIntDesId = (string)firstRow["SatIntDesId"];
				DateTime sensingTime = (DateTime)firstRow["SensingTime"];
				string dataItemName = "SatId - SEVIRI - " + Text.TimeStamp(sensingTime);

				using (TempDirectory tempDirectory = new TempDirectory())
				{
					// Copy source XRIT files into output folder
					string sourceArchiveDirectory = dataItemName + "-SourceArchive";
					string sourceArchivePath = tempDirectory + @"\" + sourceArchiveDirectory;
					Directory.CreateDirectory(sourceArchivePath);

					foreach (string sourceFilename in segmentFileNames)
						File.Copy(sourceFilename, sourceArchivePath + @"\" + Path.GetFileName(sourceFilename));

					DataRow archiveFileRow = dataItems.MakeFileRow(filesTable, "SA", sourceArchiveDirectory + ".7z", "");
					// Only the part of the stored filename before '@' is used as the path to
					// write.
					string[] splitFilename = ((string)archiveFileRow["Filename"]).Split('@');
					Archive.Create(splitFilename[0], sourceArchivePath, true);

					// Output channel images
					OutputChannelBitmaps(channelFiles, dataItemName + "-Channel", dataItems, filesTable, dataProductId);

					// Save the data item
					dataItems.SaveDataItem(filesTable, satIntDesId, dataProductId, sensingTime, dataItemName);
				}
			}

			foreach (string filename in segmentFileNames)
				File.Delete(filename);
		}



		/// <summary>
		/// Copies one segment into the bitmap starting at line yOffset. The target index uses
		/// Columns as the row length, so the bitmap is expected to be as wide as the segment.
		/// </summary>
		public static void Draw(XritFile xritFile, System.Drawing.Bitmap bitmap, int yOffset, double scale)
		{
			byte[] bitmapData = Bitmaps.ReadBitmapData(bitmap, DefaultPixelFormat);

			int[] xritValues = Values(xritFile);

			// loop pixels
			for (int yPixel = 0; yPixel < xritFile.Structure.Lines; yPixel++)
			{
				for (int xPixel = 0; xPixel < xritFile.Structure.Columns; xPixel++)
				{
					int linearIndex = yPixel * xritFile.Structure.Columns + xPixel;

					// flip the y and x index
					int cy = xritFile.Structure.Lines - 1 - yPixel;
					// Both axes are reversed, turning the segment through 180 degrees: pixel 0
					// lands in the last column of line Lines - 1 + yOffset.
					int cx = xritFile.Structure.Columns - 1 - xPixel;

					// index to the bitmap location
					int target = (cy + yOffset) * xritFile.Structure.Columns + cx;

					int value = xritValues[linearIndex];

					// Scaling happens before the clamp. With scale 1, any 10-bit value over 255
					// draws as 255.
					if (scale != 1)
						value = (int)Math.Round(value * scale, 0);
					if (value > 255)
						value = 255;

					bitmapData[target] = (byte)value;
				}
			}

			Bitmaps.WriteBitmapData(bitmap, bitmapData, DefaultPixelFormat);
		}

		private static void OutputChannelBitmaps(Dictionary<string, List<XritFile>> channelGroupData, string name, DataItems dataItems, Schema.DataItemFilesDataTable filesTable, string dataProductId)
		{
			// With a normal HRV scene the scale allow for messy cloud top as white,
			// Colour images are not so affected by values over 255, do not need the correction

			int percentageHighIgnored = 100;

			ACT actConverter = new ACT();

			foreach (string channel in channelGroupData.Keys)
			{
				// Are new settings for each channel and product

				string palette = "grey";
				double brightness = 1.0;

				// Channel must match ProductID2 with underscores trimmed, and DataProductId must
				// match the upper-cased directory name.
				DataRow channelVariblesRow = ChannelVaribles.Rows.Find(new object[] { dataProductId, channel });
				// A product and channel pair missing from ChannelVaribles falls back to grey and
				// brightness 1.0, which means raw values with clamping at 255.
				if (channelVariblesRow != null)
				{
					palette = (string)channelVariblesRow["Palette"];
					brightness = (double)channelVariblesRow["Brightness"];
				}
				else
				{
					Log.Warning("XRIT; OutputChannelBitmaps, ChannelVaribles row not found:\t" + dataProductId + ", " + channel);
				}

				// Analyse image for value counts can be used for both auto brightness and for auto palette
				Dictionary<int, int> valueCounts = new Dictionary<int, int>();

				foreach (XritFile xritFile in channelGroupData[channel])
				{
					// Counts are gathered only when brightness is 0, which asks for an automatic
					// scale, and only from image-data files (type code 0).
					if (brightness == 0 && xritFile.Header.FileTypeCode == 0)
					{
						int[] xritValues = Values(xritFile);

						foreach (int value in xritValues)
						{
							if (valueCounts.ContainsKey(value) == false)
								valueCounts.Add(value, 1);
							else
								valueCounts[value] = valueCounts[value] + 1;
						}
					}
				}

				if (brightness == 0)
				{
					// Do the analysis and work out brightness
					DataTable VCountTable = TextTable.ReadText("Value\t\tCount", "Int32*\t\tInt32");

					foreach (int key in valueCounts.Keys)
						VCountTable.Rows.Add(key, valueCounts[key]);

					DataView VCountView = new DataView(VCountTable);
					VCountView.Sort = "Value";

					// Find the lowest value showing in the distribution

					int highValue = (int)VCountView[VCountView.Count - 1]["Value"];

					// Walks down from the highest value while counts stay under
					// percentageHighIgnored, which is compared with raw pixel counts, and stops
					// before index 0. For example, 900 seen 500 times, 950 three times and 1000
					// once give highValue 950 and scale 255 / 950 ≈ 0.27. The sparse values above
					// it then clamp to 255.
					for (int i = VCountView.Count - 1; i > 0 && (int)VCountView[i]["Count"] < percentageHighIgnored; i--)
						highValue = (int)VCountView[i]["Value"];

					// Calulate scale, used when the bitmap is rendered

					double scale = 255.0 / highValue;

					Log.Report("XRIT Histogram;\t" + name + "-" + channel + ", High:" + highValue.ToString() + ", Scale:" + scale.ToString(), new object[] { VCountView });

					brightness = scale;
				}

				// Make a whole disk size composite
				XritFile firstXritFile = channelGroupData[channel][0];

				int compositeColumns = firstXritFile.Structure.Columns;
				// Height assumes every segment is as tall as the first file's segment and that
				// numbering ends at Planned_End_Segm_Seq_No. For example, 8 segments of 100 lines
				// give 800 lines.
				int compositeLines = firstXritFile.Structure.Lines * firstXritFile.SegmentIdentification.Planned_End_Segm_Seq_No;
				int segmentLines = firstXritFile.Structure.Lines;

				using (Bitmap bitmap = new Bitmap(compositeColumns, compositeLines, DefaultPixelFormat))
				{
					if (palette == "grey")
					{
						Bitmaps.SetPalette(bitmap);
					}
					else
					{
						byte[] paletteData = actConverter.Get(palette);
						// Zeroes the first three palette bytes, so pixel value 0 uses that entry
						// whatever the palette file holds.
						paletteData[0] = 0;
						paletteData[1] = 0;
						paletteData[2] = 0;
						Bitmaps.SetPalette(bitmap, paletteData);
					}

					int lineAdjust = 0;
					// The 2-line shift applies only to non-square composites.
					if (compositeColumns != compositeLines)
						lineAdjust = 2;

					foreach (XritFile xritFile in channelGroupData[channel])
					{
						// Each segment is placed by its navigation line offset, shifted by half
						// the composite height less one segment. With 800 composite lines and
						// 100-line segments this is LineOffset + 400 - 100, plus 2 when the
						// composite is not square.
						int yOffset = xritFile.Navigation.LineOffset + lineAdjust + (compositeLines / 2) - segmentLines;

						// Draw the scene in the composite bitmap
						Draw(xritFile, bitmap, yOffset, brightness);
					}

					// OUTPUT
					Schema.DataItemFilesRow fileRow = dataItems.MakeFileRow(filesTable, "CH", name + "-" + channel + ".png", channel);
					string[] splitFilename = ((string)fileRow["Filename"]).Split('@');

					bitmap.Save(splitFilename[0], System.Drawing.Imaging.ImageFormat.Png);

					// Set File Row sizes in the media archive
					fileRow.Size = (int)Files.FileLength(splitFilename[0]);
					fileRow.Width = compositeColumns;
					fileRow.Height = compositeLines;
					fileRow.Pixels = compositeColumns * compositeLines;
				}
			}
		}
		#endregion

		#region Static XRIT

		public static XritFile LoadFile(string filename)
		{
			// Store the results
			XritFile xritFile = new XritFile();

			// Start assigning types
			xritFile.Header = new PrimaryHeaderRecord();

			using (FileStream fileStream = new FileStream(filename, FileMode.Open))
			{
				using (BinaryReader binaryReader = new BinaryReader(fileStream))
				{
					// Read the primary header
					long headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.Header, Endian);

					// How many more header bytes
					// Reduce the reader by this to mark as end of all the headers
					long readerRemaining = xritFile.Header.TotalHeaderLength - headerBytesRead;

					// Set up the byte store
					List<byte> headerTypesList = new List<byte>();



					// Read the optional headers until the reader is empty

					while (readerRemaining > 0)
					{
						// Read the type and length code, no free cast in c#
						byte headerType = binaryReader.ReadByte();
						// Every secondary header starts with a 1-byte type and a 2-byte length,
						// and that length counts these 3 bytes, so the body is headerLength - 3
						// bytes.
						ushort headerLength = BinaryIO.ReadUInt16(binaryReader, Endian);

						// A length below 3 cannot hold its own prefix, and one beyond
						// readerRemaining would run into the data field. Both are rejected before
						// any body is read.
						if (headerLength < 3 || headerLength > readerRemaining)
							throw new ApplicationException("XRIT.LoadFile; Bad Header Size:\t" + filename);

						// Add Header Type to store
						headerTypesList.Add(headerType);

						// Switch on the header code to assign to the class
						switch (headerType)
						{
							// Each record's field types set how many bytes ReadBinary consumes.
							// The check after the switch requires that to equal headerLength - 3,
							// so changing a field type breaks loading of every file carrying that
							// header.
							case 1:
								xritFile.Structure = new ImageStructureRecord();
								headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.Structure, Endian);
								break;

							case 2:
								xritFile.Navigation = new ImageNavigationRecord();
								headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.Navigation, Endian, ImageNavigationRecord_StringLengths);
								break;

							case 4:
								xritFile.Annotation = new AnnotationRecord();
								headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.Annotation, Endian, AnnotationRecord_StringLengths);
								break;

							case 5:
								xritFile.TimeStamp = new TimeStampRecord();
								headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.TimeStamp, Endian);
								break;

							case 128:
								xritFile.SegmentIdentification = new SegmentIdentificationRecord();
								headerBytesRead = BinaryIO.ReadBinary(binaryReader, xritFile.SegmentIdentification, Endian);
								break;

							// Types without a case, such as 129 in headerTypesLookupData, are
							// skipped by their declared length so the reader stays aligned with
							// the next header.
							default:
								// Well to get over an optional header load
								headerBytesRead = headerLength - 3;
								binaryReader.ReadBytes((int)headerBytesRead);
								break;
						}

						// Sanity check. The number of bytes read should be the same
						// as the headers length

						if (headerBytesRead != headerLength - 3)
							throw new ApplicationException("XRIT.LoadFile; Bad Header Size:\t" + filename);

						// reduce the backward counter
						readerRemaining -= headerLength;
					}

					// Inside the loop headerLength never exceeds readerRemaining, so this is
					// non-zero only when TotalHeaderLength is smaller than the primary header
					// itself.
					if (readerRemaining != 0)
						throw new ApplicationException("XRIT.LoadFile; Bad Header Over Read:\t" + filename);

					// Read all remaining data into array, if datafield is not bit divisble by eight round up to cover
					ulong dataBytesInField = xritFile.Header.DataFieldLength / 8;
					// DataFieldLength is in bits, and a partial last byte is rounded up: 8001 bits
					// give 1000 + 1 = 1001 bytes.
					if (xritFile.Header.DataFieldLength % 8 > 0)
						dataBytesInField++;
					long streamRemaining = binaryReader.BaseStream.Length - binaryReader.BaseStream.Position;
					if (streamRemaining < 0)
						streamRemaining = 0;
					// The read is capped by what the stream still holds and by int.MaxValue. A
					// file shorter than its declared field therefore gives a shorter Data array
					// rather than an error.
					int dataBytesToRead = (int)Math.Min(dataBytesInField, (ulong)Math.Min(streamRemaining, int.MaxValue));
					xritFile.Data = binaryReader.ReadBytes(dataBytesToRead);

					// Bytes left after the data field mean the declared lengths do not match the
					// file.
					if (binaryReader.BaseStream.Position != binaryReader.BaseStream.Length)
						throw new ApplicationException("XRIT.LoadFile; More data than expected past end of file:\t" + filename);

					xritFile.HeaderTypes = headerTypesList.ToArray();

					return xritFile;
				}
			}
		}


		/// <summary>
		/// Counts pixel values across image-data files only. Rows.Find on Value needs Value as the
		/// table key.
		/// </summary>
		public static DataTable Histogram(string[] filenames)
		{
			DataTable VCountTable = TextTable.ReadText("Value\t\tCount", "Int32*\t\tInt32");

			foreach (string filename in filenames)
			{
				XritFile xritFile = LoadFile(filename);

				if (xritFile.Header.FileTypeCode == 0)
				{
					int[] xritValues = Values(xritFile);

					foreach (int value in xritValues)
					{
						DataRow row = VCountTable.Rows.Find(value);

						if (row == null)
							row = VCountTable.Rows.Add(value, 0);

						row["Count"] = (int)row["Count"] + 1;
					}
				}


			}

			return VCountTable;
		}

		public static int[] Values(XritFile xritFile)
		{
			// One entry per pixel in row-major order; Draw reads it with the same index.
			int resultLength = xritFile.Structure.Columns * xritFile.Structure.Lines;

			int[] results = new int[resultLength];

			for (int index = 0; index < resultLength; index++)
			{
				// Anything other than 8 bits goes through ExtractBytes. Pixel n starts at bit n *
				// BitsPerPixel: pixel 3 at 10 bits is bit 30, which is byte 3, offset 6.
				if (xritFile.Structure.BitsPerPixel == 8)
				{
					results[index] = xritFile.Data[index];
				}
				else
				{
					// 10 bit so need to hop bytes
					int value = BinaryIO.ReadUInt16(ExtractBytes(index * xritFile.Structure.BitsPerPixel, xritFile.Data), 0, Endian);

					results[index] = value;
				}
			}

			return results;
		}


		/// <summary>
		/// Renders one segment alone in grey at scale 1, so Draw's flip and clamp apply.
		/// </summary>
		public static void Write(XritFile xritFile, string filename, int dpi)
		{
			using (Bitmap bitmap = new Bitmap(xritFile.Structure.Columns, xritFile.Structure.Lines, DefaultPixelFormat))
			{
				bitmap.SetResolution(dpi, dpi);

				Bitmaps.SetPalette(bitmap);

				Draw(xritFile, bitmap, 0, 1);

				bitmap.Save(filename, ImageFormat.Png);
			}
		}

		/// <summary>
		/// Returns the 10-bit pixel starting at bitIndex as two bytes, high byte first, for the
		/// MSB-first UInt16 reader. It always reads byteIndex and byteIndex + 1, because 10 bits
		/// starting at offset 0 to 6 always span exactly two bytes. At offset 2, byte 0 gives its
		/// low 6 bits and byte 1 its top 4; result 0 then holds 2 bits and result 1 holds 8.
		/// </summary>
		public static byte[] ExtractBytes(int bitIndex, byte[] imageData)
		{
			// When over lapping a byte boundary, on the first bit in the next byte
			// the reminder of the data bits will be there but not left shifted,
			// so the effect is like reading the data bits one behind but not carrying


			// Work out byte array index and bit index
			int byteIndex = bitIndex / 8;
			int bitOffset = bitIndex % 8;

			// Extract 2 bytes with offset index in the center somewhere
			byte[] resultBytes = new byte[2];
			resultBytes[0] = imageData[byteIndex];
			resultBytes[1] = imageData[byteIndex + 1];

			// For 10-bit pixels the bit offset is always 0, 2, 4 or 6, so this runs 6, 4, 2, 0:
			// the number of bits in the following byte that are not part of this pixel. The
			// constants 6 and 2 here and below hold only for 10 bits per pixel.
			int BitsInNextByte = 6 - bitOffset;

			// The following 2 bytes with usefull data will look like:

			/*
							b01010101
				result 0	00010101	- Maks off B+ bits
							b11010000
				result 1	01111010	- Remove B- bits with shift (right == BitsInNextByte)
			*/


			// If bit offset is zero, 8, 16, 24 then byteIndex will be the start of the next 10-bit pixel and nothing doing with more bits for this value
			// Otherwise mask off lower bits if any indicated by bit offset - bit offset has the number of bits used in the byte, the bits above are next 10-bit pixel

			if (bitOffset > 0)
			{
				// Keeps the low 8 - bitOffset bits of the first byte, since the higher bits belong
				// to the previous pixel. Offset 2 gives 2^6 - 1 = 63 and offset 6 gives 3.
				int bits = (int)Math.Pow(2, BitsInNextByte + 2) - 1;
				resultBytes[0] = (byte)(resultBytes[0] & bits);
			}

			// If both result bytes are zero can return
			if (resultBytes[0] == 0 && resultBytes[1] == 0)
				return resultBytes;

			// Right shift all bits in second result byte by shift bits
			if (BitsInNextByte > 0)
			{


				// Moves this pixel's bits in the second byte down to the bottom. The dropped low
				// bits are the start of the next pixel.
				resultBytes[1] = (byte)(resultBytes[1] >> BitsInNextByte);

				int bitsKeep = (int)Math.Pow(2, BitsInNextByte) - 1;
				// The low BitsInNextByte bits of byte 0 go to the top of the low result byte,
				// above the 8 - BitsInNextByte bits taken from byte 1. This works because
				// bitOffset + 2 equals 8 - BitsInNextByte.
				byte joinBits = (byte)((resultBytes[0] & bitsKeep) << (bitOffset + 2));

				// OR in the lower bits from result 1
				resultBytes[1] = (byte)(resultBytes[1] | joinBits);

				// Shift the byte bits for byte 0 to the right so the leftover bits are not messy in next time interation

				resultBytes[0] = (byte)(resultBytes[0] >> BitsInNextByte);
			}

			// Return
			return resultBytes;
		}
		#endregion
	}
}
