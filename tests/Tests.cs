using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

public class XenExecTests
{
    static string folder = Directory.CreateTempSubdirectory().FullName + "/";
    static string file = folder + "vm.xva";
    static string log = folder + "vm.log";

    static XenExecTests()
    {
        File.WriteAllBytes(folder + "vm-1", new byte[] { 1, 2, 3 });
        // A local: the host's thread can't read fields until this constructor ends.
        object[] host = { new string[] { folder, "root", "secret" } };
        new Thread(() => Assembly.Load("XenServer").EntryPoint.Invoke(null, host)) { IsBackground = true }.Start();
        // Empty output, as for any action other than Exportar, means the run reached the host; 50
        // tries 100 ms apart allow it about five seconds to start.
        for (int i = 0; i < 50 && Run("secret", "Listar", "vm-1", file, log) != ""; i++)
            Thread.Sleep(100);
    }

    static string Run(params string[] args)
    {
        StringWriter console = new StringWriter();
        System.Console.SetOut(console);
        Assembly.Load("XenExec").EntryPoint.Invoke(null, new object[] { new[] { "127.0.0.1", "root" }.Concat(args).ToArray() });
        return console.ToString().Trim();
    }

    [Fact]
    public void ExportWritesTheVmAndTheHostsVerdict()
    {
        Assert.Equal("", Run("secret", "Exportar", "vm-1", file, log));
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(file));
        Assert.Equal(new[] { "Export succeeded" }, File.ReadAllLines(log));
    }

    [Fact]
    public void ExportIntoAMissingFolderLogsTheDownloadsError()
    {
        Run("secret", "Exportar", "vm-1", folder + "missing/vm.xva", log);
        string[] lines = File.ReadAllLines(log);
        Assert.Equal("Failure", lines[0]);
        Assert.Contains("missing", lines[2]);
    }

    [Fact]
    public void WrongPasswordOrUnknownVmCannotConnect()
    {
        Assert.Equal("No se ha podido conectar\nSESSION_AUTHENTICATION_FAILED", Run("bad", "Exportar", "vm-1", file, log));
        Assert.Equal("No se ha podido conectar\nUUID_INVALID", Run("secret", "Exportar", "vm-2", file, log));
        Assert.Equal(1, System.Environment.ExitCode);
    }

    [Fact]
    public void OtherActionOnlyLogsInAndOut()
    {
        // Passing the same path for export and log shows that this action writes neither file.
        Assert.Equal("", Run("secret", "Importar", "vm-1", folder + "other", folder + "other"));
        Assert.False(File.Exists(folder + "other"));
    }

    [Fact]
    public void FewerThanSevenArgumentsPrintUsage()
    {
        Assert.Equal("La aplicación ha de ejecutarse desde Xen Backup.", Run("secret"));
    }
}
