/*
 * Runs the example program as a separate dotnet process, feeding it commands on standard input and
 * checking its output and the config files it rewrites. Example finds the program through the
 * assembly's Example metadata entry. Each test gives it fresh temporary directories, so runs share
 * no plugins or settings.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Tallaza.Tests;

/// <summary>
/// The start as a user runs it: the example with its options and piped commands.
/// </summary>
public class StartTests
{
    static string Example(string input, params string[] args)
    {
        // Only input and output are redirected, so standard error goes to the console unchecked.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(StartTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "Example").Value);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Closing input ends the command stream. All output is read before waiting for exit, so a
        // full pipe cannot block the child.
        process.StandardInput.Write(input); process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    [Fact]
    public void APluginWhoseArtFailsToLoadRegistersNothingAndTheOthersStillRegister()
    {
        var plugins = Directory.CreateTempSubdirectory("tallaza-plugins").FullName;
        // Copies only Tallaza.dll and the Thor files into an empty folder, so the example loads
        // just these plugins.
        foreach (var file in Directory.GetFiles(AppContext.BaseDirectory).Where(f => Path.GetFileName(f) == "Tallaza.dll" || Path.GetFileName(f).StartsWith("Thor")))
            File.Copy(file, Path.Combine(plugins, Path.GetFileName(file)));
        // An icon that is not an image makes the legwear's art fail to load.
        File.WriteAllText(Path.Combine(plugins, "ThorLegwear_Icon.png"), "not an image");
        var output = Example("items\nquit\n", "--plugins", plugins, "--config", Directory.CreateTempSubdirectory("tallaza").FullName);
        // The legwear failure is reported with its exception and its item id never appears, while
        // the other items and their status lines still do.
        Assert.Contains("Falha ao preparar o Saia e Botas de Thor: System.IO.InvalidDataException: Textura inválida", output);
        Assert.DoesNotContain("TallazaThorLegwear", output);
        foreach (var line in new[] { "Peitoral e luvas preparados; aguardando registro nativo.", "Capacete de Thor 1.2.8 preparado", "Escudo de Thor 1.3.4", "TallazaThorChest: Peitoral de Thor", "TallazaThorHelmet: Capacete de Thor", "TallazaThorCape: Thor's Cape / Capa de Thor", "TallazaThorShield: Escudo de Thor" })
            Assert.Contains(line, output);
    }

    [Fact]
    public void MigrationsMoveOldDefaultsToTheCurrentOnesAndKeepWhatTheUserSet()
    {
        var config = Directory.CreateTempSubdirectory("tallaza").FullName;
        string helmet = Path.Combine(config, "com.tallaza.thorhelmet.cfg"), shield = Path.Combine(config, "com.tallaza.thorshield.cfg");
        // Revision 0 with old fit values: Scale is expected to be replaced, while Offset counts as
        // the user's setting.
        File.WriteAllText(helmet, "[Visual]\nFitRevision = 0\nScale = {\"x\":1.03,\"y\":1.08,\"z\":1.05}\nOffset = {\"x\":0.01,\"y\":0.02,\"z\":0.03}\n");
        File.WriteAllText(shield, "[Visual]\nFitRevision = 0\nDiameterMeters = 0.88\nUpperEdgeTiltDegrees = 6\nForearmClearanceMeters = 0.015\n[Balance]\nBlockArmor = 500\n[Effects]\nRuneIntensity = 1\n");
        var output = Example("items\nquit\n", "--config", config);
        var helmetSettings = File.ReadAllText(helmet);
        // After migration the helmet reaches revision 4 with the new scale and the untouched
        // offset.
        foreach (var line in new[] { "FitRevision = 4", "Scale = {\"x\":1.1664,\"y\":1.1664,\"z\":1.3392}", "Offset = {\"x\":0.01,\"y\":0.02,\"z\":0.03}" })
            Assert.Contains(line, helmetSettings);
        var shieldSettings = File.ReadAllText(shield);
        // The shield reaches revision 3 with new fit values and gains RuneRevision 1.
        // RuneIntensity 1 and BlockArmor 500 become 5 and 130.
        foreach (var line in new[] { "FitRevision = 3", "DiameterMeters = 0.76", "UpperEdgeTiltDegrees = -25", "ForearmClearanceMeters = 0.05", "RuneRevision = 1", "RuneIntensity = 5", "BlockArmor = 130" })
            Assert.Contains(line, shieldSettings);
        // The items listing shows the migrated block value, so the run used the rewritten
        // settings.
        Assert.Contains("block 130 (+6/level)", output);
    }
}
