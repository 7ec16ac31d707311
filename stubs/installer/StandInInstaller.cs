// Stand-in for a patch's installer, served by the stand-in update server (stubs/UpdateServer.cs),
// which compiles it when it starts. It records the arguments it was given in "<its path>.args"
// and exits 0, or 1 when compiled with FAIL defined.
using System.IO;
using System.Reflection;

internal static class StandInInstaller
{
    private static int Main(string[] args)
    {
        File.WriteAllText(Assembly.GetEntryAssembly().Location + ".args", string.Join(" ", args));
#if FAIL
        return 1;
#else
        return 0;
#endif
    }
}
