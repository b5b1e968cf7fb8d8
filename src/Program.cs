/*
 * Uploads one local VHD file to Windows Azure storage as a page blob, using a container named
 * after the backup and a blob named after the file. Main reads the command line through
 * GetArguments, rounds the file length up to a 512-byte boundary, creates a page blob of that
 * size, then writes the file in 1 MB pages followed by one shorter tail page. UploadTo,
 * PrettyPrintBytes and UpdateProgress are helpers that Main does not call.
 */
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using CommandLine;
using CommandLine.Text;

namespace VHDAzureBackup
{
    class Program
    {

        const int majorVersion = 0;
        const int minorVersion = 0;

        /// <summary>
        /// Main attaches this handler to Ctrl+C; it leaves the event's Cancel flag unset, so the
        /// process still ends after the message prints.
        /// </summary>
        static ConsoleCancelEventHandler cancelHandler = null;

        /// <summary>
        /// The command line parser fills these public fields by matching the short or long option
        /// names; Required is false on each, so GetArguments checks for missing values itself.
        /// </summary>
        class Options
        {
            [OptionAttribute("n", "backupName", Required = false, HelpText = "Backup Name")]
            public string BlobPath = null;


            [OptionAttribute("a", "storageAccount", Required = false, HelpText = "Windows Azure storage account (as in \"http://<account>.blob.core.windows.net\"). ")]
            public string StorageAccount = null;

            [OptionAttribute("k", "storageKey", Required = false, HelpText = "Windows Azure storage key. ")]
            public string StorageKey = null;


            [OptionAttribute("f", "vhdfile", Required = false, HelpText = "VHD File Name ")]
            public string VhdFile = null;


            [HelpOption(HelpText = "Display this help screen.")]
            public string GetUsage()
            {

                // Builds the help screen shown by the parser, with a heading that carries the
                // version number and usage lines placed before the option list.
                var help = new HelpText(new HeadingInfo("VHDAzureBackup", String.Format("v{0}.{1}", majorVersion, minorVersion)))
                {
                    Copyright = new CopyrightInfo("Sam Example", 2010),
                };
                help.AdditionalNewLineAfterOption = false;
                help.AddPreOptionsLine("Usage: VHDAzureBackup -a myaccount -k e1F4N+... -f c:\\data\\file.vhd -n backupName");
                help.AddPreOptionsLine("\tVHD will then be available at https://myaccount.blob.core.windows.net/backups/backupName/file.vhd");
                help.AddOptions(this);
                return help;
            }
        }

        static void Main(string[] args)
        {

            Stopwatch timer = new Stopwatch();
            timer.Start();

            cancelHandler += (s, e) =>
            {
                Console.WriteLine();
                Console.WriteLine("Canceled by user.  Upload will resume on next run.");
            };
            Console.CancelKeyPress += cancelHandler;


            Options options = null;
            try
            {
                // Either path out of GetArguments with bad input ends the process with exit code
                // 1, so options is non-null after this block.
                options = GetArguments(args);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(string.Format("Invalid arguments.\n{0}", ex.Message));
                Environment.Exit(1);
            }


            using (var inputStream = System.IO.File.OpenRead(options.VhdFile))
            {


                int BLOB_PAGE_SIZE = 1024 * 1024;
                // Whole 1 MB pages only; any tail goes into the remainder write below.
                int pages = (int)(inputStream.Length / BLOB_PAGE_SIZE);
                // Page blob length must be a multiple of 512, so the length rounds down, then up
                // by 512 if bytes are left over. For a 3,145,900-byte file: 6144 × 512 =
                // 3,145,728, plus 512 gives 3,146,240, with 3 pages and a 512-byte remainder.
                long size = (inputStream.Length / 512) * 512;
                if ((inputStream.Length % 512) > 0) {
                    size += 512;
                    Console.WriteLine("Warning : file size adjusted to {0:0,0} (512 boundary)", size);
                }

                Console.WriteLine("File size : {0:0,0}", inputStream.Length);
                Console.WriteLine("Page size : {0:0,0}", BLOB_PAGE_SIZE);
                Console.WriteLine("Pages     : {0}", pages);
                Console.WriteLine("Remainder : {0:0,0}", size - ((long)BLOB_PAGE_SIZE * pages));
                Console.WriteLine("");

                // BlobPath is used as the container name, so this URL names the container.
                string destinationVirtualDirectory = "https://" + options.StorageAccount+ ".blob.core.windows.net/" + options.BlobPath;
                Console.WriteLine("Create blob : {0}", destinationVirtualDirectory);

                var account = new CloudStorageAccount(new StorageCredentialsAccountAndKey(options.StorageAccount, options.StorageKey), true);
                var client = account.CreateCloudBlobClient();


                var containerReference = client.GetContainerReference(options.BlobPath);
                containerReference.CreateIfNotExist();


                // The blob name is the local file name alone; its directory is dropped.
                var fullBlobPath = destinationVirtualDirectory + "/" + Path.GetFileName(inputStream.Name);
                Console.WriteLine("uploading ..."+fullBlobPath);

                CloudPageBlob pageBlob = client.GetPageBlobReference(fullBlobPath);

                pageBlob.Properties.ContentType = "binary/octet-stream";
                // Sets the blob's full length up front; later WritePages calls fill ranges inside
                // it by offset.
                pageBlob.Create(size);


                // One buffer is reused for every full page, and the MemoryStream wraps it without
                // copying.
                byte[] data = new byte[BLOB_PAGE_SIZE];

                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(data))
                {
                    for (int i = 0; i < pages; i++)
                    {
                        Console.WriteLine("Uploading - {0} / {1}", i + 1, pages);
                        inputStream.Read(data, 0, BLOB_PAGE_SIZE);
                        // Rewinds the wrapper so WritePages reads the buffer from its start on
                        // each pass.
                        ms.Seek(0, SeekOrigin.Begin);
                        // Page i lands at byte offset i × 1 MB, computed in long so large files
                        // don't overflow int.
                        pageBlob.WritePages(ms, (long)i * BLOB_PAGE_SIZE);
                    }

                    // Runs only when the rounded size goes past the last full page, i.e. the file
                    // is not a multiple of 1 MB.
                    if (size > ((long)pages * BLOB_PAGE_SIZE)) {
                        int remainder = (int)(size - ((long)pages * BLOB_PAGE_SIZE));
                        // A fresh array starts zeroed, so the bytes past the end of the file (the
                        // padding) are written as zeros.
                        data = new byte[remainder];
                        Console.WriteLine("Last page : {0:0,0}", remainder);
                        Console.WriteLine("Padding   : {0:0,0}", size - inputStream.Length);

                        using (System.IO.MemoryStream lastPageStream = new System.IO.MemoryStream(data))
                        {
                            inputStream.Read(data, 0, remainder);
                            lastPageStream.Seek(0, SeekOrigin.Begin);
                            pageBlob.WritePages(lastPageStream, (long)pages * BLOB_PAGE_SIZE);
                        }
                    }
                    
                }

                Console.WriteLine("Backup Written to : {0}", destinationVirtualDirectory);

            }


        }

