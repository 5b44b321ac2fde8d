using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The loggers and the registry settings are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A folder of the test's own, and registry settings that are removed after it.</summary>
public abstract class TestFolder : IDisposable
{
    protected const string TraceKey = @"SOFTWARE\Wow6432Node\ZenleRen\GroupShield for Exchange\trace";
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    protected TestFolder()
    {
        Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")),
            "MONO_REGISTRY_PATH must point the registry at a folder of the tests' own");
        Directory.CreateDirectory(Folder);
    }

    protected static void SetValue(string key, string name, object value)
    {
        using (RegistryKey subKey = Registry.LocalMachine.CreateSubKey(key))
            subKey.SetValue(name, value);
    }

    public void Dispose()
    {
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\ZenleRen", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ZenleRen", false);
        Directory.Delete(Folder, true);
    }
}
