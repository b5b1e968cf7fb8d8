using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Microsoft.WindowsAzure;
using Xunit;

namespace VHDAzureBackup.Tests
{
    // Runs the built program as a user does, against the emulator that stubs/azurite/start brings up.
    public class ProgramTests
    {
        const string Account = "devstoreaccount1";
        const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        static readonly BlobServiceClient service = new BlobServiceClient(new Uri("https://devstoreaccount1.blob.core.windows.net"), new StorageSharedKeyCredential(Account, Key));

        static Process Start(params string[] args)
        {
            // VHDAzureBackup.dll is looked for in the test's output directory, and both streams
            // are redirected so Run can read them.
            return Process.Start(new ProcessStartInfo("dotnet", args.Prepend("VHDAzureBackup.dll")) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppContext.BaseDirectory });
        }

        static (int exitCode, string output, string error) Run(params string[] args)
        {
            using (var process = Start(args))
            {
                // Standard error is read in the background while standard output is read to the
                // end, so neither pipe can fill up and block the child while the other is being
                // waited on.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every option here must be followed by a value, which is stored as a string,
                // unlike the library, which reads a bool option as a switch with no value and
                // converts each value to its field's type; here a field of another type makes
                // SetValue throw.
                return (process.ExitCode, output, error.Result);
            }
        }

        static string NewName()
        {
            return "t" + Guid.NewGuid().ToString("N");
        }

        static string[] BackupArguments(string file, string container)
        {
            return new[] { "-a", Account, "-k", Key, "-f", file, "-n", container };
        }

        // Backs the data up from a new file into the container; returns the output and the blob.
        static (int exitCode, string output, BlobClient blob) Backup(byte[] data, string container)
        {
            var file = Path.Combine(Path.GetTempPath(), NewName() + ".vhd");
            File.WriteAllBytes(file, data);
            var result = Run(BackupArguments(file, container));
            return (result.exitCode, result.output, service.GetBlobContainerClient(container).GetBlobClient(Path.GetFileName(file)));
        }

        [Fact]
        public void HelpScreenGoesToStandardErrorWithExitCode1()
        {
            var result = Run("--help");
            Assert.Equal(1, result.exitCode);
            Assert.Contains("VHDAzureBackup v0.0", result.error);
            Assert.Contains("Usage: VHDAzureBackup -a myaccount -k e1F4N+... -f c:\\data\\file.vhd -n backupName", result.error);
            Assert.Contains("-k, --storageKey", result.error);
        }

        [Fact]
        public void ArgumentErrorsExitWith1()
        {
            var noKey = Run("-a", Account, "-f", "disk.vhd");
            // One missing argument is reported per run, checked in the order key, file, backup
            // name; the exact text, with "\n" endings, is compared.
            Assert.Equal((1, "Invalid arguments.\nStorage account and key must be specified.\n"), (noKey.exitCode, noKey.error));
            var noFile = Run("-a", Account, "-k", Key);
            Assert.Equal((1, "Invalid arguments.\nNeed a VHD Path\n"), (noFile.exitCode, noFile.error));
            var noName = Run("-a", Account, "-k", Key, "-f", "disk.vhd");
            Assert.Equal((1, "Invalid arguments.\nNeed a backup name\n"), (noName.exitCode, noName.error));
            var unknown = Run("-x", "disk.vhd");
            Assert.Equal(1, unknown.exitCode);
            Assert.Contains("Usage: VHDAzureBackup", unknown.error);
        }

        [Fact]
        public void BackupPadsTheTailWithZerosToThe512Boundary()
        {
            // 2,500,000 bytes is 4882.8125 pages of 512, so the program rounds up to 4883 pages,
            // which is 2,500,096 bytes, and the blob must be the data followed by 96 zero bytes.
            var data = RandomNumberGenerator.GetBytes(2500000);
            var container = NewName();
            var result = Backup(data, container);
            Assert.Equal(0, result.exitCode);
            Assert.Contains("Warning : file size adjusted to 2,500,096 (512 boundary)", result.output);
            Assert.Contains("Padding   : 96", result.output);
            Assert.EndsWith("Backup Written to : https://devstoreaccount1.blob.core.windows.net/" + container + "\n", result.output);
            Assert.Equal("binary/octet-stream", result.blob.GetProperties().Value.ContentType);
            Assert.Equal(data.Concat(new byte[96]), result.blob.DownloadContent().Value.Content.ToArray());
        }

        [Fact]
        public void BackupOfWholePagesIntoAnExistingContainer()
        {
            // 2 MiB is exactly 4096 pages of 512 bytes, so no size warning is expected; the
            // container already exists before the program runs.
            var data = RandomNumberGenerator.GetBytes(2 * 1024 * 1024);
            var result = Backup(data, service.CreateBlobContainer(NewName()).Value.Name);
            Assert.Equal(0, result.exitCode);
            Assert.DoesNotContain("Warning", result.output);
            Assert.DoesNotContain("Last page", result.output);
            Assert.Equal(data, result.blob.DownloadContent().Value.Content.ToArray());
        }

        [Fact]
        public void CtrlCDuringAnUploadEndsTheProgram()
        {
            var file = Path.Combine(Path.GetTempPath(), NewName() + ".vhd");
            using (var stream = File.Create(file))
            {
                // A 1 GiB file of zeros keeps the upload running long enough for the signal to
                // arrive partway through.
                stream.SetLength(1L << 30);
            }
            using (var process = Start(BackupArguments(file, NewName())))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("Uploading - 2 "))
                {
                }
                // kill -INT sends SIGINT, which .NET delivers as Console.CancelKeyPress, the same
                // as Ctrl+C; this needs a Unix-like host.
                Process.Start("kill", "-INT " + process.Id).WaitForExit();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Contains("Canceled by user.  Upload will resume on next run.", output);
                Assert.DoesNotContain("Backup Written to", output);
            }
        }

        [Fact]
        public void UploadToMakesTheContainerPrivate()
        {
            // The container starts with public blob access and holds one 512-byte blob under dir/,
            // so the assertion shows that UploadTo turned that access off.
            var container = service.CreateBlobContainer(NewName(), PublicAccessType.Blob).Value;
            container.UploadBlob("dir/disk.vhd", BinaryData.FromBytes(new byte[512]));
            var client = new CloudStorageAccount(new StorageCredentialsAccountAndKey(Account, Key), true).CreateCloudBlobClient();
            new Program().UploadTo(client.GetBlobDirectoryReference(container.Name + "/dir"), null, false);
            Assert.Equal(PublicAccessType.None, container.GetAccessPolicy().Value.BlobPublicAccess);
        }
    }
}
