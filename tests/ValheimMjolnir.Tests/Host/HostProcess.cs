using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace ValheimMjolnir.Tests.Host;

/// <summary>The program's start (examples/ValheimHost) run as its own process, fed typed lines.</summary>
public sealed class HostProcess : IDisposable
{
    private readonly Process process;
    private readonly StringBuilder output = new StringBuilder();

    public HostProcess(string dataFolder, params string[] arguments)
    {
        DataFolder = dataFolder;
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        foreach (var argument in new[] { Path.Combine(AppContext.BaseDirectory, "ValheimHost.dll"), "--data", dataFolder }.Concat(arguments))
            start.ArgumentList.Add(argument);
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string DataFolder { get; }

    public string Output { get { lock (output) return output.ToString(); } }

    /// <summary>A new, empty data folder.</summary>
    public static string NewDataFolder() => Directory.CreateTempSubdirectory("valheimhost-").FullName;

    /// <summary>Starts the host on the data folder (a new one if none), types the lines, ends the input and returns all it printed.</summary>
    public static string Run(string? dataFolder, params string[] lines)
    {
        using var host = new HostProcess(dataFolder ?? NewDataFolder());
        foreach (var line in lines) host.Send(line);
        return host.Finish();
    }

    public void Send(string line) => process.StandardInput.WriteLine(line);

    /// <summary>Waits until the output holds the text; false when it did not come in time.</summary>
    public bool WaitFor(string text, int seconds = 60)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            if (Output.Contains(text)) return true;
            if (process.HasExited) return Output.Contains(text);
            Thread.Sleep(50);
        }
        return false;
    }

    /// <summary>Ends the input, so the host saves and stops, and returns all it printed.</summary>
    public string Finish()
    {
        process.StandardInput.Close();
        if (!process.WaitForExit(120_000)) process.Kill(true);
        process.WaitForExit();
        return Output;
    }

    public void Dispose()
    {
        if (!process.HasExited) process.Kill(true);
        process.Dispose();
    }
}
