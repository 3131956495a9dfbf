/*
 * Runs the built console program end to end against a private temp folder and also calls header
 * detection, field mapping, the text helpers and the reader factory directly. Each test instance
 * creates its folder in the constructor, copies the target workbook into it, and deletes
 * everything in Dispose, so tests never share files. Source workbooks are written with EPPlus
 * through WriteXlsx, the program is started by Run with --base-dir set to that folder, and
 * ReadResult reads the target back from row 2 as pipe-joined strings. Exit codes, standard output
 * and standard error are checked against the program's messages.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using OfficeOpenXml;
using Xunit;

namespace ConsoleApp1.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose act as per-test
    /// setup and teardown.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The test output folder, where the target workbook, data/legacy.xls and ConsoleApp1.exe
        /// must be present.
        /// </summary>
        private static readonly string BinDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Fourteen column titles that the program recognises as a source header row.
        /// </summary>
        private static readonly object[] SourceHeader =
        {
            "保单号", "产品", "被保险人", "投保人", "车牌号", "车架号", "签单日期", "起保日期", "终保日期",
            "实收保费", "含税保费", "佣金跟单比例", "应付手续费", "已结算手续费"
        };
        /// <summary>
        /// Mixes a thousands-separated text amount, a percent string and three date spellings, so
        /// the expected rows show them normalised, for example "1,200.00" to 1200 and "2025年2月1日"
        /// to 2025/2/1.
        /// </summary>
        private static readonly object[] PolicyRow =
        {
            "P002", "商业险", "李四", "李四公司", "京B22222", "VIN002", "2024-02-01", "2024/2/2", "2025年2月1日",
            "1,200.00", 1272, "15%", 180, 99
        };

        /// <summary>
        /// No recognisable header, so a file built from these rows fails with the header error.
        /// </summary>
        private static readonly object[][] UnrelatedRows =
        {
            new object[] { "月份", "收入", "支出" },
            new object[] { "1月", 5, 3 }
        };

        /// <summary>
        /// The GUID suffix keeps folders of concurrently running test instances apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ConsoleApp1.Tests-" + Guid.NewGuid().ToString("N"));

        public ProgramTests()
        {
            Directory.CreateDirectory(_dir);
            // File.Copy throws if the target is missing from the output folder, which fails every
            // test at setup.
            File.Copy(Path.Combine(BinDir, Constants.TargetFileName), TargetPath);
        }

        public void Dispose()
        {
            // Recursive delete also removes the processed subfolder the program may have created.
            Directory.Delete(_dir, true);
        }

        private string TargetPath => Path.Combine(_dir, Constants.TargetFileName);

        /// <summary>
        /// Rows map to 1-based sheet rows; a null cell stays empty and an empty array leaves a
        /// blank row. The sheet name is what runs report as the worksheet.
        /// </summary>
        private string WriteXlsx(string name, params object[][] rows)
        {
            var path = Path.Combine(_dir, name);
            using (var package = new ExcelPackage())
            {
                var sheet = package.Workbook.Worksheets.Add("明细");
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        sheet.Cells[r + 1, c + 1].Value = rows[r][c];
                package.SaveAs(new FileInfo(path));
            }
            return path;
        }

        /// <summary>Rows 2 and on of the result workbook, each as its 14 cells joined by "|".</summary>
        private List<string> ReadResult()
        {
            using (var package = new ExcelPackage(new FileInfo(TargetPath)))
            {
                var sheet = package.Workbook.Worksheets.First();
                // Row count End.Row - 1 covers rows 2 to the last used row, e.g. End.Row 3 gives
                // rows 2 and 3; invariant culture keeps numbers like 1200 independent of machine
                // settings and empty cells become "".
                return Enumerable.Range(2, sheet.Dimension.End.Row - 1)
                    .Select(r => string.Join("|", Enumerable.Range(1, 14).Select(c => Convert.ToString(sheet.Cells[r, c].Value, CultureInfo.InvariantCulture))))
                    .ToList();
            }
        }

        /// <summary>Starts the built program on the test folder, as the README does.</summary>
        private (int Code, string Out, string Err) Run(params string[] extra)
        {
            var exe = Path.Combine(BinDir, "ConsoleApp1.exe");
            // The folder is quoted in case the temp path has spaces; extra arguments are appended
            // unquoted.
            var args = "--base-dir \"" + _dir + "\" " + string.Join(" ", extra);
            // Under Mono the executable cannot be started directly, so it is passed to the mono
            // host.
            var info = Type.GetType("Mono.Runtime") != null
                ? new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
                : new ProcessStartInfo(exe, args);
            // Redirection requires UseShellExecute to be false.
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            info.StandardOutputEncoding = Encoding.UTF8;
            info.StandardErrorEncoding = Encoding.UTF8;
            using (var process = Process.Start(info))
            {
                // Stderr is drained asynchronously while stdout is read, so the child cannot block
                // on a full stderr pipe while the test waits on stdout.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output, error.Result);
            }
        }

        /// <summary>
        /// Rows 2 to 4 are pre-filled so the expected two-row result shows old rows are overwritten
        /// or cleared. Two title rows put the header on row 3. The two P001 rows merge: fee 100 +
        /// 20.5 = 120.5, premium keeps 1000 from the first, the empty policyholder comes from the
        /// later row, and P001 sorts before P002 though it appears after it.
        /// </summary>
        [Fact]
        public void MergesXlsxSourcesIntoResultFromRowTwo()
        {
            using (var package = new ExcelPackage(new FileInfo(TargetPath)))
            {
                var sheet = package.Workbook.Worksheets.First();
                for (int r = 2; r <= 4; r++) sheet.Cells[r, 3].Value = "OLD" + r;
                package.Save();
            }
            WriteXlsx("a.xlsx",
                new object[] { "2024年12月手续费结算单" },
                new object[] { "结算机构：测试" },
                SourceHeader,
                PolicyRow,
                new object[] { "P001", "交强险", "张三", null, "京A11111", "VIN001", "2024-01-10", "2024/1/11", "20250110", 1000, 1060, "10%", 100, 1 },
                new object[] { },
                new object[] { null, "备注" },
                new object[] { "P001", "交强险", "张三", "张三", null, null, null, null, null, 500, 530, "10%", 20.5, 2 });

            var run = Run();

            Assert.Equal(0, run.Code);
            Assert.Contains("工作表：明细，表头行：3", run.Out);
            Assert.Contains("数据行：处理 3，跳过 1", run.Out);
            Assert.Contains("映射：签单保费 <= 实收保费 (medium-high)", run.Out);
            Assert.Contains("映射：手续费金额 <= 应付手续费 (medium-high)", run.Out);
            Assert.Equal(new[]
            {
                "1|交强险|P001|张三|张三|京A11111|VIN001|2024/1/10|2024/1/11|2025/1/10|1000|1060|10%|120.5",
                "2|商业险|P002|李四|李四公司|京B22222|VIN002|2024/2/1|2024/2/2|2025/2/1|1200|1272|15%|180"
            }, ReadResult());
        }

        /// <summary>
        /// legacy.xls is a binary workbook from the data folder and zip.xls is xlsx content under
        /// an .xls name; both must be read and moved, and output is ordered P002, PX001, PX002.
        /// </summary>
        [Fact]
        public void ReadsLegacyXlsAndZipWorkbookNamedXls()
        {
            File.Copy(Path.Combine(BinDir, "data", "legacy.xls"), Path.Combine(_dir, "legacy.xls"));
            WriteXlsx("zip.xls", SourceHeader, PolicyRow);

            var run = Run();

            Assert.Equal(0, run.Code);
            Assert.Contains("工作表：明细，表头行：4", run.Out);
            Assert.Contains("已移动文件：legacy.xls | zip.xls", run.Out);
            Assert.Equal(new[]
            {
                "1|商业险|P002|李四|李四公司|京B22222|VIN002|2024/2/1|2024/2/2|2025/2/1|1200|1272|15%|180",
                "2|交强险|PX001|赵六|赵六|京C33333|VINX001|2024/3/5|2024/3/6|2025/3/5|950|0|4%|38",
                "3|商业险|PX002|钱七|钱七|京D44444|VINX002|2024/11/20|2024/11/21|2025/11/20|3000.5|0|10%|300.05"
            }, ReadResult());
        }

        /// <summary>
        /// A file named a.xlsx already sits in the processed folder, so the new archive must get an
        /// eight-digit and six-digit stamp instead of overwriting it. bad.xlsx fails but the run
        /// still exits 0 because a.xlsx succeeded, and the failed file stays in place.
        /// </summary>
        [Fact]
        public void ArchivesSucceededSourcesAndStampsTakenNames()
        {
            Directory.CreateDirectory(Path.Combine(_dir, Constants.ProcessedDirName));
            File.WriteAllText(Path.Combine(_dir, Constants.ProcessedDirName, "a.xlsx"), "earlier");
            WriteXlsx("a.xlsx", SourceHeader, PolicyRow);
            WriteXlsx("bad.xlsx", UnrelatedRows);

            var run = Run();

            Assert.Equal(0, run.Code);
            Assert.Contains("状态：failed" + Environment.NewLine + "错误：未能识别源数据表头行。", run.Out);
            Assert.True(File.Exists(Path.Combine(_dir, "bad.xlsx")));
            Assert.False(File.Exists(Path.Combine(_dir, "a.xlsx")));
            var archived = Directory.GetFiles(Path.Combine(_dir, Constants.ProcessedDirName)).Select(Path.GetFileName).ToList();
            // Two files: the untouched earlier one plus the stamped new one.
            Assert.Equal(2, archived.Count);
            Assert.Contains("a.xlsx", archived);
            Assert.Single(archived, n => Regex.IsMatch(n, @"^a-\d{8}-\d{6}\.xlsx$"));
        }

        /// <summary>
        /// Dry run must report the counts while leaving the target byte-identical, the source in
        /// place and no processed folder created.
        /// </summary>
        [Fact]
        public void DryRunReportsButWritesAndMovesNothing()
        {
            WriteXlsx("a.xlsx", SourceHeader, PolicyRow);
            var before = File.ReadAllBytes(TargetPath);

            var run = Run("--dry-run");

            Assert.Equal(0, run.Code);
            Assert.Contains("处理完成（dry-run）：成功 1 个文件，失败 0 个文件，汇总 1 个保单号。", run.Out);
            Assert.Contains("已移动文件：[无]", run.Out);
            Assert.Equal(before, File.ReadAllBytes(TargetPath));
            Assert.True(File.Exists(Path.Combine(_dir, "a.xlsx")));
            Assert.False(Directory.Exists(Path.Combine(_dir, Constants.ProcessedDirName)));
        }

        /// <summary>
        /// With no aggregated records the run exits 1, the fatal message goes to stderr and the
        /// per-file error to stdout; the failed source is not moved.
        /// </summary>
        [Fact]
        public void FailsWithExitCodeOneWhenNothingCanBeWritten()
        {
            WriteXlsx("bad.xlsx", UnrelatedRows);
            var noRecords = Run();
            Assert.Equal(1, noRecords.Code);
            Assert.Contains("执行失败：没有可写入的聚合结果。", noRecords.Err);
            Assert.Contains("错误：未能识别源数据表头行。", noRecords.Out);
            Assert.True(File.Exists(Path.Combine(_dir, "bad.xlsx")));

            // bad.xlsx is still present, so the second run fails only on the missing target.
            File.Delete(TargetPath);
            var noTarget = Run();
            Assert.Equal(1, noTarget.Code);
            Assert.Contains("执行失败：未找到目标文件：", noTarget.Err);
        }

        /// <summary>
        /// Rows 1 and 3 contain header words inside longer text and row 2 is six plain cells; rows
        /// 4 and 5 are identical headers, and detection must pick the first, row 4, with score 55.
        /// </summary>
        [Fact]
        public void HeaderRowIsTheFirstRowWithTheHighestScore()
        {
            var header = new object[] { "保单号", "投保人", "被保险人", "签单保费", "手续费" };
            var path = WriteXlsx("a.xlsx",
                new object[] { "保单号汇总" },
                new object[] { "a", "b", "c", "d", "e", "f" },
                new object[] { "保费说明", "x", "y", "z", "w" },
                header,
                header);

            using (var reader = WorkbookReaderFactory.Open(path))
            {
                var info = Assert.Single(HeaderDetection.GetSourceSheetInfos(reader));
                Assert.Equal(4, info.HeaderRow);
                Assert.Equal(55, info.Score);
            }
        }

        [Fact]
        public void MappingScoresNamesAndDropsExcludedColumns()
        {
            // The profile is keyed by normalised header text, with 1-based column positions.
            var profile = new[] { "保单号", "含税保费", "佣金比例%", "已结算佣金", "应付佣金金额" }
                .Select((h, i) => new FieldProfile(i + 1, TextUtils.NormalizeHeader(h), null))
                .ToDictionary(p => p.Normalized);

            // With 已结算佣金 present and 应付佣金金额 expected as the fee source, the settled column must
            // not win; 车牌号 and 序号 have no candidate and stay unmapped.
            var mapping = HeaderDetection.GetFieldMapping(Constants.TargetColumns, profile);

            Assert.Null(mapping["签单保费"].SourceField);
            Assert.Equal("含税保费", mapping["含税签单保费"].SourceField);
            Assert.Equal("佣金比例%", mapping["手续费比例"].SourceField);
            Assert.Equal("应付佣金金额", mapping["手续费金额"].SourceField);
            Assert.Equal("medium-high", mapping["手续费金额"].Confidence);
            Assert.Null(mapping["车牌号"].SourceField);
            Assert.Null(mapping["序号"].SourceField);
        }

        /// <summary>
        /// Normalisation removes spaces and line breaks and turns full-width brackets into ASCII;
        /// dates drop the time, eight-digit text is read as a date, unreadable text passes through,
        /// and unparsable amounts give 0.
        /// </summary>
        [Fact]
        public void HeaderDateAndAmountText()
        {
            Assert.Equal("保(批)单号码", TextUtils.NormalizeHeader(" 保（批）单\n号 码 "));
            Assert.Equal("2024/3/5", TextUtils.FormatDateText(new DateTime(2024, 3, 5, 13, 30, 0)));
            Assert.Equal("2024/3/5", TextUtils.FormatDateText("20240305"));
            Assert.Equal("待定", TextUtils.FormatDateText("待定"));
            Assert.Equal(1234.5m, TextUtils.ToDecimal("1,234.50"));
            Assert.Equal(0m, TextUtils.ToDecimal("无"));
            Assert.Equal(12.25m, TextUtils.ToDecimal(12.25d));
        }

        /// <summary>
        /// The zip signature wins over the extension, so zip.xls gets the EPPlus reader; a real
        /// .xls gets ExcelDataReader and any other type throws InvalidOperationException.
        /// </summary>
        [Fact]
        public void ReaderIsChosenByZipSignatureThenExtension()
        {
            var legacy = Path.Combine(_dir, "legacy.xls");
            File.Copy(Path.Combine(BinDir, "data", "legacy.xls"), legacy);
            var zip = WriteXlsx("zip.xls", SourceHeader);
            var csv = Path.Combine(_dir, "a.csv");
            File.WriteAllText(csv, "保单号");

            using (var reader = WorkbookReaderFactory.Open(zip)) Assert.IsType<EpPlusWorkbookReader>(reader);
            using (var reader = WorkbookReaderFactory.Open(legacy)) Assert.IsType<ExcelDataReaderWorkbookReader>(reader);
            Assert.Throws<InvalidOperationException>(() => WorkbookReaderFactory.Open(csv));
        }
    }
}
