/*
 * Imports scent formulas from .odor, .csv, .csvi and JSON files and exports them again. Before
 * each tap that opens the file dialog, the answer is queued through ConsoleHost.QueueAnswer. Write
 * puts the text in the data folder. Import queues that path and taps ImportScent with My Scents
 * switched off, and Share switches My Scents on and queues the save path. The tests then read the
 * saved scents file or the exported files and compare formulas, notes, rates and the cartridge
 * line.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using SELDEREX.Data;
using UnityEngine;
using Xunit;

// Scent formulas imported from and exported to .odor, .csv, .csvi and JSON files through the file dialog stand-in.
public class ImportExportTests : SceneTest
{
    /// <summary>
    /// csvi text: the name, then odor, intensity and note triples on one line, then the send rate
    /// (0.5) and the burst count (3) on lines of their own, as the first test's asserts read them
    /// back.
    /// </summary>
    private const string Storm = "Storm, Rain, 120, wet, Grass, 60, cut\n0.5\n3";

    private string Write(string name, string text)
    {
        string path = Path.Combine(DataPath, name);
        File.WriteAllText(path, text);
        return path;
    }

    private string Import(string path)
    {
        Run("tap Scents");
        Run("set MyScentsToggle false");
        ConsoleHost.QueueAnswer(path);
        return Run("tap ImportScent");
    }

    /// <summary>Shares the newest scent so named from My Scents, answering the save dialog with `answer`.</summary>
    private string Share(string scent, string answer)
    {
        Run("set MyScentsToggle true");
        ConsoleHost.QueueAnswer(answer);
        return Run($"tap \"Share {scent}\"");
    }

    /// <summary>
    /// Reduces a formula to its odor and intensity pairs so they compare as tuples.
    /// </summary>
    private static (string, int)[] Odors(SavedFormula f) => f.formulaDataList.Select(d => (d.odor, d.intensity)).ToArray();

    [Fact]
    public void ImportingEachFormatAddsItsOwnScentToMyScentsAndTheFile()
    {
        // .odor lines: pack name, odor count, scent name, then odor and intensity pairs with a
        // trailing separator.
        Import(Write("forest.odor", "Explorer Pack\n2\nForest\nPine, 200, Cedar, 90, \n"));
        Import(Write("sea.csv", "Sea, Ocean, 170, Citrus, 90"));
        Import(Write("storm.csvi", Storm));
        Import(Write("fig.json", "{\"name\":\"Fig\",\"formulaDataList\":[{\"odor\":\"Apple\",\"intensity\":80}],\"BurstCountInternal\":2}"));

        SavedFormula[] saved = ScentTests.SavedFile(DataPath).ToArray();
        // The file lists scents newest first, the reverse of import order, so saved[3] is Forest
        // and saved[0] is Fig.
        Assert.Equal(new[] { "Fig", "Storm", "Sea", "Forest" }, saved.Select(s => s.name));
        Assert.Equal(new[] { ("Pine", 200), ("Cedar", 90) }, Odors(saved[3]));
        Assert.Equal("Explorer Pack", saved[3].cartridgeName);
        Assert.Equal(new[] { ("Ocean", 170), ("Citrus", 90) }, Odors(saved[2]));
        Assert.Equal(new[] { "wet", "cut" }, saved[1].formulaDataList.Select(d => d.notes));
        // Send rate 0.5 and burst count 3 come from the csvi lines, and burst count 2 from the
        // JSON field.
        Assert.Equal((0.5f, 3f, 2f), (saved[1].SendRateInternal, saved[1].BurstCountInternal, saved[0].BurstCountInternal));
        Assert.Equal(new[] { ("Apple", 80) }, Odors(saved[0]));
        Run("set MyScentsToggle true");
        Assert.Contains("ScentTitle \"Forest\"", Run("show"));
    }

    [Fact]
    public void ExportWritesTheFormatItsExtensionNamesWithThePackNameAsCartridge()
    {
        Import(Write("storm.csvi", Storm));
        Share("Storm", Path.Combine(DataPath, "a.odor"));
        // With no pack name set, the first line of the .odor file is "Default", and the notes are
        // dropped.
        Assert.Equal(new[] { "Default", "2", "Storm", "Rain, 120, Grass, 60, " }, File.ReadAllLines(Path.Combine(DataPath, "a.odor")));
        DeviceStatus.instance.scentPackName = "Explorer Pack";
        Share("Storm", Path.Combine(DataPath, "b.odor"));
        Assert.Equal("Explorer Pack", File.ReadLines(Path.Combine(DataPath, "b.odor")).First());
        Share("Storm", Path.Combine(DataPath, "c.csv"));
        // .csv keeps only the name and the pairs, without notes, rates or a trailing separator.
        // .csvi must reproduce the imported text exactly.
        Assert.Equal("Storm, Rain, 120, Grass, 60", File.ReadAllText(Path.Combine(DataPath, "c.csv")));
        Share("Storm", Path.Combine(DataPath, "d.csvi"));
        Assert.Equal(Storm, File.ReadAllText(Path.Combine(DataPath, "d.csvi")));
        // An unknown extension and an empty answer must both write nothing, so the file count
        // stays as before.
        int files = Directory.GetFiles(DataPath).Length;
        Share("Storm", Path.Combine(DataPath, "e.txt"));
        Share("Storm", "");
        Assert.Equal(files, Directory.GetFiles(DataPath).Length);
    }

    [Fact]
    public void ShareOnARowShownAgainExportsOnce()
    {
        Import(Write("storm.csvi", Storm));
        // Switching the view on and off shows the row again, yet one tap on Share must log exactly
        // one export.
        Run("set MyScentsToggle true");
        Run("set MyScentsToggle false");
        string output = Share("Storm", Path.Combine(DataPath, "a.csv"));
        Assert.Single(Regex.Matches(output, "Wants to export"));
    }
}
