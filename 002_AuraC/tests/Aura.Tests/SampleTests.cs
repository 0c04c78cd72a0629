using System;
using System.Diagnostics;
using System.IO;
using Xunit;

public class SampleTests
{
    internal static (int code, string output, string error) Run(params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Aura.C_.dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Result, error);
    }

    [Fact]
    public void WrongArgumentsPrintTheMessageAndExitWithOne()
    {
        var (code, _, error) = Run("--port");
        Assert.Equal(1, code);
        Assert.Contains("--simulate または --port", error);
    }
}
