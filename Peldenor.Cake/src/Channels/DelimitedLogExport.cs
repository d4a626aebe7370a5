/*
 * Writes the channels in Channels side by side into one delimited text file, with two columns per
 * channel. A header block comes first, with one row per property: title, units, scale, offset,
 * start, end, count, low and high. Each header row is built in a shared StringBuilder and handed
 * to RemoveTrailingDelimiterWriteLineAndClearBuilder, which strips one trailing delimiter, writes
 * the row and clears the builder. A blank line and a Time/Value heading row follow. The data rows
 * are then read in lockstep from one enumerator per channel over its ReadLogEntries. Channels must
 * be filled before Export is called.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Peldenor.Cake.Channels
{
    /// <summary>
    /// Holds the output path, the delimiter and the channel list that Export reads; nothing is
    /// written until Export runs.
    /// </summary>
    public class DelimitedLogExport
    {
        public DelimitedLogExport(string filePath, string delimiter)
        {
            this.FilePath = filePath;
            this.Delimiter = delimiter;
            this.Channels = new List<LogChannel>();
        }

        public IList<LogChannel> Channels { get; private set; }

        public string FilePath { get; set; }

        public string Delimiter { get; set; }

        public void Export()
        {
            // StreamWriter with a path creates the file or overwrites an existing one; the using
            // block closes it only after the readers have been disposed.
            using (TextWriter writer = new StreamWriter(this.FilePath))
            {
                // One enumerator per channel, in Channels order, so each pair of data cells lines
                // up under its channel's header columns.
                IList<IEnumerator < LogChannel.TimeValuePair >> readers = new List<IEnumerator<LogChannel.TimeValuePair>> ();
                StringBuilder lineBuilder = new StringBuilder();

                foreach (var channel in this.Channels)
                {
                    // The title is followed by two delimiters, so it sits over the Time column
                    // with an empty cell over Value. Only one trailing delimiter is stripped, so
                    // channels A and B with "," give the row "A,,B,".
                    lineBuilder.AppendFormat("{1}{0}{0}", this.Delimiter, channel.Configuration.Title);
                    // The enumerators are opened lazily here and read row by row in the final
                    // loop, which disposes them.
                    readers.Add(channel.ReadLogEntries().GetEnumerator());
                }
                
                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    // ChannelUnitAbbreviation already gives the process unit name, or the "*",
                    // when a scale or offset applies.
                    lineBuilder.AppendFormat("Units:{0}{1}{0}", this.Delimiter, channel.ChannelUnitAbbreviation);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    var config = channel.Configuration;
                    // A missing configuration or missing factor is written as "none" rather than a
                    // number.
                    if (config != null && config.ProcessFactor != null)
                    {
                        lineBuilder.AppendFormat("Custom Scalar:{0}{1}{0}", this.Delimiter, config.ProcessFactor.Value);
                    }
                    else
                    {
                        lineBuilder.AppendFormat("Custom Scalar:{0}{1}{0}", this.Delimiter, "none");
                    }
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    var config = channel.Configuration;
                    if (config != null && config.ProcessOffset != null)
                    {
                        lineBuilder.AppendFormat("Custom Offset:{0}{1}{0}", this.Delimiter, config.ProcessOffset.Value);
                    }
                    else
                    {
                        lineBuilder.AppendFormat("Custom Offset:{0}{1}{0}", this.Delimiter, "none");
                    }
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    // "hh" is the 12-hour clock, so the AM/PM marker follows, as in the data rows.
                    lineBuilder.AppendFormat("Start:{0}{1:yyyy-MM-dd hh:mm:ss.fff tt}{0}", this.Delimiter, channel.StartTime);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    // A null EndTime, as after ClearLog, formats to an empty cell, because a null
                    // format argument gives an empty string.
                    lineBuilder.AppendFormat("End:{0}{1:yyyy-MM-dd hh:mm:ss.fff tt}{0}", this.Delimiter, channel.EndTime);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    lineBuilder.AppendFormat("Count:{0}{1}{0}", this.Delimiter, channel.LoggedMeasurementsCount);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    // Low and High come from the extremes the channel tracked while logging, not
                    // from the rows written below.
                    lineBuilder.AppendFormat("Low:{0}{1}{0}", this.Delimiter, channel.LowestMeasurement.Value);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                foreach (var channel in this.Channels)
                {
                    lineBuilder.AppendFormat("High:{0}{1}{0}", this.Delimiter, channel.HighestMeasurement.Value);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                // The empty line separates the header block from the data table.
                writer.WriteLine();

                foreach (var channel in this.Channels)
                {
                    // Every channel gets its own Time and Value heading pair, matching the two
                    // columns each reader fills.
                    lineBuilder.AppendFormat("Time{0}Value{0}", this.Delimiter);
                }

                this.RemoveTrailingDelimiterWriteLineAndClearBuilder(lineBuilder, writer);

                // Each pass writes one row holding the next reading of every channel. When a
                // shorter channel runs out it leaves two empty cells, so the columns stay aligned.
                // The loop ends on the first pass where no reader advances.
                // The readers are disposed however the loop ends, so no log file stays open.
                try
                {
                    for (bool readNoMore = false; readNoMore != true; )
                    {
                        bool readSomeMore = false;
                        foreach (var reader in readers)
                        {
                            if (reader.MoveNext())
                            {
                                readSomeMore = true;
                                lineBuilder.AppendFormat("{1:yyyy-MM-dd hh:mm:ss.fff tt}{0}{2}{0}", this.Delimiter, reader.Current.Time, reader.Current.Value);
                            }
                            else
                            {
                                lineBuilder.AppendFormat("{0}{0}", this.Delimiter);
                            }
                        }
                        if (readSomeMore)
                        {
                            // Each reader's cells end with a delimiter, so exactly one is cut.
                            // With "," and two channels, "t1,v1,t2,v2," becomes "t1,v1,t2,v2";
                            // with the second channel run out, "t1,v1,,," becomes "t1,v1,,".
                            lineBuilder.Remove(lineBuilder.Length - this.Delimiter.Length, this.Delimiter.Length);
                            writer.WriteLine(lineBuilder.ToString());
                        }
                        lineBuilder.Clear();
                        // With no channels there are no readers, so the first pass leaves
                        // readSomeMore false and the table ends after its heading row.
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
            }
        }

        /// <summary>
        /// Strips one trailing delimiter only when one is there, so an empty builder, as when
        /// Channels is empty, is written as an empty line. The builder is always cleared for the
        /// next row.
        /// </summary>
        private void RemoveTrailingDelimiterWriteLineAndClearBuilder(StringBuilder line, TextWriter writer)
        {
            if (line.ToString().EndsWith(this.Delimiter))
            {
                line.Remove(line.Length - this.Delimiter.Length, this.Delimiter.Length);
            }
            writer.WriteLine(line.ToString());
            line.Clear();
        }
    }
}
