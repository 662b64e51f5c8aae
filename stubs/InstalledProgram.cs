// Stand-in for the installed accounting program's executable: it does nothing, but carries
// the file version (19.0) that install detection reads.
[assembly: System.Reflection.AssemblyFileVersion("19.0.0.0")]

class InstalledProgram
{
    static void Main()
    {
    }
}
