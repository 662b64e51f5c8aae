/*
 * Checks and then repairs network access to one company file, printing what each step reports, and
 * then scans the company file's folder and lists the files that the scan changed. The check must
 * come before the repair.
 */
using System;
using System.IO;
using Intuit.SYBEVAN.DataHelper.CFScan;
using NetworkRepairCore;

// Checks and repairs network access to one company file, then scans its folder.
class Program
{
    static int Main(string[] args)
    {
        // Both arguments must name existing files: the first is the installed program, whose file
        // version install detection reads, and the second is the company file; otherwise the usage
        // line is printed and the exit code is 1.
        if (args.Length != 2 || !File.Exists(args[0]) || !File.Exists(args[1]))
        {
            Console.WriteLine("usage: NetworkRepairExample.exe <installed program file> <company file>");
            return 1;
        }
        string companyFile = Path.GetFullPath(args[1]);
        NetworkRepair repair = new NetworkRepair(Path.GetFullPath(args[0]));
        Console.WriteLine("Installation found: " + repair.QBInstallationFound);
        Console.WriteLine("Admin user: " + repair.IsAdminUser() + ", elevation required: " + repair.IsEelevatedAdminPreviliageReq());

        // FileFullName has to be set before CheckNetworkAccessToFile, because the check works on
        // that file.
        repair.FileFullName = companyFile;
        NetworkConnectivityStatus status = repair.CheckNetworkAccessToFile();
        Console.WriteLine("Host: " + repair.HostName + " (" + repair.IPAddress + ")");
        Console.WriteLine("Hosting mode: " + status.HostingMode + ", network: " + status.NetworkConnectivity +
            ", reverse lookup: " + status.ReverseIPLookup);
        Console.WriteLine("Windows firewall: " + status.WindowsFirewall + ", third-party firewalls: " +
            (status.ThirdPartyFirewall == null ? "none" : string.Join(",", status.ThirdPartyFirewall)));
        Console.WriteLine("Port finder: " + status.PortFinderService + ", database reachable: " + status.DBServiceReachable);
        Console.WriteLine("File open: " + status.FileOpenStatus + ", folder writable: " + status.FileDirWritable +
            ", folder shared: " + status.IsCompanyFileFolderShared);
        Console.WriteLine("Result: " + status.Result);

        // The repair runs on the same instance, so it follows the state that the check left
        // behind, and it returns a fresh status.
        status = repair.RepairNetworkAccessToFile();
        Console.WriteLine("Fix attempted: " + status.FixAttempted + ", fixed: " + status.Fixed + ", result: " + status.Result);

        // The scanner runs in the background. The tests show that it walks subfolders, skips
        // hidden ones and writes an .ND file beside each company file it finds.
        NWCFFinder finder = new NWCFFinder(Path.GetDirectoryName(companyFile), NWCFFinder.qbFileTypes, true);
        finder.StartScanning();
        // Polls every 100 ms until the scan ends, so GetQBAlteredFiles is read only after the scan
        // is complete.
        while (finder.ScanAlive())
        {
            System.Threading.Thread.Sleep(100);
        }
        foreach (string file in finder.GetQBAlteredFiles())
        {
            Console.WriteLine("Prepared for sharing: " + file);
        }
        return 0;
    }
}
