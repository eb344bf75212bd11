/*
 * Runs the assembly's --print-machine-id mode in a child mono process against a throwaway
 * file-based registry, checking its exit code and output file before and after a MachineGuid value
 * exists. It also checks which strings Program.IsUsableWindowsMachineGuid accepts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class MachineIdTests
{
    const string Guid = "3f2504e0-4f89-11d3-9a0c-0305e82c3301";

    // The helper is run as the built exe is run, in its own mono process, with a registry of its
    // own so that the machine's registry plays no part.
    static int PrintMachineId(string registry, string outPath)
    {
        var psi = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" --print-machine-id")
        {
            UseShellExecute = false
        };
        psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
        // Removed first so a value inherited from the test runner's environment cannot reach the
        // run that passes null.
        psi.EnvironmentVariables.Remove("JOBPROFIT_MACHINE_ID_OUT");
        if (outPath != null)
            psi.EnvironmentVariables["JOBPROFIT_MACHINE_ID_OUT"] = outPath;
        using (var p = Process.Start(psi))
        {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void PrintMachineIdWritesTheHashedMachineGuid()
    {
        string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        string outPath = Path.Combine(dir, "id.txt");
        // Mono keeps each registry key as a directory under MONO_REGISTRY_PATH, so this directory
        // is the LocalMachine Software\Microsoft\Cryptography key, still with no MachineGuid
        // value.
        string key = Path.Combine(dir, "LocalMachine", "software", "microsoft", "cryptography");
        Directory.CreateDirectory(key);

        // With no output path set, the helper exits with 3.
        Assert.Equal(3, PrintMachineId(dir, null));

        // With a path but no MachineGuid, it exits with 2 and the file reads as empty.
        Assert.Equal(2, PrintMachineId(dir, outPath));
        Assert.Equal("", File.ReadAllText(outPath));

        File.WriteAllText(Path.Combine(key, "values.xml"),
            "<values><value name=\"MachineGuid\" type=\"string\">" + Guid + "</value></values>");
        Assert.Equal(0, PrintMachineId(dir, outPath));
        using (var sha = SHA256.Create())
        {
            // The expected id is the lowercase hex SHA-256 of the prefixed GUID: 32 hash bytes
            // give 64 characters.
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("JobProfitWorkbook|v1|" + Guid));
            Assert.Equal(string.Concat(hash.Select(b => b.ToString("x2"))), File.ReadAllText(outPath));
        }
        Directory.Delete(dir, true);
    }

    [Fact]
    public void OnlyTheHyphenatedHexLayoutIsAUsableMachineGuid()
    {
        // Upper case and surrounding whitespace are accepted; braces, a dropped or extra
        // character, a moved hyphen or a non-hex digit are not.
        foreach (string ok in new[] { Guid, Guid.ToUpperInvariant(), " \t" + Guid + "\r\n" })
            Assert.True(Program.IsUsableWindowsMachineGuid(ok), ok);
        foreach (string bad in new[] { null, "", "   ", "{" + Guid + "}", Guid.Substring(1), Guid + "0",
            "3f2504e04-f89-11d3-9a0c-0305e82c3301", "3f2504e0-4f89-11d3-9a0c-0305e82c330g" })
            Assert.False(Program.IsUsableWindowsMachineGuid(bad), bad);
    }
}
