/*
 * Prints PDF files on Windows printers using settings kept in a JSON file. Main parses the command
 * line with two subcommands. The "config" command opens the system print dialog, seeded from a
 * JSON file or from the default printer and page settings, and can write the confirmed choices
 * back out. The "pdf" command loads a PDF through PdfiumViewer, applies the same settings and
 * prints it. Both commands carry settings in PrintConfig and share loadConfigFile and
 * writeConfigFile for the JSON round trip. A named mutex lets one process at a time run; any other
 * process exits with 0 and does nothing.
 */
using Microsoft.Extensions.CommandLineUtils;
using System;
using System.Drawing.Printing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows.Forms;
using PdfiumViewer;
using System.Threading;

namespace RaldeFen
{
    class Program
    {
        static int Main(string[] args)
        {
            // Passing false makes the parser keep unexpected arguments instead of throwing on
            // them; each Command call passes false for the same reason.
            var app = new CommandLineApplication(false);
            {
                app.Name = "RaldeFen";
                app.HelpOption("-?|-h|--help");
                // Options are declared here but read only inside OnExecute, after parsing has
                // filled them. For example, "config -i a.json -o b.json" loads a.json, shows the
                // dialog and saves to b.json. Without -i it starts from defaults; without -o
                // nothing is saved.
                app.Command("config", (command) =>
                    {
                        command.Description = "Show printer config dialog";
                        command.HelpOption("-?|-h|--help");
                        var inputFilePath = command.Option("-i|--input <filepath>", "Input config json file path", CommandOptionType.SingleValue);
                        var outputFilePath = command.Option("-o|--output <filepath>", "Output config json file path", CommandOptionType.SingleValue);
                        command.OnExecute(() =>
                        {
                            // Value() gives null for an absent option, and both helpers treat null
                            // or empty paths as "not given".
                            return configCommand(inputFilePath.Value(), outputFilePath.Value());
                        });
                    },
                    false
                );
                app.Command("pdf", (command) =>
                    {
                        command.Description = "Print pdf file";
                        command.HelpOption("-?|-h|--help");
                        var pdfFilePath = command.Option("-f|--file <filepath>", "Pdf file path", CommandOptionType.SingleValue);
                        var configFilePath = command.Option("-c|--config <filepath>", "Config json file path", CommandOptionType.SingleValue);
                        command.OnExecute(() =>
                        {
                            return pdfCommand(pdfFilePath.Value(), configFilePath.Value());
                        });
                    },
                    false
                );
                // Runs only when no subcommand is given and prints the assembly title and a
                // three-part version such as 1.2.3.
                app.OnExecute(() =>
                {
                    var asm = Assembly.GetExecutingAssembly();
                    var name = asm.GetCustomAttribute<AssemblyTitleAttribute>().Title;
                    var version = asm.GetName().Version.ToString(3);
                    Console.WriteLine($"{name} {version}");
                    return 0;
                });
            }
            {
                // The name is shared across processes. initiallyOwned is false, so ownership comes
                // only from the WaitOne below.
                var mutex = new Mutex(false, "RaldeFen");
                bool mutexOwned = false;
                try
                {
                    try
                    {
                        // A zero timeout tests the mutex without blocking and returns false at
                        // once if another process holds it.
                        mutexOwned = mutex.WaitOne(0, false);
                    }
                    catch (AbandonedMutexException)
                    {
                        // An abandoned mutex means its previous owner exited without releasing it;
                        // the wait still hands ownership to this thread.
                        mutexOwned = true;
                    }
                    if (!mutexOwned)
                    {
                        // A second instance exits silently with the success code rather than an
                        // error.
                        return 0;
                    }
                    return app.Execute(args);
                }
                finally
                {
                    // ReleaseMutex throws when called by a thread that does not own the mutex,
                    // hence the guard. Close always frees the handle.
                    if (mutexOwned) mutex.ReleaseMutex();
                    mutex.Close();
                }
            }
        }

