/*
 * Entry point that reads up to four positional command-line values: input path, output path, type
 * and an optional log path. Three book_* types open the input with BookToXml and export one list
 * to the output path, logging failures and setting exit code 1. Every other type, including an
 * empty one, goes through Converter.StartConvert.
 */
using System;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.IO;
using System.Xml.Schema;
using System.Xml.Xsl;
using System.Runtime.Serialization.Formatters.Binary;

using SeasonWorkshop.BookCore;
using SeasonWorkshop.BookCore.Book.Data;
using SeasonWorkshop.BookCore.Book.View;

using SeasonWorkshop.BookWindows;
using SeasonWorkshop.BookWindows.BookItem.View;
using SeasonWorkshop.BookWindows.BookItem.Chart;
using SeasonWorkshop.BookWindows.BookItem.Report;
using SeasonWorkshop.BookWindows.BookItem.Schedule;
using VistaDB;

namespace Converter21
{
    static class Program
    {
        /// <summary>
        /// 應用程式的主要進入點。
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            string inputFile = "";
            string outputFile = "";
            string classType = "";

            // Called once before any branch, so it always precedes every book or object
            // conversion.
            SeasonWorkshop.BookCore.VistaDBBook.BookDB.UpdateInfo("bf9ae356-b314-474c-ae98-c230c1e5260b");

            // Index 0 is the program path, so the values start at 1 and missing ones stay empty.
            // For example, with only input and output given, classType is "" and the Converter
            // branch writes a file holding just an empty root.
            if (Environment.GetCommandLineArgs().Length >= 2)
                inputFile = Environment.GetCommandLineArgs()[1];
            if (Environment.GetCommandLineArgs().Length >= 3)
                outputFile = Environment.GetCommandLineArgs()[2];
            if (Environment.GetCommandLineArgs().Length >= 4)
                classType = Environment.GetCommandLineArgs()[3];
            
            // LogFile is set only when a fifth element exists; otherwise WriteLog does nothing.
            if (Environment.GetCommandLineArgs().Length >= 5)
                LogFile = Environment.GetCommandLineArgs()[4];

            // Created for every run but used only in the final else branch.
            Converter converter = new Converter(inputFile, outputFile, classType);
            // The comparisons ignore case. Book-export errors go only to the log file with a
            // branch-specific prefix, not to a message box, so without a log path the exit code is
            // the only sign of failure.
            if (string.Compare("book_layout_list", classType, true) == 0)
            {
                try
                {
                    var bookToXml = new BookToXml();
                    bookToXml.OpenBook(inputFile);
                    bookToXml.ExportLayoutList(outputFile);
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    WriteLog("ex:layout:" + ex.Message);
                }
            }
            else if (string.Compare("book_field_type", classType, true) == 0)
            {
                try
                {
                    var bookToXml = new BookToXml();
                    bookToXml.OpenBook(inputFile);
                    bookToXml.ExportFieldType(outputFile);
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    WriteLog("ex:fieldtype" + ex.Message);
                }
            }
            else if (string.Compare("book_image_gallery", classType, true) == 0)
            {
                try
                {
                    var bookToXml = new BookToXml();
                    bookToXml.OpenBook(inputFile);
                    bookToXml.ExportImageGallery(outputFile);
                }
                catch (Exception ex)
                {
                    Environment.ExitCode = 1;
                    WriteLog("ex:gallery" + ex.Message);
                }
            }
            else
            {
                converter.StartConvert();
            }
        }

        /// <summary>
        /// Empty means logging is off.
        /// </summary>
        private static string LogFile = "";

        /// <summary>
        /// Each entry is appended as one line: a bracketed local timestamp in yyyy/MM/dd HH:mm:ss
        /// form, "(ver21)", the message and CRLF. Exceptions while writing are swallowed, so a bad
        /// log path cannot stop the run or change the exit code.
        /// </summary>
        public static void WriteLog(string pMessage)
        {

            if (!string.IsNullOrEmpty(LogFile))
            {
                try
                {
                    File.AppendAllText(LogFile, string.Format("[{0:yyyy/MM/dd HH:mm:ss}] (ver21) {1}\r\n", DateTime.Now, pMessage));

                }
                catch (Exception)
                {
                }
            }
        }



    }
}
