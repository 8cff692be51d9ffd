/*
 * Exercises the synthesizer's console command loop end to end by feeding it scripted input, then
 * checking what it prints and the WAV files it writes. Each test gets a fresh temporary working
 * folder from the constructor. Dispose restores the previous folder and deletes the temporary one,
 * so modules in hits/ and rendered files never carry over between tests. Run swaps the console's
 * input and output around a call to Synth.Run, and Keyboard lets a test change files partway
 * through a session. WriteModule builds module files, ReadWav checks the 44-byte PCM header, and
 * Peak measures loudness over a slice of samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// Every test drives the real command loop in its own temporary folder. They share the console and
// the working folder, so they stay in this one class and never run in parallel.
public sealed class SynthTests : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor body, so this still holds the folder that was
    /// current before the test moved into its temporary one.
    /// </summary>
    private readonly string home = Directory.GetCurrentDirectory();
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own uniquely named folder
    /// with this prefix.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("synth-").FullName;

    public SynthTests() => Directory.SetCurrentDirectory(folder);

    public void Dispose()
    {
        Directory.SetCurrentDirectory(home);
        // The recursive delete also removes hits/ and every rendered WAV inside the folder.
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Run() with no lines gives an empty reader, and the start-up test shows the loop then returns
    /// once input runs out.
    /// </summary>
    private static string Run(params string[] lines) => Run(new StringReader(string.Join("\n", lines)));

    private static string Run(TextReader input)
    {
        var output = new StringWriter();
        // SetIn and SetOut change the console for the whole process, which is why these tests must
        // not run in parallel.
        Console.SetIn(input);
        Console.SetOut(output);
        Synth.Run();
        return output.ToString();
    }

    // Types the lines one at a time and takes the step just before the line at index "at".
    private sealed class Keyboard(string[] lines, int at, Action step) : TextReader
    {
        private int next;

        public override string? ReadLine()
        {
            // next only advances when a line is handed over, so with at = 1 the step runs once,
            // just before the second line.
            if (next == at) step();
            return next < lines.Length ? lines[next++] : null;
        }
    }

    // A module whose only tone is the given curve, with no noise and no click.
    private static void WriteModule(string file, string name, int seed, string curve)
    {
        Directory.CreateDirectory("hits");
        // The triple dollar sign makes only triple braces interpolate, so the JSON's own single
        // and double braces stay literal.
        File.WriteAllText(Path.Combine("hits", file), $$$"""
            {"name":"{{{name}}}","params":{"duration":{"value":1},
             "toneFreq":{"seed":{{{seed}}},"curve":"{{{curve}}}"},
             "noiseDecay":{"value":10},"toneDecay":{"value":1},
             "noiseMix":{"value":0},"toneMix":{"value":1},
             "highPass":{"value":0.5},"click":{"value":0}} }
            """);
    }

    // Checks the header of a 16-bit mono 44.1 kHz PCM file and returns its samples.
    private static short[] ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
        // The RIFF size field counts everything after itself, which is the file length less 8
        // bytes.
        Assert.Equal(bytes.Length - 8, BitConverter.ToInt32(bytes, 4));
        Assert.Equal("WAVE", Encoding.ASCII.GetString(bytes, 8, 4));
        // Offset 20 is the audio format, where 1 means PCM, and offset 22 is the channel count.
        Assert.Equal(1, BitConverter.ToInt16(bytes, 20));
        Assert.Equal(1, BitConverter.ToInt16(bytes, 22));
        Assert.Equal(44100, BitConverter.ToInt32(bytes, 24));
        Assert.Equal(16, BitConverter.ToInt16(bytes, 34));
        Assert.Equal("data", Encoding.ASCII.GetString(bytes, 36, 4));
        // The data chunk size is in bytes, and each 16-bit sample takes 2 of them.
        var count = BitConverter.ToInt32(bytes, 40) / 2;
        // This confirms the samples fill the file exactly, straight after the 44-byte header.
        Assert.Equal(bytes.Length - 44, count * 2);
        return Enumerable.Range(0, count).Select(i => BitConverter.ToInt16(bytes, 44 + 2 * i)).ToArray();
    }

    /// <summary>
    /// Each sample is widened to int before Abs, because Math.Abs on short.MinValue would overflow;
    /// end is exclusive.
    /// </summary>
    private static int Peak(short[] samples, int start, int end) => samples[start..end].Max(s => Math.Abs((int)s));

    [Fact]
    public void StartWritesBuiltInModulesAndSkipsBrokenOnes()
    {
        Assert.Contains("Loaded 11 modules from hits/.", Run());
        Assert.Equal(11, Directory.GetFiles("hits", "*.json").Length);

        // Input left over after a recipe skips only that module.
        WriteModule("broken.json", "Broken", 100, "freq )");
        var output = Run("list");
        Assert.Contains("Skipped " + Path.Combine("hits", "broken.json"), output);
        Assert.Contains("Loaded 11 modules from hits/.", output);
        Assert.DoesNotContain("Broken", output);
    }

    [Fact]
    public void HelpPrintsTheCommands() =>
        Assert.Contains("list | show <tool> | set <tool> <key> <n...> | noise <tool> <name> | sow", Run("help"));

    [Fact]
    public void ListNumbersToolsInOrder()
    {
        // Removes the prompt text and keeps only rows that start with an index, which are the tool
        // rows.
        var lines = Run("list").Split('\n').Select(l => l.Replace("> ", "").Trim()).Where(l => l.Length > 0 && char.IsDigit(l[0]));
        Assert.Equal(["0  Blip", "1  Clap", "2  Cowbell", "3  Hat", "4  Heartbeat", "5  Kick", "6  OpenHat",
            "7  Rim", "8  Shaker", "9  Snare", "10  Tom"], lines);
    }

    [Fact]
    public void ShowFindsToolsByNamePrefixIndexOrPart()
    {
        var output = Run("show kick", "show ki", "show 5", "show ick", "show zzz");
        // The number of split pieces minus one counts occurrences: four of the five queries find
        // Kick.
        Assert.Equal(4, output.Split("Kick  shape tanh  gap 0").Length - 1);
        Assert.Contains("duration     range  0.18 0.45 0.81  current 0.45", output);
        Assert.Contains("No tool matches 'zzz'.", output);
    }

    [Fact]
    public void SetChangesParamsAndRefusesBadValues()
    {
        var output = Run("set kick duration 0.3", "set kick noiseMix 0.1 0.2 0.4", "set kick toneFreq 100", "show kick",
            "set kick duration", "set kick noiseMix -", "set kick toneFreq default",
            "set kick duration 40", "set kick highPass 0.5 0.2", "show kick");
        // Each show output starts with this header, so [1..] drops everything printed before the
        // first one.
        var shown = output.Split("Kick  shape")[1..];
        Assert.Contains("duration     single 0.3  current 0.3", shown[0]);
        Assert.Contains("noiseMix     range  0.1 0.2 0.4  current 0.2", shown[0]);
        Assert.Contains("toneFreq     curve  curve 100  current 100", shown[0]);
        Assert.Contains("duration must be between 0 and 30 seconds.", output);
        Assert.Contains("highPass range must start at the minimum and end at the maximum.", output);
        Assert.Contains("duration     range  0.18 0.45 0.81  current 0.45", shown[1]);
        Assert.Contains("noiseMix     single 0.18", shown[1]);
        Assert.Contains("toneFreq     curve  curve 140", shown[1]);
        Assert.Contains("highPass     single 0.2", shown[1]);
    }

    [Fact]
    public void NoiseIsChosenByNameOrPrefix()
    {
        var output = Run("noise kick white", "noise snare pi", "noise kick hiss", "show snare");
        Assert.Contains("Kick noise = white", output);
        Assert.Contains("Snare noise = pink", output);
        Assert.Contains("No noise 'hiss'.", output);
        Assert.Contains("noise        pink", output);
    }

    [Fact]
    public void SowWritesTheCurrentDurationAndOverridesOnlyThatRender()
    {
        var output = Run("sow kick", "sow kick short.wav duration=0.2", "sow kick again.wav");
        Assert.Contains("Wrote kick.wav", output);
        var kick = ReadWav("kick.wav");
        // 0.45 s × 44100 samples per second = 19845 samples.
        Assert.Equal(19845, kick.Length);
        // The render is scaled so its loudest sample sits at 90 % of full scale.
        Assert.Equal((int)(0.9f * short.MaxValue), Peak(kick, 0, kick.Length));
        // 0.2 s gives 8820 samples, and again.wav returning to 19845 shows the override did not
        // persist.
        Assert.Equal(8820, ReadWav("short.wav").Length);
        Assert.Equal(19845, ReadWav("again.wav").Length);
    }

    [Fact]
    public void SowLayersHeartbeatsSecondHit()
    {
        Run("sow heartbeat");
        var beat = ReadWav("heartbeat.wav");
        // The second hit starts 0.18 s in and is louder than the fading first one just before it.
        Assert.True(Peak(beat, 7938, 7938 + 1500) > 1.5 * Peak(beat, 7938 - 1500, 7938));
    }

    [Fact]
    public void SowStopsOnAnUnknownCurveName()
    {
        WriteModule("odd.json", "Odd", 100, "freq * wobble");
        Assert.Contains("Unknown name 'wobble'.", Run("sow odd"));
        Assert.False(File.Exists("odd.wav"));
    }

    [Fact]
    public void CurveRecipesKeepPrecedenceAndLeftGrouping()
    {
        // With seed 120, multiplying first and grouping left gives 120 − 8 − 12 = 100 Hz, while
        // grouping right would give 124 Hz.
        WriteModule("tone.json", "Tone", 120, "freq - 8 - 2 * 6");
        Run("sow tone");
        var tone = ReadWav("tone.wav");
        // A 100 Hz tone crosses zero twice a cycle: 200 times in one second.
        var crossings = Enumerable.Range(1, tone.Length - 1).Count(i => (tone[i - 1] < 0) != (tone[i] < 0));
        // The window allows a couple of crossings either way for the partial cycles at the ends.
        Assert.InRange(crossings, 198, 202);
    }

    [Fact]
    public void SaveAndLoadBringBackEditsAfterReset()
    {
        // save and load with no path share one default file, while the second pair uses an
        // explicit path in a subfolder.
        var output = Run("set kick duration 0.3", "noise kick violet", "save", "save kept/mine.txt",
            "reset", "load", "show kick", "reset", "load kept/mine.txt", "show kick");
        var shown = output.Split("Kick  shape")[1..];
        Assert.All(shown, s => Assert.Contains("duration     single 0.3", s));
        Assert.All(shown, s => Assert.Contains("noise        violet", s));

        // A section that matches no tool stops the load there.
        File.WriteAllText("bad.txt", "[Nothing]\nnoise=pink\n[Kick]\nduration=0.3\n");
        output = Run("load bad.txt", "show kick");
        Assert.Contains("No tool matches 'Nothing'.", output);
        Assert.Contains("duration     range  0.18 0.45 0.81", output);
    }

    [Fact]
    public void ReloadReadsModulesAgainAndDropsEdits()
    {
        var kick = Path.Combine("hits", "kick.json");
        // The module file is edited while the session runs, just before "reload" is typed.
        var output = Run(new Keyboard(["set kick duration 0.3", "reload", "show kick"], 1,
            () => File.WriteAllText(kick, File.ReadAllText(kick).Replace("\"seed\":140", "\"seed\":90"))));
        // LastIndexOf keeps only the final show, after the reload.
        var shown = output[output.LastIndexOf("Kick  shape")..];
        Assert.Contains("toneFreq     curve  curve 90", shown);
        Assert.Contains("duration     range  0.18 0.45 0.81", shown);
    }

    [Fact]
    public void ResetRestoresFactoryParamsAndNoise()
    {
        // Both a param edit and a noise choice are made, so the reset has to undo each kind.
        var output = Run("set snare toneMix 2", "noise snare bit", "reset", "show snare");
        var shown = output[output.LastIndexOf("Snare  shape")..];
        Assert.Contains("toneMix      single 0.45", shown);
        Assert.Contains("noise        white", shown);
    }

    [Fact]
    public void QuitAndExitEndTheLoop()
    {
        // After quit the next line is never read, and EXIT in capitals shows the command is
        // matched without regard to case.
        Assert.DoesNotContain("Kick  shape", Run("quit", "show kick"));
        Assert.DoesNotContain("Kick  shape", Run("EXIT", "show kick"));
        Assert.Contains("Kick  shape", Run("show kick"));
    }
}