        /// <summary>
        /// Returns 1 only when the input config cannot be loaded or the output cannot be written.
        /// OK without -o and Cancel both return 0.
        /// </summary>
        static int configCommand(string inputPath, string outputPath)
        {
            var printDialog = new System.Windows.Forms.PrintDialog();
            printDialog.Document = new PrintDocument();

            var config = (string.IsNullOrEmpty(inputPath)) ? new PrintConfig() : loadConfigFile(inputPath);
            if (config == null) // fail
            {
                return 1;
            }
            // This copy into the dialog mirrors the copy back out below, the copy in pdfCommand
            // and the PrintConfig constructor. A new setting must be added to all four places or
            // it will be lost on the way.
            printDialog.PrinterSettings.PrinterName = config.PrinterName;
            printDialog.Document.DefaultPageSettings.PaperSize = config.PaperSize;
            printDialog.Document.DefaultPageSettings.Landscape = config.Landscape;
            printDialog.Document.DefaultPageSettings.Margins = config.Margins;
            printDialog.Document.DefaultPageSettings.PaperSource = config.PaperSource;
            printDialog.Document.DefaultPageSettings.PrinterResolution = config.PrinterResolution;
            printDialog.PrinterSettings.Copies = config.Copies;
            printDialog.PrinterSettings.Collate = config.Collate;
            printDialog.Document.DefaultPageSettings.Color = config.Color;
            printDialog.PrinterSettings.Duplex = config.Duplex;
            printDialog.PrinterSettings.PrintToFile = config.PrintToFile;

            // On Cancel the edited values are dropped and no file is touched.
            if (printDialog.ShowDialog() == DialogResult.OK)
            {
                config.PrinterName = printDialog.PrinterSettings.PrinterName;
                config.PaperSize = printDialog.Document.DefaultPageSettings.PaperSize;
                config.Landscape = printDialog.Document.DefaultPageSettings.Landscape;
                config.Margins = printDialog.Document.DefaultPageSettings.Margins;
                config.PaperSource = printDialog.Document.DefaultPageSettings.PaperSource;
                config.PrinterResolution = printDialog.Document.DefaultPageSettings.PrinterResolution;
                config.Copies = printDialog.PrinterSettings.Copies;
                config.Collate = printDialog.PrinterSettings.Collate;
                config.Color = printDialog.Document.DefaultPageSettings.Color;
                config.Duplex = printDialog.PrinterSettings.Duplex;
                config.PrintToFile = printDialog.PrinterSettings.PrintToFile;
                if (!string.IsNullOrEmpty(outputPath))
                {
                    if (!writeConfigFile(outputPath, config)) // fail
                    {
                        return 1;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 if the PDF or the config cannot be loaded, otherwise prints and returns 0.
        /// </summary>
        static int pdfCommand(string pdfPath, string configPath)
        {
            PrintDocument pd;
            try
            {
                // Any exception from loading the PDF or building its PrintDocument is reported as
                // a load failure.
                pd = PdfDocument.Load(pdfPath).CreatePrintDocument();
                // StandardPrintController sends pages straight to the printer.
                pd.PrintController = new StandardPrintController();
            }
            catch (System.Exception)
            {
                System.Console.WriteLine("Error: Cannot load pdf file.");
                return 1;
            }

            // Uses the same rule as configCommand: no config path means the current default
            // printer and page settings.
            var config = (string.IsNullOrEmpty(configPath)) ? new PrintConfig() : loadConfigFile(configPath);
            if (config == null) // fail
            {
                return 1;
            }
            pd.PrinterSettings.PrinterName = config.PrinterName;
            pd.DefaultPageSettings.PaperSize = config.PaperSize;
            pd.DefaultPageSettings.Landscape = config.Landscape;
            pd.DefaultPageSettings.Margins = config.Margins;
            pd.DefaultPageSettings.PaperSource = config.PaperSource;
            pd.DefaultPageSettings.PrinterResolution = config.PrinterResolution;
            pd.PrinterSettings.Copies = config.Copies;
            pd.PrinterSettings.Collate = config.Collate;
            pd.DefaultPageSettings.Color = config.Color;
            pd.PrinterSettings.Duplex = config.Duplex;
            pd.PrinterSettings.PrintToFile = config.PrintToFile;
            pd.Print();

            return 0;
        }

        /// <summary>
        /// Returns null after printing an error message on any failure; callers turn null into exit
        /// code 1.
        /// </summary>
        static PrintConfig loadConfigFile(string path)
        {
            PrintConfig config = new PrintConfig();
            try
            {
                string json;
                using (var sr = new StreamReader(path, new UTF8Encoding(false)))
                {
                    json = sr.ReadToEnd();
                }
                // The serializer calls the PrintConfig constructor first and then sets only the
                // properties present in the JSON. A file holding just {"Copies":2} therefore gives
                // the default printer with two copies.
                config = JsonSerializer.Deserialize<PrintConfig>(json);
            }
            catch (System.Exception)
            {
                System.Console.WriteLine("Error: Cannot load config file.");
                return null;
            }
            // A file whose content is the JSON literal null deserializes without error to null, so
            // it is caught here instead.
            if (config == null)
            {
                System.Console.WriteLine("Error: Loaded config file is null.");
                return null;
            }
            return config;
        }

        /// <summary>
        /// Overwrites any existing file with UTF-8 text without a byte order mark, and returns
        /// false after printing an error if anything throws.
        /// </summary>
        static bool writeConfigFile(string path, PrintConfig config)
        {
            try
            {
                var options = new JsonSerializerOptions()
                {
                    Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
                    WriteIndented = true,
                };
                string json = JsonSerializer.Serialize(config, options);
                using (var sw = new StreamWriter(path, false, new UTF8Encoding(false)))
                {
                    sw.Write(json);
                }
            }
            catch (System.Exception)
            {
                System.Console.WriteLine("Error: Cannot write config file.");
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Holds every setting the two commands carry between dialog, file and print job. It is
    /// serialized through its public properties, so PaperSize, Margins, PaperSource and
    /// PrinterResolution become nested JSON objects.
    /// </summary>
    class PrintConfig
    {
        public string PrinterName { get; set; }
        public PaperSize PaperSize { get; set; }
        public bool Landscape { get; set; }
        public Margins Margins { get; set; }
        public PaperSource PaperSource { get; set; }
        public PrinterResolution PrinterResolution { get; set; }
        /// <summary>
        /// Short matches the type of PrinterSettings.Copies, so values copy both ways without
        /// conversion.
        /// </summary>
        public short Copies { get; set; }
        public bool Collate { get; set; }
        public bool Color { get; set; }
        public Duplex Duplex { get; set; }
        public bool PrintToFile { get; set; }

        /// <summary>
        /// Fresh PrinterSettings and PageSettings reflect the current default printer, so both a
        /// missing config and the fields absent from a loaded one fall back to system defaults.
        /// </summary>
        public PrintConfig()
        {
            var printerSettings = new PrinterSettings();
            var pageSettings = new PageSettings();

            this.PrinterName = printerSettings.PrinterName;
            this.PaperSize = pageSettings.PaperSize;
            this.Landscape = pageSettings.Landscape;
            this.Margins = pageSettings.Margins;
            this.PaperSource = pageSettings.PaperSource;
            this.PrinterResolution = pageSettings.PrinterResolution;
            this.Copies = printerSettings.Copies;
            this.Collate = printerSettings.Collate;
            this.Color = pageSettings.Color;
            this.Duplex = printerSettings.Duplex;
            this.PrintToFile = printerSettings.PrintToFile;
        }
    }
}
