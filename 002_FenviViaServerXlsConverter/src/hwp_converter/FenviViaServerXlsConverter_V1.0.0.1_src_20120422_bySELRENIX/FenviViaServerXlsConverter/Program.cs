/*
 * Converts an .xls or .xlsx workbook to PDF by printing it through Excel automation to a named
 * printer, then collecting the PDF that printer writes into a folder. Main reads the command-line
 * switches and checks the serial and the paths. It creates the output directory, calls fnConvert,
 * and both prints and returns the numeric code. fnConvert clears old PDFs from the printer folder
 * with fnDeleteFileInFolder and prints. It then polls that folder once a second through
 * fnGetMakePDFFile and moves the PDF it finds to the output path. Any PDF already in that folder
 * would be taken as the result, so nothing else should write PDFs there during a run.
 */
using System;
using System.Reflection;
using Microsoft.Office.Interop.Excel;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace FenviViaServerXlsConverter
{
    class Program
    {
        static int Main(string[] args)
        {
            const int NEW_FF_IN_SUCC = 11111;
            const int NEW_FF_NO_EXIST = 31131;
            const int NEW_FF_NO_INPUT = 31139;
            const int NEW_FF_WRONG_SERIAL = 31147;

            string strVersion = "1.0.0.1";

            int result = NEW_FF_IN_SUCC;
            string strKey = string.Empty;
            string strInFile = string.Empty;
            string strOutFile = string.Empty;
            string strPrinterName = string.Empty;
            string strPrinterPath = string.Empty;
            int nOverwrite = 0;
            // Each unit is one polling round of about one second, so the default of 600 waits
            // roughly ten minutes for the printed PDF.
            int nTimeOut = 600;

            // -ver is honoured only as the sole argument; mixed with other switches it is ignored
            // like any unknown switch.
            if ((args.Length == 1) && (args[0] == "-ver"))
            {
                Console.WriteLine("version : {0}\n", strVersion);
                return NEW_FF_IN_SUCC;
            }

            for (int i = 0; i < args.Length; i++)
            {
                // Each switch takes the following argument as its value, and a switch at the end
                // with no value is skipped. A repeated switch keeps its last value.
                if (args[i] == "-serial" && (i + 1) < args.Length)
                {
                    strKey = args[++i];
                }
                else if (args[i] == "-infile" && (i + 1) < args.Length)
                {
                    strInFile = args[++i];
                }
                else if (args[i] == "-outfile" && (i + 1) < args.Length)
                {
                    strOutFile = args[++i];
                }
                else if (args[i] == "-printername" && (i + 1) < args.Length)
                {
                    strPrinterName = args[++i];
                }
                else if (args[i] == "-printerpath" && (i + 1) < args.Length)
                {
                    strPrinterPath = args[++i];
                }
                else if (args[i] == "-overwrite" && (i + 1) < args.Length)
                {
                    // Only the value 1 makes fnConvert delete an existing output file; any other
                    // number picks a new numbered name instead.
                    nOverwrite = Convert.ToInt32(args[++i]);
                }
                else if (args[i] == "-timeout" && (i + 1) < args.Length)
                {
                    nTimeOut = Convert.ToInt32(args[++i]);
                }
            }

            if (strKey == string.Empty)
            {
                Console.WriteLine("{0}\n", NEW_FF_WRONG_SERIAL);
                return NEW_FF_WRONG_SERIAL;
            }
            else if (strKey != "fenvivia")
            {
                Console.WriteLine("{0}\n", NEW_FF_WRONG_SERIAL);
                return NEW_FF_WRONG_SERIAL;
            }

            if ((strInFile == string.Empty) || (strOutFile == string.Empty))
            {
                Console.WriteLine("{0}\n", NEW_FF_NO_INPUT);
                return NEW_FF_NO_INPUT;
            }

            if (!File.Exists(strInFile))
            {
                Console.WriteLine("{0}\n", NEW_FF_NO_EXIST);
                return NEW_FF_NO_EXIST;
            }

            // The output folder is created up front so that the later File.Move into it has a
            // target directory.
            FileInfo oFi = new FileInfo(strOutFile);
            if (!Directory.Exists(oFi.DirectoryName))
            {
                Directory.CreateDirectory(oFi.DirectoryName);
            }

            result = fnConvert(strPrinterName, strPrinterPath, strInFile, strOutFile, nOverwrite, nTimeOut, strKey);

            Console.WriteLine("{0}\n", result);
            return result;
        }

        public static int fnConvert( string strPrinterName, string strPrinterPath, string strInput, string strOutput, int nOverwrite, int nTimeOut, string strKey )
        {
            const int NEW_FF_IN_SUCC = 11111;
            const int NEW_FF_IN_QUIT = 21311;
            const int NEW_FF_IN_NO_EXT = 21319;
            const int NEW_FF_IN_NO_QUIT = 21321;
            const int NEW_FF_IN_DOES_NOT_INSTALLED_EXCEL = 21323;
            const int NEW_FF_IN_UNKNOWN_ERR = 19999;

            int nRtn = NEW_FF_IN_UNKNOWN_ERR;
            string strPDFName = "";

            // string.Empty and "" are the same value, so each pair of tests checks one condition.
            if (strInput == string.Empty || strInput == "" || strOutput == string.Empty || strOutput == "" || strKey == string.Empty || strKey == "")
                return NEW_FF_IN_QUIT;

            string strExtn = Path.GetExtension(strInput);
            // The comparison is lowercased, so ".XLSX" passes, while an input with no extension
            // yields an empty string and is rejected.
            if ((strExtn.ToLower() != ".xls") && (strExtn.ToLower() != ".xlsx"))
            {
                return NEW_FF_IN_NO_EXT;
            }

            // GetValue returns null when the key is missing and the supplied default "NULL" when
            // the value is missing. Either result is treated as the program not being installed.
            string strRegPolicy = (string)Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\.xls", "Content Type", "NULL");
            if (strRegPolicy == null || strRegPolicy == "NULL")
                return NEW_FF_IN_DOES_NOT_INSTALLED_EXCEL;

            if ( File.Exists( strOutput ) )
            {
				if ( nOverwrite == 1)
				{
					File.Delete( strOutput );
				}
				else
				{
					// Probes numbered names until one is free. For example, with report.pdf and
					// report(1).pdf both present, the output becomes report(2).pdf.
					bool Bexist = true;
					string strNewFileName = string.Empty;
					string strDir = System.IO.Path.GetDirectoryName(strOutput);
					string strFileName = System.IO.Path.GetFileNameWithoutExtension(strOutput);
					string strExt = System.IO.Path.GetExtension(strOutput);
					
					int idx = 1;
					while(Bexist)
					{
						strNewFileName = System.IO.Path.Combine(strDir, strFileName + "(" + idx.ToString() + ")" + strExt);
						Bexist = File.Exists(strNewFileName);
						idx++;
					}
					strOutput = strNewFileName;
				}
			}

            try
            {
                // convert 폴더내의 기존 파일 삭제.
                fnDeleteFileInFolder( strPrinterPath );
            }
            catch
            {
            }
			
			Application ClassExcel = new Microsoft.Office.Interop.Excel.ApplicationClass();
            Workbook oDoc = null;
            object oMissing = Type.Missing;
            try
            {
                oDoc = ClassExcel.Workbooks.Open(strInput, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing, oMissing);
                // The fourth argument turns off print preview, and the fifth names the printer.
                // Failures here are swallowed, so a failed print only shows up later as the
                // polling timeout.
                oDoc.PrintOut(oMissing, oMissing, oMissing, false, strPrinterName, oMissing, oMissing, oMissing);
            }
            catch (System.Exception)
            {
            }
            finally
            {
                if (oDoc != null)
                {
                    // Closing with false discards any changes instead of prompting to save.
                    oDoc.Close(false, oMissing, oMissing);
                    oDoc = null;
                }

                if (ClassExcel != null)
                {
                    ClassExcel.Quit();
                    ClassExcel = null;
                }

                // Two collect and finalizer rounds release the COM wrappers, so the Excel process
                // is not kept alive by references left in this process.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }

            bool bIsSuccess = false;
            int nTryCount = 0;
            while (!bIsSuccess)
            {
                // The wait comes before every check, so even an instant result takes at least one
                // second.
                Thread.Sleep(1000);
                nTryCount++;

                try
                {
                    if (fnGetMakePDFFile(strPrinterPath, out strPDFName) == 0)
                    {
                        if (File.Exists(strPDFName))
                        {
                            // If the printer still holds the file, or the move fails for any other
                            // reason, the exception is caught and the next round retries.
                            File.Move(strPDFName, strOutput);
                            bIsSuccess = true;
                            nRtn = NEW_FF_IN_SUCC;
                        }
                    }
                }
                catch
                {               
                    bIsSuccess = false;
                }               

                // With nTimeOut of 600, the loop gives up after the 601st failed check and returns
                // the no-quit code.
                if (!bIsSuccess && nTryCount > nTimeOut)
                {
                    bIsSuccess = true;
                    nRtn = NEW_FF_IN_NO_QUIT;
                }
            }         
            return nRtn;
        }

        public static void fnDeleteFileInFolder( string strInFolder )
        {
            DirectoryInfo diInput = new DirectoryInfo( strInFolder );

            // Only .pdf files directly in the folder are removed; subfolders and other file types
            // are left alone.
            foreach ( FileInfo fiConv in diInput.GetFiles( "*.pdf" ) )
            {
                File.Delete(Path.Combine(strInFolder, fiConv.Name));
            }
        }

        public static int fnGetMakePDFFile(string strInFolder, out string strResult)
        {
            DirectoryInfo diInput = new DirectoryInfo(strInFolder);
            strResult = "";

            // Returns 0 with the first PDF that GetFiles lists, in no guaranteed order, or -1 with
            // an empty name when none exists yet.
            foreach (FileInfo fiConv in diInput.GetFiles("*.pdf"))
            {
                strResult = Path.Combine(strInFolder, fiConv.Name);
                return 0;
            }

            return -1;
        }
    }
}
