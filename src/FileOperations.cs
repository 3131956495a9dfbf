/*
 * Handles the file side of a batch run. It picks the .xls/.xlsx source workbooks out of a base
 * folder, reads the header row of the target workbook, moves handled sources into an archive
 * folder and prints a per-file console report. ArchiveFiles and PrintReport both take a dryRun
 * flag. In dry-run mode nothing is moved, the moved list comes back empty and the report's summary
 * line labels the run as a dry run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using ExcelDataReader;

namespace ConsoleApp1
{
    internal static class FileOperations
    {
        /// <summary>
        /// Returns full paths of candidate source workbooks directly in baseDir, ordered by file
        /// name. It drops the target workbook (exact, case-sensitive name match), Office lock files
        /// starting with "~$", and any extension other than .xls or .xlsx. Extensions are compared
        /// in lower case, so .XLSX passes.
        /// </summary>
        public static List<string> ListSourceFiles(string baseDir)
        {
            var result = new List<string>();
            string processedDir = Path.Combine(baseDir, Constants.ProcessedDirName);
            string fullProcessed = Path.GetFullPath(processedDir);

            var files = Directory.GetFiles(baseDir)
                .Select(f => new FileInfo(f))
                .OrderBy(f => f.Name)
                .ToList();

            foreach (var file in files)
            {
                // Skip files in processed folder
                if (Path.GetFullPath(file.DirectoryName).Equals(fullProcessed, StringComparison.OrdinalIgnoreCase)) continue;
                if (file.Name == Constants.TargetFileName || file.Name.StartsWith("~$")) continue;

                string ext = file.Extension.ToLowerInvariant();
                if (ext != ".xls" && ext != ".xlsx") continue;

                result.Add(file.FullName);
            }
            return result;
        }

        /// <summary>
        /// Reads row 1 of the first worksheet that has a used range, left to right from column A,
        /// and stops at the first cell TextUtils.IsMeaningful rejects. For example, filled A1:C1,
        /// blank D1 and filled E1 yield three headers. Only that first non-empty sheet is tried: if
        /// its A1 is not meaningful the method throws instead of moving on, and a workbook with no
        /// non-empty sheet throws too.
        /// </summary>
        public static string[] GetTargetHeaders(string targetPath)
        {
            var fi = new FileInfo(targetPath);
            using (var package = new ExcelPackage(fi))
            {
                foreach (var sheet in package.Workbook.Worksheets)
                {
                    if (sheet.Dimension == null) continue;

                    var headers = new List<string>();
                    int col = 1;
                    while (true)
                    {
                        var val = sheet.Cells[1, col].Value;
                        if (!TextUtils.IsMeaningful(val)) break;
                        headers.Add(val.ToString().Trim());
                        col++;
                    }

                    if (headers.Count == 0) throw new InvalidOperationException("目标文件未识别到表头。");
                    return headers.ToArray();
                }
            }
            throw new InvalidOperationException("未找到非空目标工作表。");
        }

        /// <summary>
        /// Keeps the plain name when no file of that name exists. Otherwise it inserts the local
        /// time, so report.xlsx becomes report-yyyyMMdd-HHmmss.xlsx in that pattern.
        /// </summary>
        public static string GetArchivePath(string folder, string fileName)
        {
            string p = Path.Combine(folder, fileName);
            if (!File.Exists(p)) return p;

            string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            string ext = Path.GetExtension(fileName);
            string name = Path.GetFileNameWithoutExtension(fileName);
            return Path.Combine(folder, name + "-" + stamp + ext);
        }

        /// <summary>
        /// Moves each file into processedDir in list order and returns the names they ended up
        /// with, which may carry a timestamp suffix. A dry run returns an empty list without
        /// creating the folder. A failing File.Move throws out of the loop, so files moved before
        /// it stay moved and the returned list is lost.
        /// </summary>
        public static List<string> ArchiveFiles(List<string> files, string processedDir, bool dryRun)
        {
            var movedNames = new List<string>();
            if (dryRun) return movedNames;

            Directory.CreateDirectory(processedDir);

            foreach (var filePath in files)
            {
                string name = Path.GetFileName(filePath);
                string destination = GetArchivePath(processedDir, name);
                File.Move(filePath, destination);
                movedNames.Add(Path.GetFileName(destination));
            }

            return movedNames;
        }

        public static void PrintReport(string[] targetHeaders, List<string> sourceFiles, List<FileReport> reports, int aggregateCount, List<string> movedFiles, bool dryRun)
        {
            Console.WriteLine("目标字段：" + string.Join(" | ", targetHeaders));
            Console.WriteLine("源文件：" + (sourceFiles.Count > 0 ? string.Join(" | ", sourceFiles.Select(Path.GetFileName)) : "[无]"));

            foreach (var report in reports)
            {
                Console.WriteLine();
                Console.WriteLine("文件：" + report.FileName);
                Console.WriteLine("状态：" + report.Status);
                if (!string.IsNullOrEmpty(report.SheetName))
                    Console.WriteLine("工作表：" + report.SheetName + "，表头行：" + report.HeaderRow);
                if (report.ProcessedRows > 0 || report.SkippedRows > 0)
                    Console.WriteLine("数据行：处理 " + report.ProcessedRows + "，跳过 " + report.SkippedRows);
                foreach (var line in report.MappingSummary)
                    Console.WriteLine("映射：" + line);
                foreach (var line in report.Warnings)
                    Console.WriteLine("警告：" + line);
                if (!string.IsNullOrEmpty(report.Error))
                    Console.WriteLine("错误：" + report.Error);
            }

            Console.WriteLine();
            // Only the exact status strings "success" and "failed" are counted, so a report with
            // any other status appears in neither total.
            int successCount = reports.Count(r => r.Status == "success");
            int failedCount = reports.Count(r => r.Status == "failed");
            string stateLabel = dryRun ? "dry-run" : "正式执行";
            Console.WriteLine("处理完成（" + stateLabel + "）：成功 " + successCount + " 个文件，失败 " + failedCount + " 个文件，汇总 " + aggregateCount + " 个保单号。");
            Console.WriteLine("已移动文件：" + (movedFiles.Count > 0 ? string.Join(" | ", movedFiles) : "[无]"));
        }
    }
}
