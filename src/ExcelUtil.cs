/*
 * Opens an Excel workbook from a file and reads the display text of one cell given an A1-style
 * address. OpenWorkbook returns null on any failure so callers can check for it. GetCellString
 * formats the cell with an evaluator from the sheet's own workbook, so formula cells show computed
 * values.
 */
using System;
using System.IO;
using NPOI.SS.UserModel;
using NPOI.SS.Util;

namespace net.ixnozo.tools
{
    /// <summary>
    /// Excel操作ユーティリティ
    /// </summary>
    public static class ExcelUtil
    {
        /// <summary>
        /// ワークブックを開く(.xlsx/.xls)
        /// </summary>
        /// <param name="pFile">Excelファイル</param>
        /// <returns>ワークブック、開けない場合はnull</returns>
        public static IWorkbook? OpenWorkbook(FileInfo pFile)
        {
            try
            {
                // FileShare.ReadWrite lets the file be read while another program holds it open
                // for writing. The using block closes the stream once Create returns.
                using (var stream = pFile.Open(FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    return WorkbookFactory.Create(stream);
                }
            }
            catch (Exception)
            {
                // Any exception, such as a missing file or content that is not a workbook, yields
                // null instead of propagating.
                return null;
            }
        }

        /// <summary>
        /// セル("J2"などのA1形式)の表示文字列を取得
        /// </summary>
        /// <param name="pSheet">シート</param>
        /// <param name="pAddress">セルアドレス</param>
        /// <returns>表示文字列、セルが存在しない場合は空文字</returns>
        public static string GetCellString(ISheet pSheet, string pAddress)
        {
            var reference = new CellReference(pAddress);
            // A missing row or a missing cell both end as null through the null-conditional call.
            // For example, "J2" gives Row 1 and Col 9, both zero-based.
            var cell = pSheet.GetRow(reference.Row)?.GetCell(reference.Col);
            if (cell == null)
            {
                return string.Empty;
            }
            // A new evaluator is created on every call.
            var evaluator = pSheet.Workbook.GetCreationHelper().CreateFormulaEvaluator();
            return new DataFormatter().FormatCellValue(cell, evaluator);
        }
    }
}
