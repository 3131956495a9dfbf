/*
 * Merges data from the source workbooks in a base directory into one fixed target workbook. Main
 * reads the optional --base-dir and --dry-run flags and resolves the directory. It also turns any
 * exception from Process into exit code 1. Process opens each listed source file through
 * WorkbookReaderFactory, finds header rows and field mappings with HeaderDetection, and extracts
 * records sheet by sheet. It then aggregates all pooled records, writes them to the target and
 * archives the files that succeeded. Each file gets a FileReport holding its status, mapping lines
 * and error, so one failing file does not stop the rest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using ExcelDataReader;

namespace ConsoleApp1
{
    class Program
    {
        static int Main(string[] args)
        {
            // Sets UTF-8 output so the Chinese messages and header names written to the console
            // are encoded consistently.
            Console.OutputEncoding = System.Text.Encoding.UTF8;

            // By default the executable's own directory is searched and changes are applied for
            // real.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            bool dryRun = false;

            for (int i = 0; i < args.Length; i++)
            {
                // The flag takes the next argument as its value, which is why i is advanced past
                // it. A trailing --base-dir with no value, and any unknown argument, are ignored;
                // a repeated flag overwrites the earlier value.
                if (args[i] == "--base-dir" && i + 1 < args.Length)
                {
                    baseDir = args[i + 1];
                    i++;
                }
                else if (args[i] == "--dry-run")
                {
                    dryRun = true;
                }
            }

            // Resolves a relative --base-dir against the current working directory, so the target,
            // source and archive paths are all absolute.
            baseDir = Path.GetFullPath(baseDir);
            try
            {
                return Process(baseDir, dryRun);
            }
            catch (Exception ex)
            {
                // Only the exception message is printed, not the stack trace; the caller sees exit
                // code 1.
                Console.Error.WriteLine("执行失败：" + ex.Message);
                return 1;
            }
        }

        static int Process(string baseDir, bool dryRun)
        {
            string targetPath = Path.Combine(baseDir, Constants.TargetFileName);
            string processedDir = Path.Combine(baseDir, Constants.ProcessedDirName);

            if (!File.Exists(targetPath))
                throw new InvalidOperationException("未找到目标文件：" + targetPath);

            // Target headers are read once and reused for every sheet. GetFieldMapping adds an
            // entry for each of them, which keeps the mapping[header] lookups below from missing.
            var targetHeaders = FileOperations.GetTargetHeaders(targetPath);
            var sourceFiles = FileOperations.ListSourceFiles(baseDir);
            var reports = new List<FileReport>();
            var allRecords = new List<Dictionary<string, object>>();
            // Only files that reach "success" are recorded here, and only these are passed to the
            // archive step.
            var succeededPaths = new List<string>();

            foreach (var filePath in sourceFiles)
            {
                string fileName = Path.GetFileName(filePath);
                var report = new FileReport(fileName);
                reports.Add(report);

                // Declared outside the try so the finally block can dispose the reader even when
                // opening or header detection throws.
                BaseWorkbookReader reader = null;
                try
                {
                    reader = WorkbookReaderFactory.Open(filePath);
                    var sourceSheets = HeaderDetection.GetSourceSheetInfos(reader);

                    report.SheetName = string.Join(", ", sourceSheets.Select(si => si.SheetName));
                    // The report keeps a single header row, taken from the first detected sheet
                    // (1-based), even when several sheets are listed.
                    report.HeaderRow = sourceSheets.Count > 0 ? sourceSheets[0].HeaderRow : 0;

                    var fileRecords = new List<Dictionary<string, object>>();
                    var mappingLines = new List<string>();

                    foreach (var sheetInfo in sourceSheets)
                    {
                        var profile = HeaderDetection.BuildSourceProfile(reader, sheetInfo);
                        var mapping = HeaderDetection.GetFieldMapping(targetHeaders, profile);

                        mappingLines.Add("[" + sheetInfo.SheetName + "]");
                        foreach (var header in targetHeaders)
                        {
                            string sourceField = mapping[header].SourceField ?? "[空]";
                            string confidence = mapping[header].Confidence;
                            mappingLines.Add(header + " <= " + sourceField + " (" + confidence + ")");
                        }

                        // A sheet with no column mapped to 保单号 contributes no records, but its
                        // mapping lines are still kept for the report.
                        if (mapping["保单号"].SourceField == null)
                            continue;

                        var records = RecordProcessing.ExtractRecords(reader, sheetInfo, mapping, profile, report);
                        fileRecords.AddRange(records);
                    }

                    report.MappingSummary = mappingLines;

                    // A file whose sheets yield no records is treated as failed. It never joins
                    // allRecords or succeededPaths, so it is not archived.
                    if (fileRecords.Count == 0)
                        throw new InvalidOperationException("关键字段\"保单号\"未能识别，或所有匹配工作表均无有效数据。");

                    // Records are pooled only after the whole file has succeeded, so a file that
                    // throws partway through adds nothing.
                    allRecords.AddRange(fileRecords);
                    succeededPaths.Add(filePath);
                    report.Status = "success";
                }
                catch (Exception ex)
                {
                    report.Status = "failed";
                    report.Error = ex.Message;
                }
                finally
                {
                    if (reader != null) reader.Dispose();
                }
            }

            var aggregate = RecordProcessing.AggregateRecords(allRecords);
            // Throws before writing when nothing was collected, so the result workbook is not
            // cleared and no files are moved; the report is printed first so that each file's
            // error is shown.
            if (aggregate.Count == 0)
            {
                FileOperations.PrintReport(targetHeaders, sourceFiles, reports, 0, new List<string>(), dryRun);
                throw new InvalidOperationException("没有可写入的聚合结果。");
            }

            // Writing happens before archiving: if the write throws, Main returns 1 and no source
            // file has been moved yet.
            RecordProcessing.WriteOutput(targetPath, targetHeaders, aggregate, dryRun);
            var movedFiles = FileOperations.ArchiveFiles(succeededPaths, processedDir, dryRun);

            // The final report includes the aggregate row count and the list of moved files that
            // ArchiveFiles returned.
            FileOperations.PrintReport(targetHeaders, sourceFiles, reports, aggregate.Count, movedFiles, dryRun);
            return 0;
        }
    }
}
