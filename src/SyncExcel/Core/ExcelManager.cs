/*
 * Reads Excel workbooks through EPPlus: it opens a package from a path, picks a worksheet by name,
 * then collects the non-empty cell texts of one column. Each step logs a DEBUG entry through the
 * shared logger.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using System.IO;

namespace SyncExcel.Core
{
    class ExcelManager
    {
        private ConfigManager cm;

        public ExcelManager(ConfigManager cm)
        {
            this.cm = cm;
        }

        public ExcelPackage OpenExcelFile(string path)
        {
            cm.logger.Log("DEBUG", "Start OpenExcelFile");
            FileInfo existingFile = new FileInfo(path);
            // The caller owns the returned package and should dispose it.
            ExcelPackage excelPackage = new ExcelPackage(existingFile);
            return excelPackage;
        }

        public ExcelWorksheet GetOneSheet(ExcelPackage excelPackage, String sheetName)
        {
            cm.logger.Log("DEBUG", "Start GetOneSheet");
            return excelPackage.Workbook.Worksheets[sheetName];
        }

        public List<String> GetContentFromAColumn(int columna, Boolean isHeaders, ExcelWorksheet excelWorksheet)
        {
            cm.logger.Log("DEBUG", "Start GetContentFromAColumn");
            // An empty sheet has a null Dimension, so lastRow becomes 0 and an empty list is
            // returned.
            var lastRow = excelWorksheet.Dimension?.End.Row ?? 0;
            List<String> toSend = new List<string>();

            // Rows and columna are 1-based, and isHeaders skips row 1. Empty cells are skipped, so
            // list positions need not match rows: a header, values in rows 2 and 4, and an empty
            // row 3 give two items.
            for (int row = isHeaders ? 2 : 1; row <= lastRow; row++){
                if (excelWorksheet.Cells[row, columna].Value != null)
                {
                    toSend.Add((excelWorksheet.Cells[row, columna]).Value.ToString());
                }
            }
            return toSend;
        }
    }
}
