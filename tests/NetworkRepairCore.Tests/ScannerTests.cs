/*
 * Exercises NWCFFinder directly. One test scans a folder tree twice, checking which folders are
 * reported, which company files get an .ND file and what file and folder modes result. The other
 * test checks that CreateNdFile rewrites a wrong FilePath in an existing .ND file and reports the
 * file as correct on the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Intuit.SYBEVAN.DataHelper.CFScan;
using Microsoft.Win32;
using Xunit;

namespace NetworkRepairCore.Tests
{
    public class ScannerTests : StubTest
    {
        [Fact]
        public void ScanPreparesCompanyFilesForSharing()
        {
            // The tree holds a company file in the root, a text file, a second company file in a
            // subfolder, and one in a hidden folder that the scan must skip.
            string root = Path.Combine(Folder, "files"), sub = Path.Combine(root, "sub"), hidden = Path.Combine(root, ".hidden");
            Directory.CreateDirectory(sub);
            Directory.CreateDirectory(hidden);
            foreach (string file in new[] { "a.qbw", "notes.txt", "sub/b.qba", ".hidden/c.qbw" })
            {
                File.WriteAllText(Path.Combine(root, file), "");
            }
            // Reads the scanner's private registry location by reflection and creates the key with
            // a 19 suffix for the scan to find. The finally block deletes it again.
            string dbMgr = (string)typeof(NWCFFinder).GetField("QB_DBMGR_REGISTRY_LOCATION",
                BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Registry.LocalMachine.CreateSubKey(dbMgr + "19").Close();
            try
            {
                NWCFFinder finder = new NWCFFinder(root, NWCFFinder.qbFileTypes, true);
                List<string> folders = new List<string>();
                finder.ScannerFolderChange += (sender, folder) => folders.Add(folder);
                Action scan = () =>
                {
                    finder.StartScanning();
                    while (finder.ScanAlive())
                    {
                        Thread.Sleep(50);
                    }
                };
                scan();

                string a = Path.Combine(root, "a.qbw"), b = Path.Combine(sub, "b.qba");
                // Folder events arrive for the root and then the subfolder. The hidden folder is
                // never reported.
                Assert.Equal(new[] { root, sub }, folders);
                Assert.Equal(new object[] { a, b }, finder.GetQBAlteredFiles().ToArray());
                // Each .ND file holds the full path of its company file on a FilePath line that
                // ends in CRLF.
                Assert.Contains("FilePath=" + a + "\r\n", File.ReadAllText(a + NWCFFinder.kNDFileExt));
                Assert.Contains("FilePath=" + b + "\r\n", File.ReadAllText(b + NWCFFinder.kNDFileExt));
                Assert.False(File.Exists(Path.Combine(hidden, "c.qbw" + NWCFFinder.kNDFileExt)));
                // Company files get mode 666 and the scanned folder gets 777, while the text file
                // keeps 644.
                Assert.Equal("666 777 644", Run("stat -c %a " + a + " " + root + " " + Path.Combine(root, "notes.txt")).Replace("\n", " ").Trim());

                // A finished scan can be started again, and finds the folder's new files.
                File.WriteAllText(Path.Combine(root, "d.qbw"), "");
                // The same finder scans again and picks up the file added since the first scan.
                scan();
                Assert.True(File.Exists(Path.Combine(root, "d.qbw" + NWCFFinder.kNDFileExt)));
                // A directory that does not exist gives InvalidDirectory.
                Assert.Equal(NWCFFinder.cfReturnCodes.InvalidDirectory,
                    finder.FindFiles(Path.Combine(root, "missing"), NWCFFinder.qbFileTypes, true));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(dbMgr + "19");
            }
        }

        [Fact]
        public void NdFileWithAWrongPathIsRewritten()
        {
            string nd = CompanyFile + NWCFFinder.kNDFileExt;
            File.WriteAllText(nd, "[NetConnect]\r\nFilePath=/elsewhere/company.qbw\r\nServerPort=10180\r\n");
            Assert.Equal(NWCFFinder.cfReturnCodes.NdFileHasProblem, new NWCFFinder().CreateNdFile(CompanyFile, true));
            // Only the FilePath line changes; the other lines and their CRLF endings stay as they
            // were.
            Assert.Equal("[NetConnect]\r\nFilePath=" + CompanyFile + "\r\nServerPort=10180\r\n", File.ReadAllText(nd));
            // Once the path is right, a second call finds nothing to fix and reports Success.
            Assert.Equal(NWCFFinder.cfReturnCodes.Success, new NWCFFinder().CreateNdFile(CompanyFile, true));
        }
    }
}
