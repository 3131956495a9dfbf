/*
 * Turns rows of a source worksheet into records keyed by fixed target field names, merges records
 * that share a policy number, and writes the merged set into the target workbook. ExtractRecords
 * relies on a mapping from each target field to a source field name and on a profile giving that
 * field's column. Its output feeds AggregateRecords, whose sorted result WriteOutput lays into
 * fixed columns 1 to 14 below the header row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using ExcelDataReader;

namespace ConsoleApp1
{
    internal static class RecordProcessing
    {
        /// <summary>
        /// Returns an empty string when the field name is null or empty or absent from the profile,
        /// so callers can Trim without a null check. Otherwise it reads the cell as text from the
        /// profiled column.
        /// </summary>
        public static string GetFieldText(BaseWorkbookReader reader, string sheetName, int rowIdx, Dictionary<string, FieldProfile> sourceProfile, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || !sourceProfile.ContainsKey(fieldName)) return "";
            return reader.GetCellText(sheetName, rowIdx, sourceProfile[fieldName].Column);
        }

        /// <summary>
        /// Same lookup as GetFieldText but returns the raw cell value, or null when unmapped, so
        /// dates and numbers reach the converters with their original type.
        /// </summary>
        public static object GetFieldValue(BaseWorkbookReader reader, string sheetName, int rowIdx, Dictionary<string, FieldProfile> sourceProfile, string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || !sourceProfile.ContainsKey(fieldName)) return null;
            return reader.GetCellValue(sheetName, rowIdx, sourceProfile[fieldName].Column);
        }

        /// <summary>
        /// Scans down from the row after the header and stops after Constants.EmptyRowStopThreshold
        /// consecutive empty rows. With a threshold of 3 and data ending at row 40, rows 41 to 43
        /// are read and then the loop ends. Empty rows count toward neither ProcessedRows nor
        /// SkippedRows. mapping must hold an entry for each of the thirteen fields read below, or
        /// its indexer throws KeyNotFoundException.
        /// </summary>
        public static List<Dictionary<string, object>> ExtractRecords(
            BaseWorkbookReader reader, SheetInfo sheetInfo,
            Dictionary<string, MappingResult> mapping,
            Dictionary<string, FieldProfile> sourceProfile,
            FileReport report)
        {
            var records = new List<Dictionary<string, object>>();
            int emptyStreak = 0;
            int rowIdx = sheetInfo.HeaderRow + 1;

            // Unique columns (avoid duplicate reads)
            var colIndices = sourceProfile.Values.Select(p => p.Column).Distinct().OrderBy(c => c).ToList();

            while (emptyStreak < Constants.EmptyRowStopThreshold)
            {
                // A row is empty only when every profiled column is blank after trimming, and the
                // first non-blank cell ends the check early. Columns outside the profile are never
                // read, so text there alone does not keep the scan going.
                bool rowEmpty = true;
                foreach (var col in colIndices)
                {
                    var val = reader.GetCellValue(sheetInfo.SheetName, rowIdx, col);
                    if (!string.IsNullOrEmpty(TextUtils.StringifyCell(val).Trim()))
                    {
                        rowEmpty = false;
                        break;
                    }
                }

                if (rowEmpty)
                {
                    emptyStreak++;
                    rowIdx++;
                    continue;
                }

                // Any non-empty row resets the streak, so blank gaps shorter than the threshold
                // are stepped over.
                emptyStreak = 0;

                var policyText = GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["保单号"].SourceField).Trim();
                // A row with content but no policy number is counted as skipped, because that
                // number is the merge key.
                if (string.IsNullOrEmpty(policyText))
                {
                    report.SkippedRows++;
                    rowIdx++;
                    continue;
                }

                // Text fields are trimmed strings. The three dates go through FormatDateText, the
                // two premiums and the commission amount through ToDecimal, and the ratio through
                // NormalizeRatioText, each receiving the raw value or null.
                var record = new Dictionary<string, object>
                {
                    { "险种", GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["险种"].SourceField).Trim() },
                    { "保单号", policyText },
                    { "被保险人", GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["被保险人"].SourceField).Trim() },
                    { "投保人", GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["投保人"].SourceField).Trim() },
                    { "车牌号", GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["车牌号"].SourceField).Trim() },
                    { "车架号", GetFieldText(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["车架号"].SourceField).Trim() },
                    { "签单日期", TextUtils.FormatDateText(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["签单日期"].SourceField)) },
                    { "起保日期", TextUtils.FormatDateText(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["起保日期"].SourceField)) },
                    { "终止日期", TextUtils.FormatDateText(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["终止日期"].SourceField)) },
                    { "签单保费", TextUtils.ToDecimal(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["签单保费"].SourceField)) },
                    { "含税签单保费", TextUtils.ToDecimal(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["含税签单保费"].SourceField)) },
                    { "手续费比例", TextUtils.NormalizeRatioText(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["手续费比例"].SourceField)) },
                    { "手续费金额", TextUtils.ToDecimal(GetFieldValue(reader, sheetInfo.SheetName, rowIdx, sourceProfile, mapping["手续费金额"].SourceField)) }
                };

                report.ProcessedRows++;
                records.Add(record);
                rowIdx++;
            }

            return records;
        }

        /// <summary>
        /// Merges rows that share a policy number; only commission amounts are summed, a blank
        /// fill field takes the value of a later row, and every other field keeps the value from
        /// the first row seen.
        /// </summary>
        public static SortedDictionary<string, Dictionary<string, object>> AggregateRecords(List<Dictionary<string, object>> records)
        {
            var grouped = new Dictionary<string, Dictionary<string, object>>();
            foreach (var record in records)
            {
                string policyNo = (string)record["保单号"];
                if (!grouped.ContainsKey(policyNo))
                {
                    // The first record is copied into a new dictionary, so later merges change the
                    // copy and not the entry in records.
                    grouped[policyNo] = new Dictionary<string, object>(record);
                }
                else
                {
                    var row = grouped[policyNo];
                    // Commission amounts add up across rows. For example, 100.5 and 20 for the
                    // same policy give 120.5.
                    row["手续费金额"] = TextUtils.ToDecimal(row["手续费金额"]) + TextUtils.ToDecimal(record["手续费金额"]);
                    foreach (var field in Constants.FillFields)
                    {
                        // A field is refilled only while the kept value is null, empty or not a
                        // string. The first non-empty string from a later row wins and is not
                        // replaced afterwards.
                        if (string.IsNullOrEmpty(row[field] as string)) row[field] = record[field];
                    }
                }
            }

            // Sort by policy number
            return new SortedDictionary<string, Dictionary<string, object>>(grouped);
        }

        /// <summary>
        /// A dry run returns before the workbook is opened. Otherwise the first worksheet with a
        /// used range is chosen, the same rule GetTargetHeaders uses. Its old data rows are
        /// cleared, and one row per policy is written from row 2 in key order, with a serial number
        /// in column 1. Column positions are fixed; targetHeaders only sets how many columns get
        /// cleared.
        /// </summary>
        public static void WriteOutput(string targetPath, string[] targetHeaders, SortedDictionary<string, Dictionary<string, object>> aggregate, bool dryRun)
        {
            if (dryRun) return;

            var fi = new FileInfo(targetPath);
            using (var package = new ExcelPackage(fi))
            {
                ExcelWorksheet targetSheet = null;
                foreach (var sheet in package.Workbook.Worksheets)
                {
                    if (sheet.Dimension != null)
                    {
                        targetSheet = sheet;
                        break;
                    }
                }

                if (targetSheet == null) throw new InvalidOperationException("未找到可写入的目标工作表。");

                ClearOutputRows(targetSheet, targetHeaders.Length);

                int rowIndex = 2;
                int serial = 1;

                foreach (var entry in aggregate)
                {
                    var row = entry.Value;
                    targetSheet.Cells[rowIndex, 1].Value = serial;
                    targetSheet.Cells[rowIndex, 2].Value = row.ContainsKey("险种") ? row["险种"] : "";
                    targetSheet.Cells[rowIndex, 3].Value = row.ContainsKey("保单号") ? row["保单号"] : "";
                    targetSheet.Cells[rowIndex, 4].Value = row.ContainsKey("被保险人") ? row["被保险人"] : "";
                    targetSheet.Cells[rowIndex, 5].Value = row.ContainsKey("投保人") ? row["投保人"] : "";
                    targetSheet.Cells[rowIndex, 6].Value = row.ContainsKey("车牌号") ? row["车牌号"] : "";
                    targetSheet.Cells[rowIndex, 7].Value = row.ContainsKey("车架号") ? row["车架号"] : "";
                    targetSheet.Cells[rowIndex, 8].Value = row.ContainsKey("签单日期") ? row["签单日期"] : "";
                    targetSheet.Cells[rowIndex, 9].Value = row.ContainsKey("起保日期") ? row["起保日期"] : "";
                    targetSheet.Cells[rowIndex, 10].Value = row.ContainsKey("终止日期") ? row["终止日期"] : "";
                    // Amounts are stored as double, and a missing key reaches ToDecimal as null.
                    targetSheet.Cells[rowIndex, 11].Value = (double)TextUtils.ToDecimal(row.ContainsKey("签单保费") ? row["签单保费"] : null);
                    targetSheet.Cells[rowIndex, 12].Value = (double)TextUtils.ToDecimal(row.ContainsKey("含税签单保费") ? row["含税签单保费"] : null);
                    targetSheet.Cells[rowIndex, 13].Value = row.ContainsKey("手续费比例") ? row["手续费比例"] : "";
                    targetSheet.Cells[rowIndex, 14].Value = (double)TextUtils.ToDecimal(row.ContainsKey("手续费金额") ? row["手续费金额"] : null);
                    rowIndex++;
                    serial++;
                }

                package.Save();
            }
        }

        /// <summary>
        /// Nulls the values in rows 2 through the last used row across the first columnCount
        /// columns, keeping the header row. Cells to the right are not touched, and a sheet with
        /// nothing below row 1 is left as is.
        /// </summary>
        private static void ClearOutputRows(ExcelWorksheet sheet, int columnCount)
        {
            int firstRow = 2;
            if (sheet.Dimension == null || sheet.Dimension.End.Row < firstRow) return;

            for (int r = firstRow; r <= sheet.Dimension.End.Row; r++)
            {
                for (int c = 1; c <= columnCount; c++)
                {
                    sheet.Cells[r, c].Value = null;
                }
            }
        }
    }
}
