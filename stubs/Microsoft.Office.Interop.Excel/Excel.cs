// Stand-in for Microsoft Excel and its interop assembly, which cannot run here. It holds only
// what the converter calls, and prints as a PDF printer would: a printer is a folder named as
// the printer inside the folder that the environment variable PRINTERS_DIR names.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.Office.Interop.Excel
{
    public interface Application
    {
        Workbooks Workbooks { get; }

        void Quit();
    }

    public class ApplicationClass : Application
    {
        public Workbooks Workbooks
        {
            get { return new Workbooks(); }
        }

        /// <summary>
        /// Quit does nothing in this stub, whereas Excel's Quit ends the Excel application.
        /// </summary>
        public void Quit()
        {
        }
    }

    public class Workbooks
    {
        public Workbook Open(string Filename, object oArg2, object oArg3, object oArg4, object oArg5, object oArg6, object oArg7, object oArg8, object oArg9, object oArg10, object oArg11, object oArg12, object oArg13, object oArg14, object oArg15)
        {
            if (!File.Exists(Filename))
            {
                throw new COMException("Excel cannot find " + Filename);
            }
            return new Workbook(Filename);
        }
    }

    public class Workbook
    {
        private readonly string strFileName;

        internal Workbook(string strFileName)
        {
            this.strFileName = strFileName;
        }

        /// <summary>
        /// Excel would send the workbook's sheets to the named printer. This stub ignores every
        /// argument except ActivePrinter. It writes a one-page PDF that shows only the workbook's
        /// file name into that printer's folder, and it throws if the folder is missing.
        /// </summary>
        public void PrintOut(object oFrom, object oTo, object oCopies, object oPreview, object ActivePrinter, object oPrintToFile, object oCollate, object oPrintToFileName)
        {
            string strPrintersDir = Environment.GetEnvironmentVariable("PRINTERS_DIR");
            string strPrinter = ActivePrinter as string;
            string strPrinterDir = (string.IsNullOrEmpty(strPrintersDir) || string.IsNullOrEmpty(strPrinter)) ? null : Path.Combine(strPrintersDir, strPrinter);
            if (strPrinterDir == null || !Directory.Exists(strPrinterDir))
            {
                throw new COMException("No printer named " + strPrinter);
            }

            string strText = Path.GetFileName(strFileName).Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
            string strStream = "BT /F1 12 Tf 72 720 Td (" + strText + ") Tj ET";
            string[] strObjects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
                "<< /Length " + strStream.Length + " >>\nstream\n" + strStream + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };

            StringBuilder oPdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder oXref = new StringBuilder("xref\n0 " + (strObjects.Length + 1) + "\n0000000000 65535 f \n");
            for (int i = 0; i < strObjects.Length; i++)
            {
                oXref.Append(oPdf.Length.ToString("D10") + " 00000 n \n");
                oPdf.Append((i + 1) + " 0 obj\n" + strObjects[i] + "\nendobj\n");
            }
            int nXref = oPdf.Length;
            oPdf.Append(oXref).Append("trailer\n<< /Size " + (strObjects.Length + 1) + " /Root 1 0 R >>\nstartxref\n" + nXref + "\n%%EOF\n");

            string strPdf = Path.Combine(strPrinterDir, Path.GetFileNameWithoutExtension(strFileName) + ".pdf");
            File.WriteAllText(strPdf, oPdf.ToString(), Encoding.ASCII);
        }

        /// <summary>
        /// Close does nothing in this stub, whereas Excel closes the workbook.
        /// </summary>
        public void Close(object oSaveChanges, object oFileName, object oRouteWorkbook)
        {
        }
    }
}
