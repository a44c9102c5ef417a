/*
 * Reads comma-separated text from a stream into a DataTable whose column names are the trimmed
 * header fields. Each later non-blank line becomes one row by splitting on every comma, with
 * values kept untrimmed. Any exception, including the missing-header case, is rethrown as an
 * ImportException carrying only the original message text.
 */
using System;
using System.Data;
using System.IO;

namespace Pulse.Import
{
    public static class CsvData
    {
        public static DataTable ReadFrom(Stream data)
        {
            try
            {
                StreamReader csvreader = new StreamReader(data);
                string inputLine;

                DataTable dtcsv = new DataTable();
                string[] Lines;
                DataRow makeDR;

                int x = 0;

                inputLine = csvreader.ReadLine();

                // An empty stream or a blank first line stops the import, since no columns could
                // be named.
                if (string.IsNullOrWhiteSpace(inputLine))
                {
                    throw new InvalidOperationException("No header found in CSV file");
                }


                // Two identical header names make Columns.Add throw, which also ends as an
                // ImportException.
                foreach (string dc in inputLine.Split(char.Parse(",")))
                {
                    dtcsv.Columns.Add(dc.Trim());
                }
                
                while ((inputLine = csvreader.ReadLine()) != null)
                {
                    if (inputLine.Trim() != string.Empty)
                    {
                        Lines = inputLine.Split(char.Parse(","));
                        if (Lines.Length > 0)
                        {
                            makeDR = dtcsv.NewRow();
                            // A line with more fields than header columns makes the indexer throw;
                            // a line with fewer leaves the remaining columns DBNull.
                            for (x = 0; x < Lines.Length; x++)
                            {
                                makeDR[x] = Lines[x];
                            }
                            dtcsv.Rows.Add(makeDR);
                        }
                    }
                }

                return dtcsv;
            }
            catch (Exception ex)
            {
                throw new ImportException("Unable to read CSV data. " + ex.Message);
            }
        }
    }
}