        /// <summary>
        /// Prepares a blob directory's container for upload. It raises the process-wide HTTP
        /// connection limit, creates the container if needed, and turns off public access.
        /// </summary>
        public void UploadTo(CloudBlobDirectory directory, string cacheControl, bool overwrite)
        {
            ServicePointManager.DefaultConnectionLimit = 100;
            directory.Container.CreateIfNotExist();

            directory.Container.SetPermissions(new BlobContainerPermissions()
            {
                PublicAccess = BlobContainerPublicAccessType.Off
            });


            Dictionary<string, long> existingFilesInDirectory = new Dictionary<string, long>();

            // When overwrite is false, it does a flat listing of every blob in the whole container
            // with metadata and maps each blob URI to its length.
            if (!overwrite)
            {
                BlobRequestOptions options = new BlobRequestOptions();
                options.UseFlatBlobListing = true;
                options.BlobListingDetails = BlobListingDetails.Metadata;
                CloudBlob blob;
                foreach (IListBlobItem item in directory.Container.ListBlobs(options))
                {
                    // A flat listing returns blobs rather than directory entries, which this cast
                    // relies on.
                    blob = (CloudBlob)item;
                    existingFilesInDirectory[blob.Uri.ToString()] = blob.Properties.Length;
                }
            }
        }



        static Options GetArguments(string[] args)
        {

            Options options = new Options();
            var parser = new CommandLineParser(new CommandLineParserSettings(Console.Error));
            // On a parse failure the parser reports to standard error and the process exits at
            // once. The checks below throw instead, and Main reports those.
            if (!parser.ParseArguments(args, options))
            {
                Environment.Exit(1);
            }

            if (string.IsNullOrEmpty(options.StorageAccount) || string.IsNullOrEmpty(options.StorageKey))
            {
                throw new ArgumentException("Storage account and key must be specified.");
            }

            if (string.IsNullOrEmpty(options.VhdFile))
            {
                throw new ArgumentException("Need a VHD Path");
            }

            if (string.IsNullOrEmpty(options.BlobPath))
            {
                throw new ArgumentException("Need a backup name");
            }
            return options;
        }

        /// <summary>
        /// Formats a byte count using the largest unit it reaches, starting at 1024³ and dividing
        /// by 1024 each step. For example, 1536 is below GB and MB but reaches 1024, giving "1.5
        /// KB".
        /// </summary>
        static string PrettyPrintBytes(long bytes)
        {
            string[] suffix = { "GB", "MB", "KB", "bytes" };
            long unit = (long)Math.Pow(1024, suffix.Length - 1);
            foreach (string s in suffix)
            {
                // A value exactly equal to a unit takes that unit's suffix, so 1 byte gives "1 bytes".
                if (bytes >= unit)
                {
                    return String.Format("{0:##.##} {1}", decimal.Divide(bytes, unit), s);
                }
                unit /= 1024;
            }
            // Reached only when bytes is below 1, such as 0 or a negative value.
            return "0 bytes";
        }

        /// <summary>
        /// Redraws one status line in place. It blanks the current line, writes the status, then
        /// moves the cursor back up so the next call overwrites it. For example, 50 of 200 shows
        /// 25.00% complete.
        /// </summary>
        static void UpdateProgress(long transferred, long total)
        {
            int windowWidth = Console.WindowWidth - 1;
            Console.Write(" ".PadRight(windowWidth, ' '));
            Console.SetCursorPosition(0, Console.CursorTop);
            Console.WriteLine(String.Format("\tUploaded {0} of {1} ({2:0.00}% complete).", PrettyPrintBytes(transferred), PrettyPrintBytes(total), transferred * 100d / total));
            Console.SetCursorPosition(0, Console.CursorTop - 1);

        }
    }
}
