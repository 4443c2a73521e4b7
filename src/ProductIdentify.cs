/*
 * Maps an incoming file name to a data product id. The static constructor loads the DataProducts
 * table once and compiles a regex for every product with a non-empty Match. DetermineProduct tries
 * fixed prefixes first and falls back to those patterns. An empty string means no product matched,
 * and a name matched by two patterns throws.
 */
using System;
using System.IO;
using System.Web;
using System.Drawing.Imaging;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text.RegularExpressions;

using Dorranor.Data;

namespace Dorranor.MetSat
{
    public class ProductIdentify
    {
        private static IDAL _Database;
        private static Dictionary<String, Regex> _ProductMatches;
        private static Schema.DataProductsDataTable _DataProductsDataTable;


        static ProductIdentify()
        {
            _Database = Data.DAL.Create("@MetSat");

            _ProductMatches = new Dictionary<string, Regex>();

            _DataProductsDataTable = new Schema.DataProductsDataTable();

            _Database.Fill(_DataProductsDataTable, "SELECT * FROM DataProducts");

            foreach (Schema.DataProductsRow row in _DataProductsDataTable.Rows)
            {
                if (row.Match.Length != 0)
                {
                    _ProductMatches.Add(row.DataProductId, new Regex(row.Match));
                }
            }
        }

        public static String DetermineProduct(String filename)
        {
            String match = null;

            // L- and H- names are matched on their first 35 characters only, so a shorter name
            // makes Substring throw.
            if (filename.StartsWith("L-") || filename.StartsWith("H-"))
            {
                // This prefix is answered directly, before any pattern is tried.
                if (filename.StartsWith("L-000-MSG3__-MSG3________"))
                {
                    return "EO_EUM_DAT_MSG_LRSEVIRI";
                }

                //
                // Trim off date string so pattern match works
                //
                filename = filename.Substring(0, 35);

                // Every pattern is tried, and a second match throws instead of picking one, so the
                // order of the keys cannot change the result.
                foreach (String dataProductId in _ProductMatches.Keys)
                {
                    if (_ProductMatches[dataProductId].IsMatch(filename))
                    {
                        if (match == null)
                        {
                            match = dataProductId;
                        }
                        else
                        {
                            throw new ApplicationException("Multiple match for: " + filename);
                        }
                    }
                }

                if (match != null) return match;

                return ("");
            }

            if (filename.StartsWith("IASI_SST_"))
            {
                return ("EO_EUM_DAT_METOP_IASI_SST_");
            }

            // The result is this prefix plus the two characters at indexes 8 and 9.
            if (filename.StartsWith("S-HSAF-"))
            {
                //
                // I.e. S-HSAF-OFFL-HRW-1.0-2008121221153438000000059.bz2 
                //
                return ("S_HSAF_" + filename.Substring(8, 2));
            }

            //
            // Genral
            //
            foreach (String dataProductId in _ProductMatches.Keys)
            {
                // Names with no known prefix are tested whole against every pattern, under the
                // same single-match rule.
                if (_ProductMatches[dataProductId].IsMatch(filename))
                {
                    if (match == null)
                    {
                        match = dataProductId;
                    }
                    else
                    {
                        throw new ApplicationException("Multiple match for: " + filename);
                    }
                }
            }

            if (match != null) return match;

            return ("");
        }
    }
}
