// Stand-in for the ExportToExcel helper library (CreateExcelFile.CreateExcelDocument), which is not
// served: it hands the DataSet on to DocumentFormat.OpenXml and writes a real .xlsx file with one
// worksheet per DataTable (sheet name = table name, first row = column names, then each row's
// values as text).
using System;
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace ExportToExcel
{
	public static class CreateExcelFile
	{
		/// <summary>
		/// Writes <paramref name="ds"/> to <paramref name="excelFilename"/> as an xlsx workbook.
		/// Returns true when the file was written; errors are thrown to the caller.
		/// </summary>
		public static bool CreateExcelDocument(DataSet ds, string excelFilename)
		{
			using (SpreadsheetDocument document = SpreadsheetDocument.Create(excelFilename, SpreadsheetDocumentType.Workbook))
			{
				WorkbookPart workbookPart = document.AddWorkbookPart();
				workbookPart.Workbook = new Workbook();
				Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());

				uint sheetId = 1;
				foreach (DataTable table in ds.Tables)
				{
					WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
					SheetData sheetData = new SheetData();
					worksheetPart.Worksheet = new Worksheet(sheetData);

					Row header = new Row();
					foreach (DataColumn column in table.Columns)
					{
						header.AppendChild(TextCell(column.ColumnName));
					}
					sheetData.AppendChild(header);

					foreach (DataRow dataRow in table.Rows)
					{
						Row row = new Row();
						foreach (DataColumn column in table.Columns)
						{
							object value = dataRow[column];
							row.AppendChild(TextCell(value == null || value == DBNull.Value ? "" : value.ToString()));
						}
						sheetData.AppendChild(row);
					}

					string name = string.IsNullOrEmpty(table.TableName) ? "Sheet" + sheetId : table.TableName;
					if (name.Length > 31)
					{
						name = name.Substring(0, 31);
					}
					sheets.AppendChild(new Sheet
					{
						Id = workbookPart.GetIdOfPart(worksheetPart),
						SheetId = sheetId++,
						Name = name
					});
				}

				workbookPart.Workbook.Save();
			}
			return true;
		}

		private static Cell TextCell(string text)
		{
			return new Cell
			{
				DataType = CellValues.InlineString,
				InlineString = new InlineString(new Text(text ?? ""))
			};
		}
	}
}
