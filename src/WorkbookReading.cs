/*
 * Reads .xlsx and .xls workbooks through one row and cell interface, finds the header row of each
 * sheet, and maps source columns onto fixed target columns. WorkbookReaderFactory picks a reader
 * from the extension or the first bytes of the file; both readers give 1-based cell access and
 * 0-based row lists. HeaderDetection.GetSourceSheetInfos scans the top rows of each sheet for
 * keyword-bearing headers, and BuildSourceProfile samples the cells under each header.
 * GetFieldMapping then scores the headers against name lists to pick one source column per target,
 * with a reason and a confidence. TextUtils normalizes header text, cell text, numbers and dates
 * for these steps.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using ExcelDataReader;
using OfficeOpenXml;

namespace ConsoleApp1
{
    internal static class Constants
    {
        public const string TargetFileName = "最终结果.xlsx";
        public const string ProcessedDirName = "已处理";
        /// <summary>
        /// The header search only looks at the first 12 rows of a sheet and its first 60 columns. A
        /// header placed beyond either limit is never seen or mapped.
        /// </summary>
        public const int HeaderScanMaxRows = 12;
        public const int HeaderScanMaxCols = 60;
        public const int EmptyRowStopThreshold = 50;

        public static readonly string[] TargetColumns = new[]
        {
            "序号", "险种", "保单号", "被保险人", "投保人", "车牌号", "车架号",
            "签单日期", "起保日期", "终止日期", "签单保费", "含税签单保费", "手续费比例", "手续费金额"
        };

        /// <summary>
        /// Matched as substrings of the normalized header cell. A cell counts as one hit however
        /// many keywords it contains.
        /// </summary>
        public static readonly string[] HeaderKeywords = new[]
        {
            "保单号", "投保人", "被保险人", "保费", "佣金", "手续费", "车牌号", "车架号", "起保日期", "终保日期",
            "终止日期", "签单日期", "产品", "险种", "签单保费", "实收保费", "基本佣金", "应付佣金"
        };

        public static readonly HashSet<string> SumFields = new HashSet<string>(new[] { "手续费金额" });
        public static readonly string[] FillFields = new[]
        {
            "险种", "被保险人", "投保人", "车牌号", "车架号", "签单日期", "起保日期", "终止日期", "手续费比例"
        };
    }

    /// <summary>
    /// Column is the 1-based source column and Normalized is the header after NormalizeHeader,
    /// which is the form FindBestField compares. Samples holds up to three non-empty texts from
    /// below the header and is never null.
    /// </summary>
    internal class FieldProfile
    {
        public int Column { get; set; }
        public string Normalized { get; set; }
        public List<string> Samples { get; set; }

        public FieldProfile(int column, string normalized, List<string> samples)
        {
            Column = column;
            Normalized = normalized;
            Samples = samples ?? new List<string>();
        }
    }

    /// <summary>
    /// SourceField is the original header text, which is the key in the source profile; it is null
    /// when no header scored above zero.
    /// </summary>
    internal class MappingResult
    {
        public string SourceField { get; set; }
        public string Reason { get; set; }
        public string Confidence { get; set; }

        public MappingResult(string sourceField, string reason, string confidence)
        {
            SourceField = sourceField;
            Reason = reason;
            Confidence = confidence;
        }
    }

    /// <summary>
    /// HeaderRow is 1-based. Headers maps 1-based column numbers to trimmed, un-normalized cell
    /// text. Score is keyword hits times 10 plus the count of non-empty cells.
    /// </summary>
    internal class SheetInfo
    {
        public string WorkbookPath { get; set; }
        public string SheetName { get; set; }
        public int HeaderRow { get; set; }
        public Dictionary<int, string> Headers { get; set; }
        public int Score { get; set; }

        public SheetInfo(string workbookPath, string sheetName, int headerRow, Dictionary<int, string> headers, int score)
        {
            WorkbookPath = workbookPath;
            SheetName = sheetName;
            HeaderRow = headerRow;
            Headers = headers;
            Score = score;
        }
    }

    internal class FileReport
    {
        public string FileName { get; set; }
        public string SheetName { get; set; }
        public int HeaderRow { get; set; }
        public string Status { get; set; }
        public List<string> MappingSummary { get; set; }
        public List<string> Warnings { get; set; }
        public string Error { get; set; }
        public int ProcessedRows { get; set; }
        public int SkippedRows { get; set; }

        /// <summary>
        /// Starts as "pending" with empty text and lists; Program later sets the status to
        /// "success" or "failed".
        /// </summary>
        public FileReport(string fileName)
        {
            FileName = fileName;
            SheetName = "";
            HeaderRow = 0;
            Status = "pending";
            MappingSummary = new List<string>();
            Warnings = new List<string>();
            Error = "";
            ProcessedRows = 0;
            SkippedRows = 0;
        }
    }

    internal static class TextUtils
    {
        /// <summary>
        /// Tried with the invariant culture before any looser parsing. Patterns with single M or d
        /// also accept two-digit months and days.
        /// </summary>
        private static readonly string[] DateFormats =
        {
            "yyyy/M/d", "yyyy-M-d", "yyyy.M.d",
            "yyyyMMdd", "yyyy/MM/dd", "yyyy-MM-dd", "yyyy.MM.dd",
            "yyyy年M月d日", "yyyy年MM月dd日",
            "yyyy/M/d H:mm:ss", "yyyy-M-d H:mm:ss", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss"
        };

        /// <summary>
        /// Trims the text, removes all whitespace (a null separator array splits on any
        /// whitespace), and converts full-width parentheses, percent and colon to their ASCII
        /// forms. For example, "佣金比例 ％" becomes "佣金比例%". Null gives "".
        /// </summary>
        public static string NormalizeHeader(object value)
        {
            if (value == null) return "";

            var text = value.ToString().Trim();
            text = string.Join("", text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
            text = text.Replace("（", "(").Replace("）", ")").Replace("％", "%").Replace("：", ":");
            return text;
        }

        public static bool IsMeaningful(object value)
        {
            return !string.IsNullOrEmpty(NormalizeHeader(value));
        }

        /// <summary>
        /// DateTime values get a fixed year-first format that includes the time. Other values use
        /// their own ToString, so numbers follow the current culture.
        /// </summary>
        public static string StringifyCell(object value)
        {
            if (value == null) return "";

            if (value is DateTime dt)
            {
                return dt.ToString("yyyy/MM/dd HH:mm:ss").Trim();
            }

            return value.ToString();
        }

        /// <summary>
        /// Boxed numeric types are converted directly. Anything else has its commas removed and is
        /// parsed with the invariant culture, so "1,234.50" gives 1234.50. Empty or unparseable
        /// text gives 0, the same as a real zero. A double outside decimal's range makes
        /// Convert.ToDecimal throw OverflowException.
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            if (value == null) return 0m;
            if (value is decimal) return (decimal)value;
            if (value is double) return Convert.ToDecimal((double)value);
            if (value is float) return Convert.ToDecimal((float)value);
            if (value is int) return Convert.ToDecimal((int)value);
            if (value is long) return Convert.ToDecimal((long)value);

            var text = value.ToString().Trim().Replace(",", "");
            if (string.IsNullOrEmpty(text)) return 0m;
            decimal parsed;
            return decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out parsed) ? parsed : 0m;
        }

        /// <summary>
        /// Produces year/month/day without zero padding and drops any time part; a month and day
        /// written 01 and 05 come out as 1 and 5. Text is tried against the exact formats first,
        /// then zh-CN parsing, then invariant parsing. Text that matches none of these is returned
        /// trimmed and otherwise unchanged.
        /// </summary>
        public static string FormatDateText(object value)
        {
            if (value == null) return "";

            if (value is DateTime dt)
            {
                return $"{dt.Year}/{dt.Month}/{dt.Day}";
            }

            var text = value.ToString().Trim();
            if (string.IsNullOrEmpty(text)) return "";

            DateTime parsed;
            if (DateTime.TryParseExact(text, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return $"{parsed.Year}/{parsed.Month}/{parsed.Day}";
            }

            if (DateTime.TryParse(text, CultureInfo.GetCultureInfo("zh-CN"), DateTimeStyles.None, out parsed))
            {
                return $"{parsed.Year}/{parsed.Month}/{parsed.Day}";
            }

            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return $"{parsed.Year}/{parsed.Month}/{parsed.Day}";
            }

            return text;
        }

        /// <summary>
        /// Only swaps the full-width percent sign; the value is not converted to a number.
        /// </summary>
        public static string NormalizeRatioText(object value)
        {
            if (value == null) return "";
            return value.ToString().Trim().Replace("％", "%");
        }
    }

    /// <summary>
    /// In both implementations, GetCellValue takes 1-based row and column numbers and returns null
    /// outside the sheet's data. GetSheetRows returns 0-based lists, optionally capped at maxCols
    /// columns. The base Dispose does nothing.
    /// </summary>
    internal abstract class BaseWorkbookReader : IDisposable
    {
        public string FilePath { get; protected set; }

        protected BaseWorkbookReader(string path)
        {
            FilePath = path;
        }

        public abstract List<string> SheetNames();
        public abstract List<List<object>> GetSheetRows(string sheetName, int? maxCols = null);
        public abstract object GetCellValue(string sheetName, int rowIdx, int colIdx);

        /// <summary>
        /// Null cells become "", so callers can test the result with string.IsNullOrEmpty.
        /// </summary>
        public string GetCellText(string sheetName, int rowIdx, int colIdx)
        {
            var value = GetCellValue(sheetName, rowIdx, colIdx);
            return TextUtils.StringifyCell(value).Trim();
        }

        public virtual void Dispose()
        {
        }
    }

    internal class EpPlusWorkbookReader : BaseWorkbookReader
    {
        private ExcelPackage _package;

        public EpPlusWorkbookReader(string path) : base(path)
        {
            var info = new FileInfo(path);
            // A true .xlsx path is opened from the FileInfo. Any other extension, which reaches
            // this reader only through the signature check in WorkbookReaderFactory, is loaded
            // from an in-memory copy of its bytes.
            if (info.Extension.Equals(".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                _package = new ExcelPackage(info);
            }
            else
            {
                var bytes = File.ReadAllBytes(path);
                _package = new ExcelPackage(new MemoryStream(bytes));
            }
        }

        public override List<string> SheetNames()
        {
            var names = new List<string>();
            foreach (var ws in _package.Workbook.Worksheets)
            {
                names.Add(ws.Name);
            }
            return names;
        }

        public override List<List<object>> GetSheetRows(string sheetName, int? maxCols = null)
        {
            var sheet = _package.Workbook.Worksheets[sheetName];
            var output = new List<List<object>>();
            // A missing sheet name, or a sheet with no used range, gives an empty list rather than
            // an exception.
            if (sheet == null || sheet.Dimension == null) return output;

            var rowCount = sheet.Dimension.End.Row;
            var colCount = sheet.Dimension.End.Column;
            if (maxCols.HasValue && maxCols.Value < colCount) colCount = maxCols.Value;

            // Starts at row 1 whatever the used range's start, so list index i always holds sheet
            // row i+1. GetSourceSheetInfos relies on this when it reports rowIdx + 1 as the header
            // row.
            for (int rowIdx = 1; rowIdx <= rowCount; rowIdx++)
            {
                var row = new List<object>();
                for (int colIdx = 1; colIdx <= colCount; colIdx++)
                {
                    row.Add(sheet.Cells[rowIdx, colIdx].Value);
                }
                output.Add(row);
            }

            return output;
        }

        public override object GetCellValue(string sheetName, int rowIdx, int colIdx)
        {
            var sheet = _package.Workbook.Worksheets[sheetName];
            if (sheet == null || sheet.Dimension == null) return null;
            // Bounds are checked against the end of the used range; cells beyond it return null.
            if (rowIdx < 1 || rowIdx > sheet.Dimension.End.Row) return null;
            if (colIdx < 1 || colIdx > sheet.Dimension.End.Column) return null;
            return sheet.Cells[rowIdx, colIdx].Value;
        }

        public override void Dispose()
        {
            if (_package != null)
            {
                _package.Dispose();
                _package = null;
            }
        }
    }

    internal class ExcelDataReaderWorkbookReader : BaseWorkbookReader
    {
        private DataSet _dataSet;
        private List<string> _sheetNames;

        public ExcelDataReaderWorkbookReader(string path) : base(path)
        {
            // The whole workbook is read into a DataSet here, and the file is closed when the
            // using blocks end. FileShare.ReadWrite lets the file be opened while another process
            // holds it for writing.
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = ExcelReaderFactory.CreateBinaryReader(stream))
            {
                _dataSet = reader.AsDataSet();
            }

            _sheetNames = new List<string>();
            foreach (DataTable table in _dataSet.Tables)
            {
                _sheetNames.Add(table.TableName);
            }
        }

        public override List<string> SheetNames()
        {
            // Returns a copy, so callers cannot change the stored list.
            return new List<string>(_sheetNames);
        }

        public override List<List<object>> GetSheetRows(string sheetName, int? maxCols = null)
        {
            var table = _dataSet.Tables[sheetName];
            var output = new List<List<object>>();
            if (table == null) return output;

            var colCount = table.Columns.Count;
            if (maxCols.HasValue && maxCols.Value < colCount) colCount = maxCols.Value;

            for (int rowIdx = 0; rowIdx < table.Rows.Count; rowIdx++)
            {
                var row = new List<object>();
                for (int colIdx = 0; colIdx < colCount; colIdx++)
                {
                    row.Add(CoerceCell(table.Rows[rowIdx][colIdx]));
                }
                output.Add(row);
            }

            return output;
        }

        public override object GetCellValue(string sheetName, int rowIdx, int colIdx)
        {
            var table = _dataSet.Tables[sheetName];
            if (table == null) return null;
            // Converts the 1-based arguments to 0-based table indices before the range checks.
            var r = rowIdx - 1;
            var c = colIdx - 1;
            if (r < 0 || r >= table.Rows.Count) return null;
            if (c < 0 || c >= table.Columns.Count) return null;
            return CoerceCell(table.Rows[r][c]);
        }

        /// <summary>
        /// DBNull becomes null. A double with no fractional part, within a 1e-10 tolerance, becomes
        /// an int when it fits, otherwise a long. So 3.0 becomes int 3, while 3.5 and whole values
        /// beyond long's range stay double.
        /// </summary>
        private static object CoerceCell(object value)
        {
            if (value == null || value is DBNull) return null;

            if (value is double)
            {
                var d = (double)value;
                if (Math.Abs(d % 1d) < 1e-10)
                {
                    if (d >= int.MinValue && d <= int.MaxValue) return (int)d;
                    if (d >= long.MinValue && d < long.MaxValue) return (long)d;
                }
                return d;
            }

            return value;
        }

        public override void Dispose()
        {
            if (_dataSet != null)
            {
                _dataSet.Dispose();
                _dataSet = null;
            }
        }
    }

    internal static class WorkbookReaderFactory
    {
        /// <summary>
        /// The extension is compared in lower case, so ".XLSX" also counts. A file whose first four
        /// bytes match the checked signature goes to EPPlus whatever its extension; otherwise only
        /// ".xls" uses ExcelDataReader, and anything else throws. A file shorter than four bytes
        /// never matches. The sniffing stream is closed before the chosen reader opens the file
        /// again.
        /// </summary>
        public static BaseWorkbookReader Open(string path)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            bool zipSignature = false;

            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var head = new byte[4];
                if (stream.Read(head, 0, 4) == 4)
                {
                    zipSignature = head[0] == 0x50 && head[1] == 0x4B && head[2] == 0x03 && head[3] == 0x04;
                }
            }

            if (ext == ".xlsx" || zipSignature)
            {
                return new EpPlusWorkbookReader(path);
            }

            if (ext == ".xls")
            {
                return new ExcelDataReaderWorkbookReader(path);
            }

            throw new InvalidOperationException("不支持的文件类型：" + Path.GetFileName(path));
        }
    }

    internal static class HeaderDetection
    {
        /// <summary>
        /// Every sheet with a qualifying row is returned in workbook order. A row qualifies with at
        /// least 5 non-empty cells and at least one keyword hit. Within a sheet the highest score
        /// wins; because the comparison is strict, a tie keeps the earlier row. Throws only when no
        /// sheet has a qualifying row.
        /// </summary>
        public static List<SheetInfo> GetSourceSheetInfos(BaseWorkbookReader reader)
        {
            var candidates = new List<SheetInfo>();
            foreach (var sheetName in reader.SheetNames())
            {
                var rows = reader.GetSheetRows(sheetName, Constants.HeaderScanMaxCols);
                var maxCheckRows = Math.Min(rows.Count, Constants.HeaderScanMaxRows);
                SheetInfo bestInSheet = null;

                for (int rowIdx = 0; rowIdx < maxCheckRows; rowIdx++)
                {
                    var headers = new Dictionary<int, string>();
                    int hitScore = 0;
                    int nonEmpty = 0;

                    var row = rows[rowIdx];
                    for (int colIdx = 0; colIdx < Math.Min(row.Count, Constants.HeaderScanMaxCols); colIdx++)
                    {
                        var value = TextUtils.StringifyCell(row[colIdx]).Trim();
                        var normalized = TextUtils.NormalizeHeader(value);
                        if (string.IsNullOrEmpty(normalized)) continue;

                        nonEmpty++;
                        headers[colIdx + 1] = value;
                        if (Constants.HeaderKeywords.Any(kw => normalized.Contains(kw)))
                        {
                            hitScore++;
                        }
                    }

                    if (nonEmpty < 5 || hitScore == 0) continue;

                    // For example, 6 hits among 14 non-empty cells score 74 and beat 3 hits among
                    // 20 cells at 50, so keyword hits dominate.
                    var score = hitScore * 10 + nonEmpty;
                    var info = new SheetInfo(reader.FilePath, sheetName, rowIdx + 1, headers, score);
                    if (bestInSheet == null || score > bestInSheet.Score)
                    {
                        bestInSheet = info;
                    }
                }

                if (bestInSheet != null)
                {
                    candidates.Add(bestInSheet);
                }
            }

            if (candidates.Count == 0)
            {
                throw new InvalidOperationException("未能识别源数据表头行。");
            }

            return candidates;
        }

        /// <summary>
        /// For each header, collects up to three non-empty cell texts from at most the eight rows
        /// below it. The profile is keyed by header text, so when two columns share a header, the
        /// column iterated later replaces the earlier one.
        /// </summary>
        public static Dictionary<string, FieldProfile> BuildSourceProfile(BaseWorkbookReader reader, SheetInfo sheetInfo)
        {
            var profile = new Dictionary<string, FieldProfile>();
            var headerRow = sheetInfo.HeaderRow;

            foreach (var pair in sheetInfo.Headers)
            {
                var colIdx = pair.Key;
                var header = pair.Value;

                var samples = new List<string>();
                for (int rowIdx = headerRow + 1; rowIdx <= headerRow + 8; rowIdx++)
                {
                    if (samples.Count >= 3) break;
                    var text = reader.GetCellText(sheetInfo.SheetName, rowIdx, colIdx).Trim();
                    if (!string.IsNullOrEmpty(text)) samples.Add(text);
                }

                profile[header] = new FieldProfile(colIdx, TextUtils.NormalizeHeader(header), samples);
            }

            return profile;
        }

        /// <summary>
        /// Scores each source header. An exact normalized match with preferred name i adds 100 - i,
        /// each contained token at index i adds 20 - i, and each excluded token subtracts 80. For
        /// example, "已结算佣金金额" scores 17 + 15 - 80 = -48 against the fee lists. The highest score
        /// wins, and a tie keeps the first header in profile order. The result is null unless the
        /// best score is positive, which includes an empty profile.
        /// </summary>
        public static string FindBestField(
            Dictionary<string, FieldProfile> sourceProfile,
            string[] preferredNames,
            string[] containsNames,
            string[] excludeNames)
        {
            string best = null;
            var bestScore = -1;

            foreach (var kv in sourceProfile)
            {
                var header = kv.Key;
                var normalized = kv.Value.Normalized;
                var score = 0;

                for (int i = 0; i < preferredNames.Length; i++)
                {
                    if (normalized == TextUtils.NormalizeHeader(preferredNames[i]))
                    {
                        score += 100 - i;
                    }
                }

                for (int i = 0; i < containsNames.Length; i++)
                {
                    var token = TextUtils.NormalizeHeader(containsNames[i]);
                    if (!string.IsNullOrEmpty(token) && normalized.Contains(token))
                    {
                        score += 20 - i;
                    }
                }

                if (excludeNames != null)
                {
                    foreach (var ex in excludeNames)
                    {
                        var token = TextUtils.NormalizeHeader(ex);
                        if (!string.IsNullOrEmpty(token) && normalized.Contains(token))
                        {
                            score -= 80;
                        }
                    }
                }

                if (score > bestScore)
                {
                    best = header;
                    bestScore = score;
                }
            }

            return bestScore > 0 ? best : null;
        }

        public static Dictionary<string, MappingResult> GetFieldMapping(string[] targetHeaders, Dictionary<string, FieldProfile> sourceProfile)
        {
            var mapping = new Dictionary<string, MappingResult>();

            // Records one mapping per call; each call runs FindBestField over the whole profile on
            // its own, so two targets can pick the same source column.
            Action<string, string[], string[], string[], string, string> add = (target, preferred, contains, exclude, reason, confidence) =>
            {
                var source = FindBestField(sourceProfile, preferred, contains, exclude);
                mapping[target] = new MappingResult(source, reason, confidence);
            };

            add("保单号", new[] { "保单号" }, new[] { "保单号", "保(批)单号码", "保批单号码" }, new string[] { }, "优先匹配直接表示保单号码的字段。", "high");
            add("险种", new[] { "险种", "产品" }, new[] { "产品", "险种" }, new string[] { }, "险种通常对应产品/险种代码列。", "high");
            add("投保人", new[] { "投保人" }, new[] { "投保人" }, new string[] { }, "字段名语义直接对应投保人。", "high");
            add("被保险人", new[] { "被保险人" }, new[] { "被保险人" }, new string[] { }, "字段名语义直接对应被保险人。", "high");
            add("车牌号", new[] { "车牌号" }, new[] { "车牌号" }, new string[] { }, "字段名语义直接对应车牌号。", "high");
            add("车架号", new[] { "车架号" }, new[] { "车架号", "VIN" }, new string[] { }, "字段名语义直接对应车架号/VIN。", "high");
            add("签单日期", new[] { "签单日期" }, new[] { "签单日期" }, new string[] { }, "字段名语义直接对应签单日期。", "high");
            add("起保日期", new[] { "起保日期" }, new[] { "起保日期" }, new string[] { }, "字段名语义直接对应起保日期。", "high");
            add("终止日期", new[] { "终止日期", "终保日期" }, new[] { "终保日期", "终止日期" }, new string[] { }, "终止日期通常对应终保日期。", "high");
            // The exclusion keeps tax-inclusive columns away: "含税保费" would otherwise earn 18 from
            // the "保费" token, but ends at -62.
            add("签单保费", new[] { "签单保费", "实收保费" }, new[] { "实收保费", "签单保费", "保费" }, new[] { "含税" }, "优先选择不含税、语义最接近签单保费/实收保费的金额列。", "medium-high");
            add("含税签单保费", new[] { "含税签单保费", "含税保费" }, new[] { "含税保费", "价税合计" }, new string[] { }, "优先选择明确包含含税语义的保费字段。", "medium-high");
            add("手续费比例", new[] { "佣金跟单比例", "手续费比例", "基本佣金比例", "佣金比例%" }, new[] { "佣金跟单比例", "手续费比例", "基本佣金比例", "佣金比例", "比例%" }, new[] { "金额", "结算金额" }, "手续费比例优先对应佣金跟单比例；若不存在，再回退到其他比例类字段。", "high");

            // Handled outside the helper because its confidence drops to "low" when no fee column
            // is found.
            var fee = FindBestField(
                sourceProfile,
                new[] { "应付手续费", "手续费金额", "应付佣金金额" },
                new[] { "应付手续费", "手续费金额", "应付佣金金额", "佣金金额", "基本佣金", "佣金" },
                new[] { "比例", "已结算", "未结算" });
            mapping["手续费金额"] = new MappingResult(
                fee,
                fee != null
                    ? "优先选择应付手续费/应付佣金金额；若不存在，则选择语义上表示应付佣金/基本佣金金额的字段，并排除比例、已结算、未结算列。"
                    : "未识别到高置信手续费金额字段。",
                fee != null ? "medium-high" : "low");

            // Gives every target header an entry, so callers can index the mapping without
            // checking for the key. 序号 always maps to nothing, and any target without a rule above
            // is left null with "low" confidence.
            foreach (var header in targetHeaders)
            {
                if (header == "序号")
                {
                    mapping[header] = new MappingResult(null, "输出阶段重新生成序号。", "high");
                    continue;
                }

                if (!mapping.ContainsKey(header))
                {
                    mapping[header] = new MappingResult(null, "未识别到可用源字段，保持空白。", "low");
                }
            }

            return mapping;
        }
    }
}
