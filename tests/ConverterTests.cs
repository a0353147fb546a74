/*
 * These tests exercise the xls-to-PDF converter in two ways. CommandLineTests starts the built
 * assembly under mono and checks its printed output and exit code for the version flag and for a
 * missing or wrong serial. ConvertTests calls Program.fnConvert directly, skipping the serial
 * check, and lets the Excel stub "print" into a temporary printer folder. Each test instance gets
 * its own GUID-named temporary folder, and Dispose deletes it. ConvertTests also changes
 * process-wide state: the PRINTERS_DIR variable and the Content Type value of
 * HKEY_CLASSES_ROOT\.xls. It records both in its constructor and restores them in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using FenviViaServerXlsConverter;
using Microsoft.Win32;
using Xunit;

namespace FenviVia.Tests
{
    public class CommandLineTests : IDisposable
    {
        /// <summary>
        /// xUnit creates one instance per test, so each test works in a fresh folder that Dispose
        /// removes with everything in it.
        /// </summary>
        private readonly string strDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        public void Dispose()
        {
            Directory.Delete(strDir, true);
        }

        /// <summary>
        /// The method reads standard output to the end before WaitForExit. If it waited first, a
        /// child that fills the pipe could block forever.
        /// </summary>
        private static string fnRun(string strArgs, out int nExitCode)
        {
            ProcessStartInfo oInfo = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + strArgs);
            oInfo.UseShellExecute = false;
            oInfo.RedirectStandardOutput = true;
            using (Process oProcess = Process.Start(oInfo))
            {
                string strOutput = oProcess.StandardOutput.ReadToEnd();
                oProcess.WaitForExit();
                nExitCode = oProcess.ExitCode;
                return strOutput;
            }
        }

        [Fact]
        public void VerPrintsTheVersion()
        {
            int nExitCode;
            Assert.Equal("version : 1.0.0.1", fnRun("-ver", out nExitCode).Trim());
            // The test expects the program's code 11111 reduced modulo 256 (11111 % 256 = 103),
            // since only that part reaches the exit status here.
            Assert.Equal(11111 % 256, nExitCode);
        }

        [Theory]
        [InlineData("")]
        [InlineData("-serial not-the-serial")]
        public void AMissingOrWrongSerialConvertsNothing(string strSerial)
        {
            string strInFile = Path.Combine(strDir, "book.xls");
            string strOutFile = Path.Combine(strDir, "out", "book.pdf");
            File.WriteAllText(strInFile, "workbook");

            int nExitCode;
            string strOutput = fnRun(strSerial + " -infile \"" + strInFile + "\" -outfile \"" + strOutFile + "\" -printername PDF -printerpath \"" + strDir + "\" -timeout 1", out nExitCode);

            // An empty serial and a wrong serial behave the same way. Each prints 31147 (exit
            // status 31147 % 256 = 171) and writes no PDF.
            Assert.Equal("31147", strOutput.Trim());
            Assert.Equal(31147 % 256, nExitCode);
            Assert.False(File.Exists(strOutFile));
        }
    }

    // fnConvert sits behind the serial check: these tests begin there, as Main hands on to it.
    public class ConvertTests : IDisposable
    {
        private const string strKey = "customer-serial";
        private const string strXlsKey = @"HKEY_CLASSES_ROOT\.xls";
        /// <summary>
        /// Only the path is set here. The constructor creates the folder as a side effect of
        /// creating the printer folder inside it.
        /// </summary>
        private readonly string strDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string strPrinterPath;
        private readonly bool bXlsKeyExisted;
        private readonly object oSavedContentType;

        public ConvertTests()
        {
            // PRINTERS_DIR plus the printer name "PDF" gives this same folder. The stub therefore
            // writes its PDF exactly where fnConvert is told to look through strPrinterPath.
            strPrinterPath = Path.Combine(strDir, "printers", "PDF");
            Directory.CreateDirectory(strPrinterPath);
            Environment.SetEnvironmentVariable("PRINTERS_DIR", Path.Combine(strDir, "printers"));
            File.WriteAllText(Path.Combine(strDir, "book.xls"), "workbook");
            File.WriteAllText(Path.Combine(strDir, "book.xlsx"), "workbook");

            // The constructor notes whether the key existed and what Content Type it held before
            // overwriting it, so Dispose can put back precisely what was there.
            using (RegistryKey oKey = Registry.ClassesRoot.OpenSubKey(".xls"))
            {
                bXlsKeyExisted = oKey != null;
            }
            oSavedContentType = Registry.GetValue(strXlsKey, "Content Type", null);
            // The .xls tests depend on this value being present. Removing it makes the conversion
            // give 21323 instead.
            Registry.SetValue(strXlsKey, "Content Type", "application/vnd.ms-excel");
        }

        public void Dispose()
        {
            // There are three cases to restore. A saved value is written back. A key that existed
            // without the value loses only the value. A key that the constructor created is
            // deleted entirely.
            if (oSavedContentType != null)
            {
                Registry.SetValue(strXlsKey, "Content Type", oSavedContentType);
            }
            else if (bXlsKeyExisted)
            {
                fnUnregisterXls();
            }
            else
            {
                Registry.ClassesRoot.DeleteSubKeyTree(".xls", false);
            }
            Environment.SetEnvironmentVariable("PRINTERS_DIR", null);
            Directory.Delete(strDir, true);
        }

        /// <summary>
        /// This removes only the Content Type value and keeps the key. Passing false means a
        /// missing value throws nothing. A test also calls it to make .xls look unregistered.
        /// </summary>
        private static void fnUnregisterXls()
        {
            using (RegistryKey oKey = Registry.ClassesRoot.OpenSubKey(".xls", true))
            {
                oKey.DeleteValue("Content Type", false);
            }
        }

        /// <summary>
        /// The wrapper fixes the printer path and the serial key, and resolves the input and output
        /// names inside strDir. nOverwrite chooses between keeping and replacing an existing
        /// output.
        /// </summary>
        private int fnConvert(string strPrinterName, string strInput, string strOutput, int nOverwrite, int nTimeOut)
        {
            return Program.fnConvert(strPrinterName, strPrinterPath, Path.Combine(strDir, strInput), Path.Combine(strDir, strOutput), nOverwrite, nTimeOut, strKey);
        }

        [Fact]
        public void AWorkbookConvertsToThePdfThatTheOutputNames()
        {
            // 11111 is the success code. After success the printer folder is empty, because the
            // produced PDF was moved to the output path rather than copied.
            Assert.Equal(11111, fnConvert("PDF", "book.xls", "out.pdf", 0, 10));

            string strPdf = File.ReadAllText(Path.Combine(strDir, "out.pdf"));
            Assert.StartsWith("%PDF-", strPdf);
            Assert.Contains("(book.xls)", strPdf);
            Assert.Empty(Directory.GetFiles(strPrinterPath));

            // A PDF that is moved out on the last try is a success too.
            Assert.Equal(11111, fnConvert("PDF", "book.xls", "last.pdf", 0, 0));
            Assert.True(File.Exists(Path.Combine(strDir, "last.pdf")));
        }

        [Fact]
        public void AnExistingOutputIsKeptUnderANewNameOrReplacedWithOverwrite()
        {
            string strOutFile = Path.Combine(strDir, "out.pdf");
            File.WriteAllText(strOutFile, "earlier");
            // A leftover PDF in the printer folder must not be taken as the new print. The outputs
            // below are checked to contain "(book.xlsx)".
            File.WriteAllText(Path.Combine(strPrinterPath, "stale.pdf"), "left from an earlier print");

            // With nOverwrite 0, the existing out.pdf stays untouched and the new PDF is saved as
            // out(1).pdf.
            Assert.Equal(11111, fnConvert("PDF", "book.xlsx", "out.pdf", 0, 10));
            Assert.Equal("earlier", File.ReadAllText(strOutFile));
            Assert.Contains("(book.xlsx)", File.ReadAllText(Path.Combine(strDir, "out(1).pdf")));

            // With nOverwrite 1, out.pdf is replaced, so no out(2).pdf appears.
            Assert.Equal(11111, fnConvert("PDF", "book.xlsx", "out.pdf", 1, 10));
            Assert.Contains("(book.xlsx)", File.ReadAllText(strOutFile));
            Assert.False(File.Exists(Path.Combine(strDir, "out(2).pdf")));
        }

        [Fact]
        public void WhatCannotBeConvertedGivesItsCode()
        {
            File.WriteAllText(Path.Combine(strDir, "book.csv"), "a,b");
            // Each failure has its own code: 21319 for a .csv input, 21321 for a printer with no
            // folder (the stub throws COMException), and 21323 for an .xls whose Content Type was
            // removed.
            Assert.Equal(21319, fnConvert("PDF", "book.csv", "out.pdf", 0, 10));

            Assert.Equal(21321, fnConvert("NoSuchPrinter", "book.xls", "out.pdf", 0, 1));

            fnUnregisterXls();
            Assert.Equal(21323, fnConvert("PDF", "book.xls", "out.pdf", 0, 10));
            // A failed conversion leaves no output file behind.
            Assert.False(File.Exists(Path.Combine(strDir, "out.pdf")));
        }
    }
}
