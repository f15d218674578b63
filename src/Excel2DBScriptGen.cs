/*
 * Turns spreadsheet table definitions into one CREATE TABLE script per worksheet. Main takes a
 * path to a file or a folder. DoSubFolder walks a folder recursively and sends each .xlsx file to
 * execute. For every sheet that is not excluded, execute calls CreateSQLBySheet and then
 * OutputSQLFile. The static column letters and start row are shared state: execute reloads them
 * from app settings before it reads any sheet, so CreateSQLBySheet relies on execute having run
 * first.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using NPOI.POIFS.FileSystem;
using System.Configuration;

[assembly: log4net.Config.XmlConfigurator]

/// <summary>
/// Excelテーブル定義書からSQLを生成するプログラム
/// </summary>
public class Excel2DBScriptGen
{
    private static readonly log4net.ILog logger = log4net.LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// These defaults apply only until execute overwrites them from app settings. A missing setting
    /// becomes an empty string; it does not fall back to the value here.
    /// </summary>
    private static string CELL_TABLE_KJ = "J2";   // テーブル名(日本語)
    private static string COL_FIELD = "D";      // コロム名(英語)
    private static string COL_FIELD_KJ = "C";     // コロム名(日本語)
    private static string COL_TYPE = "E";       // コロムタイプ
    private static string COL_SIZE = "F";       // コロムサイズ
    private static string COL_PKEY = "G";       // 主キー
    private static string COL_NULL = "H";       // NULL
    private static string COL_DEFAULT = "I";    // デフォルト値

    /// <summary>
    /// Sheet names are matched against these entries by exact, case-sensitive equality.
    /// </summary>
    private static string[] exclusiveSheets = new string[]{};     // 除外シート(カンマ区切りで複数指定可)
    private static int START_ROW =4;                            // 開始行
    /// <summary>
    /// メイン処理
    /// </summary>
    /// <param name="args"></param>
    public static void Main(string[] args)
    {
        // With no argument the process exits with code -1 before anything is logged.
        if (args.Length == 0)
        {
            Console.WriteLine("対象が指定されていません");
            Environment.Exit(-1);
            return;
        }

        logger.Info("=== 処理開始 ===");
        String filename = args[0];

        // 引数に指定されたファイルは存在しない
        if(!System.IO.File.Exists(filename) && !System.IO.Directory.Exists(filename))
        {
            Console.WriteLine("ファイルまたはフォルダが存在していません[{0}]", filename);
            Environment.Exit(-1);
            return;
        }

        // フォルダ指定の場合
        if (System.IO.Directory.Exists(filename))
        {
            // The directory test comes first, so a folder path is never treated as a file.
            DoSubFolder(filename);
        }else if(System.IO.File.Exists(filename))
        {
            // Passing null makes execute write into a "create" folder beside the workbook.
            execute(filename, null);
        }
        logger.Info("=== 処理終了 ===");
        Environment.Exit(0);
    }

    /// <summary>
    /// 実行
    /// </summary>
    /// <param name="pFilename"></param>
    private static void execute(string pFilename, string? pOutputDir)
    {
        if (string.IsNullOrEmpty(pFilename))
        {
            return;
        }
        // If the workbook cannot be opened, the whole process exits. In folder mode this also
        // abandons every workbook not yet visited.
        var book = net.ixnozo.tools.ExcelUtil.OpenWorkbook(new FileInfo(pFilename));
        if (book == null)
        {
            Console.WriteLine("Excelファイルが開けませんが存在していません[{0}]", pFilename);
            Environment.Exit(-1);
            return;
        }

        string? outputDir = pOutputDir;
        if (string.IsNullOrEmpty(outputDir))
        {
            // For example, defs/a.xlsx with sheet Users writes defs/create/Users.sql.
            outputDir = Path.Combine(Path.GetDirectoryName(pFilename) ?? string.Empty, "create");
        }

        // Settings are re-read for every workbook, so each call starts from the current
        // configuration.
        CELL_TABLE_KJ = GetAppSettingsValue("CELL_TABLE_KJ");   // テーブル名(日本語)
        COL_FIELD = GetAppSettingsValue("COL_FIELD");
        COL_FIELD_KJ = GetAppSettingsValue("COL_FIELD_KJ");
        COL_TYPE = GetAppSettingsValue("COL_TYPE");
        COL_SIZE = GetAppSettingsValue("COL_SIZE");
        COL_PKEY = GetAppSettingsValue("COL_PKEY");
        COL_NULL = GetAppSettingsValue("COL_NULL");
        COL_DEFAULT = GetAppSettingsValue("COL_DEFAULT");

        exclusiveSheets = GetAppSettingsValue("exclusive_sheet").Split(",");     // 除外シート(カンマ区切りで複数指定可)
        // If START_ROW is missing or not numeric, int.Parse throws and processing stops.
        START_ROW = int.Parse(GetAppSettingsValue("START_ROW"));     // 開始行

        for (int i = 0; i < book.NumberOfSheets; i++)
        {
            var sheet = book.GetSheetAt(i);
            var sheetName = sheet.SheetName;

            // 除外シートのチェック
            var isExcluded = false;
            // A single match excludes the sheet; the remaining entries are still checked, but this
            // does not change the result.
            foreach (var exc in exclusiveSheets)
            {
                if (sheetName.Equals(exc))
                {
                    isExcluded = true;
                }

            }
            if(!isExcluded)
            {
                // Comments are always requested. A sheet with no field rows yields an empty
                // string, which is still written as an empty file.
                var script = CreateSQLBySheet(sheet, true);
                // The file is named after the sheet. Two workbooks in one folder with the same
                // sheet name write to the same path, and the later one overwrites the earlier.
                var output = Path.Combine(outputDir, sheetName + ".sql");
                OutputSQLFile(script, output);
            }
        }
        return;
    }

    /// <summary>
    /// フォルダ
    /// </summary>
    /// <param name="pFolder"></param>
    private static void DoSubFolder(string pFolder)
    {
        // Subfolders are handled before the files of the current folder, giving a depth-first walk
        // that also enters any "create" output folders.
        foreach (var dir in Directory.GetDirectories(pFolder))
        {
            DoSubFolder(dir);
        }
        foreach(var fname in Directory.GetFiles(pFolder))
        {
            // The comparison with ".xlsx" is case-sensitive, so ".XLSX" files are skipped.
            var extension = Path.GetExtension(fname);
            // Names starting with "~$" are Excel lock files and are ignored.
            if (Path.GetFileName(fname).StartsWith("~$"))
            {
                // 対象外
            }else if (extension.Equals(".xlsx"))
            {
                execute(fname, null);
            }
        }
    }

    /// <summary>
    /// 設定値の取得
    /// </summary>
    /// <param name="pKey"></param>
    /// <returns></returns>
    private static string GetAppSettingsValue(string pKey)
    {
        // A missing key and an empty value both come back as an empty string, never null.
        var str = ConfigurationManager.AppSettings[pKey];
        if (string.IsNullOrEmpty(str)){
            str = string.Empty;
        }
        return str;
    }

    /// <summary>
    /// シートからSQLを作成
    /// </summary>
    /// <param name="pSheet"></param>
    /// <returns></returns>
    private static string CreateSQLBySheet(NPOI.SS.UserModel.ISheet pSheet, bool pCommentFlag)
    {
        // The sheet name is used as the table name exactly as written, without quoting.
        var tblName = pSheet.SheetName;

        // Cell addresses are a column letter plus a row number, for example "D" + 4 = "D4".
        var tblKJ = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, CELL_TABLE_KJ);
        StringBuilder sql = new StringBuilder();
        StringBuilder primarys = new StringBuilder();
        StringBuilder comments = new StringBuilder();

        sql.Append("CREATE TABLE ").Append(tblName).Append("(").Append("\n");

        if (pCommentFlag)
        {
            // Single quotes are doubled so the Japanese name stays inside the SQL string literal.
            comments.Append("COMMENT ON TABLE ").Append(tblName).Append(" IS '").Append(tblKJ.Replace("'", "''")).Append("';").Append("\n");
        }

        // 最終行の取得(フィールド名の列を条件とする)
        int lastRow = -1;
        // The scan stops at the first blank field-name cell or at row 999. For example, with
        // START_ROW 4, values in D4–D6 and D7 blank give lastRow 6; rows after the blank are
        // ignored.
        for (int iRow=START_ROW; iRow<1000; iRow++)
        {
            if (string.IsNullOrEmpty(net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_FIELD + iRow.ToString()).Trim()))
            {
                // 次のフィールドが存在しないため、
                break;
            }
            lastRow = iRow;
        }
        if (lastRow == -1)
        {
            // 有効な行が存在しない場合は空を返す
            return string.Empty;
        }

        var isPrimary = false;
        for (int iRow = START_ROW; iRow <= lastRow; iRow++)
        {
            var fieldName = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_FIELD + iRow.ToString());
            var fieldNameJp = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_FIELD_KJ + iRow.ToString());
            var fieldType = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_TYPE + iRow.ToString());
            var fieldSize = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_SIZE + iRow.ToString());
            var fieldKey = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_PKEY + iRow.ToString());
            var fieldNotnull = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_NULL + iRow.ToString());
            var fieldDefault = net.ixnozo.tools.ExcelUtil.GetCellString(pSheet, COL_DEFAULT + iRow.ToString());

            var vNotnull = string.Empty;
            var vTypeSize = string.Empty;
            var vDefault = string.Empty;

            var pkeyflg = false;

            // 主キーのチェック
            if (!string.IsNullOrEmpty(fieldKey) && !fieldKey.Equals("-") && !fieldKey.Equals("×"))
            {
                // Key columns are comma-joined in row order, for example "id,code".
                if (primarys.Length == 0)
                {
                    primarys.Append(fieldName);
                }
                else
                {
                    primarys.Append(",").Append(fieldName);
                }
                pkeyflg = true;
                isPrimary = true;
            }

            // NULL文字のチェック    主キーの場合もnot null
            if (!string.IsNullOrEmpty(fieldNotnull) | pkeyflg)
            {
                // Any non-empty NULL cell means NOT NULL, whatever its content. Primary key
                // columns are forced to NOT NULL as well.
                vNotnull = " NOT NULL";
            }

            // Upper-casing is used only for matching; the type is emitted as written. CHAR,
            // VARCHAR, NUMBER and NUMERIC get "(size)", and the date types get no size.
            switch(fieldType.ToUpper())
            {
                case "CHAR":
                    vTypeSize = " " + fieldType + "(" + fieldSize + ")";
                    break;
                case "VARCHAR":
                    vTypeSize = " " + fieldType + "(" + fieldSize + ")";
                    break;
                case "NUMBER":
                    vTypeSize = " " + fieldType + "(" + fieldSize + ")";
                    break;
                case "NUMERIC":
                    vTypeSize = " " + fieldType + "(" + fieldSize + ")";
                    break;
                case "DATE":
                    vTypeSize = " " + fieldType;
                    break;
                case "DATETIME":
                    vTypeSize = " " + fieldType;
                    break;
                case "TIMESTAMP":
                    vTypeSize = " " + fieldType;
                    break;
                default:
                    // A type that already has parentheses, such as "decimal(10,2)", is kept as
                    // written. Any other unlisted type gets the size column appended.
                    if (fieldType.Contains("("))
                    {
                        vTypeSize = " " + fieldType;
                    }else
                    {
                        vTypeSize = " " + fieldType + "(" + fieldSize + ")";
                    }
                    break;
            }
            // デフォルトのチェック
            if (!string.IsNullOrEmpty(fieldDefault))
            {
                // Every default is emitted as a quoted string literal, numeric ones included.
                vDefault = " DEFAULT '" + fieldDefault.Replace("'", "''") + "'";
            }

            sql.Append("\t");
            // Every column line ends with a comma. The comma after the last column is either
            // followed by the constraint line or removed below.
            sql.Append(fieldName).Append(vTypeSize).Append(vDefault).Append(vNotnull);
            sql.Append(",");
            sql.Append("\n");

            if (pCommentFlag)
            {
                comments.Append("COMMENT ON COLUMN ").Append(tblName).Append(".").Append(fieldName).Append(" IS '").Append(fieldNameJp.Replace("'", "''")).Append("';").Append("\n");
            }
        }

        // 主キー
        if (isPrimary)
        {
            // Placing the constraint last keeps the preceding trailing comma valid. The constraint
            // is named tableName_pkey.
            sql.Append("\t").Append("CONSTRAINT ").Append(tblName).Append("_pkey PRIMARY KEY (").Append(primarys.ToString()).Append(")").Append("\n");
        }
        else
        {
            // 最終カラムのカンマを除去
            sql.Remove(sql.Length - 2, 1);
        }
        sql.Append(");").Append("\n");

        if (pCommentFlag)
        {
            // The COMMENT statements follow the CREATE TABLE statement under a "-- コメント" heading.
            sql.Append("\n").Append( "-- コメント").Append("\n").Append(comments.ToString()).Append("\n");
        }
        return sql.ToString();
    }

    /// <summary>
    /// ファイル出力
    /// </summary>
    /// <param name="pText"></param>
    /// <param name="pOutputFile"></param>
    private static void OutputSQLFile(string pText, string pOutputFile)
    {
        // GetFullPath resolves a relative output path first. If no directory name results, nothing
        // is written.
        string? outputPath = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(pOutputFile));
        if (string.IsNullOrEmpty(outputPath))
        {
            return;
        }
        if (! System.IO.Directory.Exists(outputPath))
        {
            // CreateDirectory also creates any missing parent folders.
            System.IO.Directory.CreateDirectory(outputPath);
        }
        // Passing false overwrites an existing file; StreamWriter's default encoding is UTF-8.
        using (StreamWriter writer = new StreamWriter(pOutputFile, false))
        {
            writer.Write(pText);
        }
        return;
    }
}
