/*
 * Builds an .xlsx workbook with EPPlus that puts the channels in Channels side by side on one
 * worksheet named "Log", two columns per channel, in the same layout as the delimited export. The
 * layout is header rows of title, units, scale, offset, start, end, count, low and high, then a
 * blank row, a Time/Value heading row, and data rows read in lockstep from each channel's
 * ReadLogEntries. The package is built and saved at a temporary path and only then moved over
 * FilePath. If a channel still has readings at the sheet's row limit, an error text marks that
 * row, and the truncated workbook is still saved and moved before Export throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace Peldenor.Cake.Channels
{
    public class ExcelLogExporter
    {
        public ExcelLogExporter(string filePath)
        {
            this.FilePath = filePath;
            this.Channels = new List<LogChannel>();
        }

        public IList<LogChannel> Channels { get; private set; }

        public string FilePath { get; set; }

        public void Export()
        {
            // One enumerator per channel, in Channels order, so each reader's cells fall under
            // that channel's two columns.
            IList<IEnumerator<LogChannel.TimeValuePair>> readers = new List<IEnumerator<LogChannel.TimeValuePair>>();

            // GetTempFileName creates an empty file to reserve a unique name. It is deleted at
            // once, so the package is created new at that path instead of opening the existing
            // file.
            FileInfo tempFile = new FileInfo(Path.GetTempFileName());
            tempFile.Delete();

            // Set inside the data loop but acted on only after the file has been moved, so the
            // caller gets both the truncated workbook and the exception.
            bool channelExceedsExcelMaxRows = false;

            using (ExcelPackage package = new ExcelPackage(tempFile))
            {
                var ws = package.Workbook.Worksheets.Add("Log");

                int row = 1;
                int col = 1;
                foreach (var channel in this.Channels)
                {
                    readers.Add(channel.ReadLogEntries().GetEnumerator());
                    ws.Cells[row, col].Value = channel.Configuration.Title;
                    // Each channel takes two columns, so col ends at 2n+1. For three channels
                    // lastCol is 7, and columns 1 to 7 are auto-fitted at the end.
                    col = col + 2;
                }
                int lastCol = col;

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    // Already with the process unit name, or the "*", when a scale or offset applies.
                    string units = channel.ChannelUnitAbbreviation;
                    // Post-increment puts the label in the odd column and its value in the even
                    // column beside it.
                    ws.Cells[row, col++].Value = "Units:";
                    ws.Cells[row, col++].Value = units;
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    var config = channel.Configuration;
                    ws.Cells[row, col++].Value = "Custom Scalar:";
                    if (config != null && config.ProcessFactor != null)
                    {
                        ws.Cells[row, col++].Value = config.ProcessFactor.Value;
                    }
                    else
                    {
                        ws.Cells[row, col++].Value = "none";
                    }
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    var config = channel.Configuration;
                    ws.Cells[row, col++].Value = "Custom Offset:";
                    if (config != null && config.ProcessOffset != null)
                    {
                        ws.Cells[row, col++].Value = config.ProcessOffset.Value;
                    }
                    else
                    {
                        ws.Cells[row, col++].Value = "none";
                    }
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "Start:";
                    var timeCell = ws.Cells[row, col++];
                    // The number format makes Excel show the stored DateTime as a date and time
                    // with milliseconds rather than a bare number.
                    timeCell.Style.Numberformat.Format = "mm/dd/yyyy hh:mm:ss.000";
                    timeCell.Value = channel.StartTime;
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "End:";
                    var timeCell = ws.Cells[row, col++];
                    timeCell.Style.Numberformat.Format = "mm/dd/yyyy hh:mm:ss.000";
                    timeCell.Value = channel.EndTime;
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "Count:";
                    ws.Cells[row, col++].Value = channel.LoggedMeasurementsCount;
                }

                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "Low:";
                    ws.Cells[row, col++].Value = channel.LowestMeasurement.Value;
                    // col has already moved past the value cell, so col - 1 is the cell just
                    // written; the format shows up to six decimal places.
                    ws.Cells[row, col - 1].Style.Numberformat.Format = "0.######";
                }
                
                row++;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "High:";
                    ws.Cells[row, col++].Value = channel.HighestMeasurement.Value;
                    ws.Cells[row, col - 1].Style.Numberformat.Format = "0.######";
                }

                // Skips one row, leaving a blank row between the header block and the Time/Value
                // headings.
                row+=2;
                col = 1;
                foreach (var channel in this.Channels)
                {
                    ws.Cells[row, col++].Value = "Time";
                    ws.Cells[row, col++].Value = "Value";
                }

                // The readers are disposed however the loop ends, so no log file stays open.
                try
                {
                    for (bool readNoMore = false; readNoMore != true; )
                    {
                        bool readSomeMore = false;
                        // The row advances at the start of each pass, so the first data row sits
                        // directly under the headings.
                        row++;
                        col = 1;
                        foreach (var reader in readers)
                        {
                            if (reader.MoveNext())
                            {
                                // Excel sheets hold 1,048,576 rows. Once row reaches 1048575, each
                                // reader that still has a reading writes the error text in its
                                // Time cell and skips its Value cell. Because readSomeMore stays
                                // false, the loop ends after that row, and any remaining readings
                                // are left unread.
                                if (row >= 1048575)
                                {
                                    channelExceedsExcelMaxRows = true;
                                    var error = ws.Cells[row, col++];
                                    error.Value = "Exceeded Excel maximum row count";
                                    col++;
                                }
                                else
                                {
                                    readSomeMore = true;
                                    var t = ws.Cells[row, col++];
                                    t.Value = reader.Current.Time;
                                    // Data cells show only the time of day; the date is in the
                                    // Start and End rows.
                                    t.Style.Numberformat.Format = "hh:mm:ss.000";
                                    var p = ws.Cells[row, col++];
                                    p.Style.Numberformat.Format = "0.######";
                                    p.Value = reader.Current.Value;
                                }
                            }
                            else
                            {
                                // A channel that has run out leaves its two cells empty, so the
                                // columns of later channels stay aligned.
                                col = col + 2;
                            }
                        }

                        readNoMore = !readSomeMore;
                    }
                }
                finally
                {
                    foreach (var reader in readers)
                    {
                        reader.Dispose();
                    }
                }

                // Range(1, lastCol) covers every used column plus the empty one after them.
                Enumerable.Range(1, lastCol)
                    .ToList()
                    .ForEach(c => ws.Column(c).AutoFit());

                package.Save();
            }

            // File.Delete does nothing when the file is absent. The destination is cleared because
            // MoveTo fails when a file already exists there.
            File.Delete(this.FilePath);
            // EPPlus wrote the file after tempFile last looked at it; .NET Core's MoveTo checks
            // that cached state, so it is refreshed first.
            tempFile.Refresh();
            tempFile.MoveTo(this.FilePath);

            if (channelExceedsExcelMaxRows)
            {
                throw new InvalidOperationException("Channel exceeded Excel maximum row count");
            }
        }
    }
}
