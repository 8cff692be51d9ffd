/*
 * A console drum synthesizer: Run reads commands in a loop, EnsureModules fills the lookup tables
 * from JSON files in hits/, and the sow command renders one tool into a 16-bit mono WAV file. Each
 * module's parameters are kept twice: a loaded snapshot in Factory, and a working copy in Tool
 * that set, load and noise edit and that reset and reload restore. Render copies the working
 * parameters and layers filtered noise with a tone whose pitch can follow a compiled Expr recipe.
 * It then normalizes the peak, and WriteWav stores the result. Save and Load write and read the
 * working state as a plain text file with bracketed sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

static class Synth
{
    /// <summary>
    /// Every time-to-sample conversion and the WAV header use this rate. For example, a 0.45 s
    /// duration becomes 19845 samples.
    /// </summary>
    private const int SampleRate = 44100;
    private const string DefaultFile = "synth-defaults.txt";

    /// <summary>
    /// A parameter value that is either one number, a list of points, or a seed number fed to a
    /// compiled curve. The fields are readonly, so edits replace whole Param objects instead of
    /// changing them, and the same instance can sit in Factory and Tool at once.
    /// </summary>
    private sealed class Param
    {
        private readonly double[] points;
        private readonly Func<double, double, double>? curve;
        private readonly double seed;

        /// <summary>
        /// Rejects an empty or non-finite point list. For curves the list is just the seed, so seed
        /// and Current are always equal.
        /// </summary>
        private Param(double[] points, Func<double, double, double>? curve)
        {
            if (points.Length == 0 || points.Any(v => !double.IsFinite(v)))
                throw new ArgumentException("Param needs finite values.");
            this.points = points;
            this.curve = curve;
            seed = points[points.Length / 2];
        }

        public static Param Single(double value) => new([value], null);
        public static Param Range(params double[] points) => new(points, null);
        public static Param Curve(double seed, Func<double, double, double> curve) => new([seed], curve);

        /// <summary>
        /// A list with more than one point counts as a range only when no curve is attached. A
        /// curve Param is reported as callable instead.
        /// </summary>
        public bool IsRange => points.Length > 1 && curve is null;
        public bool IsCallable => curve is not null;
        /// <summary>
        /// Takes the middle element. For [0.18, 0.45, 0.81] this is 0.45, and for a two-point list
        /// it is the second point, because 2 / 2 = 1.
        /// </summary>
        public double Current => points[points.Length / 2];

        /// <summary>
        /// A curve gets the elapsed time and the current seed, so the recipe name 'freq' means the
        /// seed value. Without a curve, the constant Current is returned for every time.
        /// </summary>
        public double At(double time) => curve?.Invoke(time, Current) ?? Current;

        /// <summary>
        /// Plain values take the whole new list. A curve keeps its recipe and takes only next[0] as
        /// its new seed, so any extra values are dropped.
        /// </summary>
        public Param WithPoints(double[] next) => curve is null ? new(next, null) : new([next[0]], curve);

        /// <summary>
        /// Curves print as the word 'curve' plus the seed only, not the recipe. Load relies on this
        /// and strips the word so Set can reseed the existing curve.
        /// </summary>
        public string Format() => IsCallable
            ? "curve " + seed.ToString(CultureInfo.InvariantCulture)
            : string.Join(" ", points.Select(v => v.ToString(CultureInfo.InvariantCulture)));
    }

    private sealed class Module
    {
        public string Name = "";
        public string Noise = "white";
        public string Shape = "sine";
        public double Gap = 0;
        public double DubRatio = 1;
        /// <summary>
        /// The click decay rate: the click term falls as exp(-time * Attack), so 80 reaches about
        /// 37% after 12.5 ms.
        /// </summary>
        public double Attack = 80;
        public Dictionary<string, Param> Params = new(StringComparer.OrdinalIgnoreCase);
    }

    // A tiny safe math recipe. Only operators + - * / ( ) comma, numbers,
    // time, freq, and min/max/pow/sin/cos/exp/abs. Nothing can run code.
    private static class Expr
    {
        /// <summary>
        /// Parsed recipe tree. Evaluation walks the tree again for every sample with the current
        /// time and the seed passed in as freq.
        /// </summary>
        private abstract class Node { public abstract double Eval(double time, double freq); }
        private sealed class Num(double v) : Node { public override double Eval(double time, double freq) => v; }
        /// <summary>
        /// The name is only checked during evaluation. A recipe with an unknown word compiles
        /// without error and throws when the first sample is rendered.
        /// </summary>
        private sealed class Var(string name) : Node
        {
            public override double Eval(double time, double freq) => name switch
            {
                "time" => time,
                "freq" => freq,
                _ => throw new FormatException($"Unknown name '{name}'.")
            };
        }
        private sealed class Call(string name, Node[] args) : Node
        {
            public override double Eval(double time, double freq)
            {
                // Every call has at least one argument, because the parser always reads one. A
                // missing second argument counts as 0, so min(x) compares x with 0, and arguments
                // after the second are ignored.
                var a = args[0].Eval(time, freq);
                var b = args.Length > 1 ? args[1].Eval(time, freq) : 0;
                return name switch
                {
                    "min" => Math.Min(a, b),
                    "max" => Math.Max(a, b),
                    "pow" => Math.Pow(a, b),
                    "sin" => Math.Sin(a),
                    "cos" => Math.Cos(a),
                    "exp" => Math.Exp(a),
                    "abs" => Math.Abs(a),
                    _ => throw new FormatException($"Unknown call '{name}'.")
                };
            }
        }
        /// <summary>
        /// Chained operators of the same level nest to the left, so 8 - 2 - 1 is built as (8 - 2) -
        /// 1 = 5.
        /// </summary>
        private sealed class Bin(Node left, char op, Node right) : Node
        {
            public override double Eval(double time, double freq)
            {
                var a = left.Eval(time, freq);
                var b = right.Eval(time, freq);
                return op switch { '+' => a + b, '-' => a - b, '*' => a * b, '/' => a / b, _ => throw new FormatException() };
            }
        }

        public static Func<double, double, double> Compile(string text)
        {
            var parser = new Parser(text);
            var tree = parser.Parse();
            // Parse stops at the first character it cannot use, so without this check a string
            // like 'freq )' would compile silently as just 'freq'.
            if (!parser.Done) throw new FormatException($"Unused input in '{text}'.");
            return (time, freq) => tree.Eval(time, freq);
        }

        /// <summary>
        /// A recursive-descent parser over the string, with i as a shared cursor. The levels run
        /// Add, then Mul, then Unary, then Atom, which makes * and / bind tighter than + and -.
        /// </summary>
        private sealed class Parser(string s)
        {
            private int i;

            /// <summary>
            /// Skips trailing whitespace first, so a recipe ending in spaces still counts as fully
            /// consumed.
            /// </summary>
            public bool Done { get { Skip(); return i >= s.Length; } }

            public Node Parse() => Add();

            private Node Add()
            {
                var left = Mul();
                // Take has already moved past the operator, so s[i - 1] is the character that was
                // just matched.
                while (Take('+') || Take('-')) { var op = s[i - 1]; left = new Bin(left, op, Mul()); }
                return left;
            }

            private Node Mul()
            {
                var left = Unary();
                while (Take('*') || Take('/')) { var op = s[i - 1]; left = new Bin(left, op, Unary()); }
                return left;
            }

            /// <summary>
            /// A leading minus is stored as 0 - atom. Only one minus is accepted, so '--2' reaches
            /// Ident and fails with 'Expected a name.'
            /// </summary>
            private Node Unary() => Take('-') ? new Bin(new Num(0), '-', Atom()) : Atom();

            private Node Atom()
            {
                Skip();
                if (i >= s.Length) throw new FormatException("Unexpected end.");
                // A bracket restarts at the lowest level, Add, so any full expression can sit
                // inside the brackets.
                if (Take('('))
                {
                    var inner = Add();
                    if (!Take(')')) throw new FormatException("Missing ).");
                    return inner;
                }
                // A number must start with a digit or a dot. A signed number goes through Unary
                // instead.
                if (char.IsDigit(s[i]) || s[i] == '.') return new Num(Number());
                var name = Ident();
                // A name followed directly by an opening bracket is a call. Without the bracket it
                // is a variable.
                if (Take('('))
                {
                    var args = new List<Node> { Add() };
                    while (Take(',')) args.Add(Add());
                    if (!Take(')')) throw new FormatException("Missing ).");
                    return new Call(name, args.ToArray());
                }
                return new Var(name);
            }

            /// <summary>
            /// Collects digits and dots only, with no exponent form. A run such as '1.2.3' is
            /// passed whole to double.Parse and throws there.
            /// </summary>
            private double Number()
            {
                var start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                return double.Parse(s[start..i], CultureInfo.InvariantCulture);
            }

            private string Ident()
            {
                var start = i;
                while (i < s.Length && char.IsLetter(s[i])) i++;
                // Names are runs of letters only, so a digit or symbol where a name should be
                // gives 'Expected a name.'
                return start == i ? throw new FormatException("Expected a name.") : s[start..i];
            }

            /// <summary>
            /// Each match attempt skips whitespace first, so spaces are allowed between any tokens.
            /// </summary>
            private bool Take(char c)
            {
                Skip();
                if (i < s.Length && s[i] == c) { i++; return true; }
                return false;
            }

            private void Skip() { while (i < s.Length && char.IsWhiteSpace(s[i])) i++; }
        }
    }

    /// <summary>
    /// Fixed seed: within one process the noise sequence is repeatable from start-up. The coloured
    /// noises also draw from this generator through the white entry.
    /// </summary>
    private static readonly Random rng = new(1);
    /// <summary>
    /// The names that ResolveNoise matches against. They mirror the keys of the Noise table below.
    /// </summary>
    private static readonly string[] NoiseNames = ["white", "bit", "unit", "pink", "brown", "blue", "violet"];

    /// <summary>
    /// Generators returning one sample per call. White is in [-1, 1), unit in [0, 1), and bit is 0
    /// or 1. The coloured noises keep filter state in static fields that carry over from one render
    /// to the next.
    /// </summary>
    private static readonly Dictionary<string, Func<double>> Noise =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["white"] = () => rng.NextDouble() * 2 - 1,
            ["bit"] = () => rng.Next(2),
            ["unit"] = () => rng.NextDouble(),
            ["pink"] = NextPink,
            ["brown"] = NextBrown,
            ["blue"] = NextBlue,
            ["violet"] = NextViolet,
        };

    /// <summary>
    /// Parsed modules by name. Render reads shape, gap, ratio and attack from here, and the
    /// parameters from Tool.
    /// </summary>
    private static readonly Dictionary<string, Module> Modules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Parameters exactly as loaded. They are the target of 'reset' and of 'set &lt;tool&gt;
    /// &lt;key&gt; default'.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Param>> Factory = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The editable parameters. Its key order gives the numbers that 'list' prints and that Resolve
    /// accepts.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, Param>> Tool = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The working noise choice per tool, with FactoryNoise holding the loaded value that 'reset'
    /// copies back.
    /// </summary>
    private static readonly Dictionary<string, string> NoiseFor = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, string> FactoryNoise = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Built-in module files, written to hits/ only when that folder has no .json files. Each one
    /// gives a name, noise, shape and a params object, in which each entry is a curve with a seed,
    /// a range, or a single value.
    /// </summary>
    private static readonly Dictionary<string, string> DefaultModules = new()
    {
        ["kick.json"] = """
{"name":"Kick","noise":"brown","shape":"tanh",
 "params":{"duration":{"range":[0.18,0.45,0.81]},
 "toneFreq":{"seed":140,"curve":"freq * (1 - 0.72 * min(time / 0.05, 1)) + 42"},
 "noiseDecay":{"value":40},"toneDecay":{"value":10},
 "noiseMix":{"value":0.18},"toneMix":{"value":0.9},
 "highPass":{"value":0.2},"click":{"value":0.25}}}
""",
        ["snare.json"] = """
{"name":"Snare","noise":"white","shape":"sine",
 "params":{"duration":{"range":[0.14,0.35,0.63]},
 "toneFreq":{"seed":190,"curve":"freq * (1 - 0.35 * min(time / 0.08, 1))"},
 "noiseDecay":{"value":28},"toneDecay":{"value":12},
 "noiseMix":{"value":0.55},"toneMix":{"value":0.45},
 "highPass":{"value":0.86},"click":{"value":0.25}}}
""",
        ["clap.json"] = """
{"name":"Clap","noise":"pink","shape":"sine",
 "params":{"duration":{"range":[0.112,0.28,0.504]},
 "toneFreq":{"seed":1400,"curve":"freq"},
 "noiseDecay":{"value":36},"toneDecay":{"value":40},
 "noiseMix":{"value":0.85},"toneMix":{"value":0.08},
 "highPass":{"value":0.94},"click":{"value":0.25}}}
""",
        ["hat.json"] = """
{"name":"Hat","noise":"blue","shape":"sine","attack":40,
 "params":{"duration":{"range":[0.032,0.08,0.144]},
 "toneFreq":{"seed":6000,"curve":"freq"},
 "noiseDecay":{"value":70},"toneDecay":{"value":90},
 "noiseMix":{"value":0.95},"toneMix":{"value":0.04},
 "highPass":{"value":0.97},"click":{"value":0.25}}}
""",
        ["openhat.json"] = """
{"name":"OpenHat","noise":"violet","shape":"sine",
 "params":{"duration":{"range":[0.14,0.35,0.63]},
 "toneFreq":{"seed":5000,"curve":"freq"},
 "noiseDecay":{"value":14},"toneDecay":{"value":18},
 "noiseMix":{"value":0.9},"toneMix":{"value":0.05},
 "highPass":{"value":0.96},"click":{"value":0.25}}}
""",
        ["tom.json"] = """
{"name":"Tom","noise":"pink","shape":"tanh",
 "params":{"duration":{"range":[0.16,0.4,0.72]},
 "toneFreq":{"seed":110,"curve":"freq * (1 - 0.28 * min(time / 0.06, 1))"},
 "noiseDecay":{"value":22},"toneDecay":{"value":8},
 "noiseMix":{"value":0.2},"toneMix":{"value":0.85},
 "highPass":{"value":0.4},"click":{"value":0.25}}}
""",
        ["rim.json"] = """
{"name":"Rim","noise":"white","shape":"sine",
 "params":{"duration":{"range":[0.024,0.06,0.108]},
 "toneFreq":{"seed":900,"curve":"freq"},
 "noiseDecay":{"value":80},"toneDecay":{"value":45},
 "noiseMix":{"value":0.45},"toneMix":{"value":0.7},
 "highPass":{"value":0.9},"click":{"value":0.25}}}
""",
        ["cowbell.json"] = """
{"name":"Cowbell","noise":"white","shape":"cowbell",
 "params":{"duration":{"range":[0.16,0.4,0.72]},
 "toneFreq":{"seed":587,"curve":"freq"},
 "noiseDecay":{"value":10},"toneDecay":{"value":7},
 "noiseMix":{"value":0.05},"toneMix":{"value":0.8},
 "highPass":{"value":0.5},"click":{"value":0.25}}}
""",
        ["shaker.json"] = """
{"name":"Shaker","noise":"pink","shape":"sine",
 "params":{"duration":{"range":[0.072,0.18,0.324]},
 "toneFreq":{"seed":3000,"curve":"freq"},
 "noiseDecay":{"value":24},"toneDecay":{"value":40},
 "noiseMix":{"value":0.92},"toneMix":{"value":0.02},
 "highPass":{"value":0.93},"click":{"value":0.25}}}
""",
        ["blip.json"] = """
{"name":"Blip","noise":"white","shape":"sine",
 "params":{"duration":{"range":[0.08,0.2,0.36]},
 "toneFreq":{"seed":880,"curve":"freq * pow(2, -time * 2)"},
 "noiseDecay":{"value":30},"toneDecay":{"value":9},
 "noiseMix":{"value":0.02},"toneMix":{"value":1},
 "highPass":{"value":0.3},"click":{"value":0.25}}}
""",
        ["heartbeat.json"] = """
{"name":"Heartbeat","noise":"brown","shape":"tanh","gap":0.18,"dubRatio":1.35,
 "params":{"duration":{"range":[0.36,0.9,1.62]},
 "toneFreq":{"seed":55,"curve":"freq * (1 - 0.65 * min(time / 0.04, 1)) + 28"},
 "noiseDecay":{"value":18},"toneDecay":{"value":8},
 "noiseMix":{"value":0.22},"toneMix":{"value":0.85},
 "highPass":{"value":0.25},"click":{"value":0.2}}}
"""
    };

    /// <summary>
    /// The read-eval loop. An exception from any command prints its message and the loop continues,
    /// so a bad argument never ends the session.
    /// </summary>
    public static void Run()
    {
        EnsureModules();
        Console.WriteLine("Synth. 'help' lists commands.");
        while (true)
        {
            Console.Write("> ");
            var line = Console.ReadLine();
            // ReadLine returns null at end of input, which ends the loop the same way quit does.
            if (line is null) break;
            // Arguments are split on single spaces with empties removed, so several spaces count
            // as one separator.
            var args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (args.Length == 0) continue;
            try
            {
                switch (args[0].ToLowerInvariant())
                {
                    case "quit": case "exit": return;
                    case "help": Help(args.Length > 1 ? args[1] : null); break;
                    case "list":
                        // The printed index is a position in Tool.Keys, and Resolve turns a
                        // numeric argument back into the same position.
                        for (var i = 0; i < Tool.Count; i++) Console.WriteLine($"{i}  {Tool.Keys.ElementAt(i)}");
                        break;
                    case "show": Show(Resolve(Need(args, 1, "show <tool>"))); break;
                    // Everything after the key is passed as values. An empty list makes Set
                    // restore the factory value.
                    case "set": Set(Need(args, 1, "set <tool> <key>"), Need(args, 2, "set <tool> <key>"), args.Length > 3 ? args[3..] : []); break;
                    case "noise":
                        var tool = Resolve(Need(args, 1, "noise <tool> <name>"));
                        NoiseFor[tool] = ResolveNoise(Need(args, 2, "noise <tool> <name>"));
                        Console.WriteLine($"{tool} noise = {NoiseFor[tool]}");
                        break;
                    case "sow": SowCommand(args); break;
                    case "save": Save(args.Length > 1 ? args[1] : DefaultFile); break;
                    case "load": Load(args.Length > 1 ? args[1] : DefaultFile); break;
                    // Re-reading the files clears every table, so all set, noise and load edits
                    // are discarded.
                    case "reload": EnsureModules(); break;
                    // Copies each dictionary so that later edits to Tool leave Factory untouched.
                    // Modules is left as it is.
                    case "reset":
                        foreach (var (name, parameters) in Factory)
                            Tool[name] = new Dictionary<string, Param>(parameters, StringComparer.OrdinalIgnoreCase);
                        foreach (var (name, noise) in FactoryNoise) NoiseFor[name] = noise;
                        Console.WriteLine("Factory defaults restored.");
                        break;
                    default: Console.WriteLine("Unknown command. Type help."); break;
                }
            }
            catch (Exception error) { Console.WriteLine(error.Message); }
        }
    }

    // Load every .json module in hits/. If there are none, write the built-in
    // defaults there first, so the folder doubles as a template you can edit.
    private static void EnsureModules()
    {
        // Only when the folder has no JSON at all are the defaults written. A folder with a single
        // custom file gets none of the built-ins.
        Directory.CreateDirectory("hits");
        if (!Directory.EnumerateFiles("hits", "*.json").Any())
            foreach (var (file, json) in DefaultModules)
                File.WriteAllText(Path.Combine("hits", file), json.Trim());

        // All five tables are emptied together so that they stay keyed by the same module names.
        Modules.Clear();
        Factory.Clear();
        Tool.Clear();
        NoiseFor.Clear();
        FactoryNoise.Clear();

        // Files are taken in sorted path order. If two files share a name, ignoring case, the
        // later file replaces the earlier one.
        foreach (var file in Directory.GetFiles("hits", "*.json").OrderBy(f => f))
        {
            try
            {
                // Any parse error, a missing 'name' or 'params', or a recipe that fails to compile
                // skips only this file. Because nothing is stored until the end of the try, a
                // module is never half registered.
                using var doc = JsonDocument.Parse(File.ReadAllText(file));
                var root = doc.RootElement;
                // A JSON null name falls back to the file name without extension. A missing name
                // throws and skips the file.
                var module = new Module
                {
                    Name = root.GetProperty("name").GetString() ?? Path.GetFileNameWithoutExtension(file),
                    Noise = root.TryGetProperty("noise", out var noise) ? noise.GetString() ?? "white" : "white",
                    Shape = root.TryGetProperty("shape", out var shape) ? shape.GetString() ?? "sine" : "sine",
                    Gap = root.TryGetProperty("gap", out var gap) ? gap.GetDouble() : 0,
                    DubRatio = root.TryGetProperty("dubRatio", out var ratio) ? ratio.GetDouble() : 1,
                    Attack = root.TryGetProperty("attack", out var attack) ? attack.GetDouble() : 80
                };
                foreach (var item in root.GetProperty("params").EnumerateObject())
                {
                    var spec = item.Value;
                    // The kind is chosen by property: 'curve', which also needs 'seed', wins over
                    // 'range', and otherwise 'value' is required. Loaded values go straight into
                    // Param without Check, so only the finite test applies to them.
                    if (spec.TryGetProperty("curve", out var recipe))
                        module.Params[item.Name] = Param.Curve(spec.GetProperty("seed").GetDouble(),
                            Expr.Compile(recipe.GetString() ?? "freq"));
                    else if (spec.TryGetProperty("range", out var range))
                        module.Params[item.Name] = Param.Range(range.EnumerateArray().Select(x => x.GetDouble()).ToArray());
                    else
                        module.Params[item.Name] = Param.Single(spec.GetProperty("value").GetDouble());
                }
                Modules[module.Name] = module;
                // Factory and Tool get separate dictionary copies, so editing one never changes
                // the other.
                Factory[module.Name] = new Dictionary<string, Param>(module.Params, StringComparer.OrdinalIgnoreCase);
                Tool[module.Name] = new Dictionary<string, Param>(module.Params, StringComparer.OrdinalIgnoreCase);
                NoiseFor[module.Name] = module.Noise;
                FactoryNoise[module.Name] = module.Noise;
            }
            catch (Exception error) { Console.WriteLine($"Skipped {file}: {error.Message}"); }
        }

        Console.WriteLine($"Loaded {Modules.Count} modules from hits/.");
    }

    private static string Need(string[] args, int index, string usage)
    {
        if (args.Length <= index) throw new ArgumentException("Usage: " + usage);
        return args[index];
    }

    /// <summary>
    /// Matches in this order: a number as a position, clamped into range, then an exact name, then
    /// the shortest name with that prefix, then the first name containing the text. With 11 tools,
    /// '99' gives the last one. With Hat and Heartbeat loaded, 'h' gives Hat.
    /// </summary>
    private static string Resolve(object key)
    {
        var names = Tool.Keys.ToList();
        if (names.Count == 0) throw new InvalidOperationException("No modules loaded.");
        if (key is int index) return names[Math.Clamp(index, 0, names.Count - 1)];
        var text = key.ToString() ?? "";
        if (int.TryParse(text, out var number)) return names[Math.Clamp(number, 0, names.Count - 1)];
        return names.FirstOrDefault(k => k.Equals(text, StringComparison.OrdinalIgnoreCase))
            ?? names.Where(k => k.StartsWith(text, StringComparison.OrdinalIgnoreCase)).MinBy(k => k.Length)
            ?? names.FirstOrDefault(k => k.Contains(text, StringComparison.OrdinalIgnoreCase))
            ?? throw new KeyNotFoundException($"No tool matches '{text}'.");
    }

    /// <summary>
    /// Same as Resolve but with no numeric or substring step. With toneMix, toneFreq and toneDecay
    /// present, 'tone' picks toneMix because it is the shortest match.
    /// </summary>
    private static string ResolveKey(string tool, string key)
    {
        var keys = Tool[tool].Keys.ToList();
        return keys.FirstOrDefault(k => k.Equals(key, StringComparison.OrdinalIgnoreCase))
            ?? keys.Where(k => k.StartsWith(key, StringComparison.OrdinalIgnoreCase)).MinBy(k => k.Length)
            ?? throw new KeyNotFoundException($"No param '{key}' on {tool}. Keys: {string.Join(", ", keys)}");
    }

    /// <summary>
    /// 'b' matches bit, blue and brown by prefix, and bit wins as the shortest.
    /// </summary>
    private static string ResolveNoise(string name) =>
        NoiseNames.FirstOrDefault(n => n.Equals(name, StringComparison.OrdinalIgnoreCase))
        ?? NoiseNames.Where(n => n.StartsWith(name, StringComparison.OrdinalIgnoreCase)).MinBy(n => n.Length)
        ?? throw new KeyNotFoundException($"No noise '{name}'. Use {string.Join(", ", NoiseNames)}");

    /// <summary>
    /// The switch compares names exactly, so keys other than these get only the finite test and the
    /// order test.
    /// </summary>
    private static double[] Check(string key, double[] points)
    {
        if (points.Any(v => !double.IsFinite(v))) throw new ArgumentException(key + " needs finite numbers.");
        switch (key)
        {
            case "duration":
                if (points.Any(v => v <= 0 || v > 30)) throw new ArgumentException("duration must be between 0 and 30 seconds.");
                break;
            case "toneFreq":
                if (points.Any(v => v < 1 || v > 20000)) throw new ArgumentException("toneFreq must be from 1 to 20000 Hz.");
                break;
            case "noiseDecay" or "toneDecay":
                if (points.Any(v => v <= 0 || v > 500)) throw new ArgumentException(key + " must be from just above 0 to 500.");
                break;
            case "noiseMix" or "toneMix" or "click":
                if (points.Any(v => v < 0 || v > 4)) throw new ArgumentException(key + " must be from 0 to 4.");
                break;
            case "highPass":
                if (points.Any(v => v < 0 || v >= 1)) throw new ArgumentException("highPass must be from 0 up to, but not including, 1.");
                break;
        }
        // Only the first and last points are compared. A middle point is not checked against them.
        if (points.Length > 1 && points[0] > points[^1])
            throw new ArgumentException(key + " range must start at the minimum and end at the maximum.");
        return points;
    }

    /// <summary>
    /// 'current' prints the middle point that Render actually uses.
    /// </summary>
    private static void Show(string name)
    {
        var module = Modules[name];
        Console.WriteLine($"{name}  shape {module.Shape}  gap {module.Gap}");
        foreach (var (key, p) in Tool[name])
            Console.WriteLine($"  {key,-12} {(p.IsCallable ? "curve" : p.IsRange ? "range" : "single"),-6} {p.Format()}  current {p.Current}");
        Console.WriteLine($"  noise        {NoiseFor.GetValueOrDefault(name, "white")}");
    }

    private static void Set(string toolName, string key, string[] values)
    {
        var tool = Resolve(toolName);
        var resolved = ResolveKey(tool, key);
        // No values, '-' or 'default' copies the factory Param back. This needs the key to exist
        // in Factory as well as in Tool.
        if (values.Length == 0 || values[0] is "-" or "default")
        {
            Tool[tool][resolved] = Factory[tool][resolved];
            Console.WriteLine($"{tool}.{resolved} reset");
            return;
        }
        var points = Check(resolved, values.Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
        // A curve keeps its recipe and takes only the first number as its new seed. Otherwise one
        // number makes a single value and several make a range.
        Tool[tool][resolved] = Tool[tool][resolved].IsCallable ? Tool[tool][resolved].WithPoints([points[0]])
            : points.Length == 1 ? Param.Single(points[0]) : Param.Range(points);
        Console.WriteLine($"{tool}.{resolved} = {Tool[tool][resolved].Format()}");
    }

    // sow <tool> [file.wav] [key=value ...]  -- renders one sample
    private static void SowCommand(string[] args)
    {
        var tool = Resolve(Need(args, 1, "sow <tool> [file.wav] [key=value]"));
        // The second argument counts as the file name only if it ends in .wav. Otherwise the file
        // is the lowercased tool name plus .wav, and the argument is read as an override.
        var file = args.Length > 2 && args[2].EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? args[2] : tool.ToLowerInvariant() + ".wav";
        // For example, 'sow kick out.wav duration=0.3' starts overrides at index 3, while 'sow
        // kick duration=0.3' starts at 2.
        var firstOverride = file == args.ElementAtOrDefault(2) ? 3 : 2;
        var over = new Dictionary<string, Param>();
        for (var i = firstOverride; i < args.Length; i++)
        {
            var eq = args[i].IndexOf('=');
            if (eq < 0) throw new ArgumentException($"Override '{args[i]}' needs key=value.");
            var resolved = ResolveKey(tool, args[i][..eq]);
            // Override values are split on commas, unlike set, which uses spaces. They go through
            // the same Check.
            var points = Check(resolved, args[i][(eq + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray());
            over[resolved] = Tool[tool][resolved].IsCallable ? Tool[tool][resolved].WithPoints([points[0]])
                : points.Length == 1 ? Param.Single(points[0]) : Param.Range(points);
        }
        // Overrides apply to this render only and never reach Tool.
        WriteWav(file, Render(tool, over));
        Console.WriteLine("Wrote " + file);
    }

    private static float[] Render(string name, Dictionary<string, Param>? over)
    {
        var module = Modules[name];
        // Render works on a copy, so overrides replace entries without touching the working
        // parameters. Every key read below must exist, or the lookup throws.
        var p = new Dictionary<string, Param>(Tool[name], StringComparer.OrdinalIgnoreCase);
        if (over is not null) foreach (var (k, v) in over) p[k] = v;

        // Duration is clamped to 0.001–30 s and at least one sample is made. For example, 0.45 s
        // gives 19845 samples.
        var count = Math.Max(1, (int)(SampleRate * Math.Clamp(p["duration"].Current, 0.001, 30)));
        var samples = new float[count];
        // An unknown noise name falls back to white instead of failing.
        var noise = Noise[Noise.ContainsKey(NoiseFor.GetValueOrDefault(name, "white")) ? NoiseFor[name] : "white"];

        // One voice: noise plus a (possibly swept) tone. Called twice if this
        // tool has a gap - a two-hit drum.
        void Voice(int start, double ratio, double gain)
        {
            var phase = 0.0;
            var partialPhase = 0.0;
            // The state of a one-pole high-pass on the noise, where last is the previous raw
            // sample.
            var high = 0.0;
            var last = 0.0;
            // The clamp keeps the filter gain below 1. Values near 1 pass more low content, and 0
            // silences the high-passed noise.
            var keep = Math.Clamp(p["highPass"].Current, 0, 0.999);
            for (var i = start; i < count; i++)
            {
                var time = (i - start) / (double)SampleRate;
                var noiseSample = noise();
                // high follows changes in the noise, not its level, so slow drift is removed. The
                // click term below still uses the raw sample.
                high = keep * (high + noiseSample - last);
                last = noiseSample;
                // The Kick recipe with seed 140 starts at 140 + 42 = 182 Hz. Once time reaches
                // 0.05 s, min(...) is 1, giving 140 * 0.28 + 42 = 81.2 Hz. That is then scaled by
                // the voice ratio.
                var frequency = Math.Clamp(p["toneFreq"].At(time) * ratio, 1, 20000);
                // The phase is added up one sample at a time, so a sweeping frequency stays
                // continuous with no jumps.
                phase += 2 * Math.PI * frequency / SampleRate;
                // Only the cowbell shape uses this partial, at 1.5 times the main frequency.
                partialPhase += 2 * Math.PI * frequency * 1.5 / SampleRate;
                var tone = module.Shape.Equals("cowbell", StringComparison.OrdinalIgnoreCase)
                    ? 0.65 * Math.Sin(phase) + 0.35 * Math.Sin(partialPhase)
                    : Math.Sin(phase);
                // The tanh shape soft-clips the sine, after a gain of 1.6.
                if (module.Shape.Equals("tanh", StringComparison.OrdinalIgnoreCase)) tone = Math.Tanh(tone * 1.6);
                // Each layer decays as exp(-time * rate). A toneDecay of 10 falls to about 37%
                // after 0.1 s. Adding into samples lets a second voice overlap the first.
                samples[i] += (float)(gain * (
                    high * p["noiseMix"].Current * Math.Exp(-time * p["noiseDecay"].Current) +
                    tone * p["toneMix"].Current * Math.Exp(-time * p["toneDecay"].Current) +
                    noiseSample * p["click"].Current * Math.Exp(-time * module.Attack)));
            }
        }

        Voice(0, 1, 1);
        // The second hit starts gap seconds in, with its own time starting at zero again, its
        // pitch scaled by the ratio and 0.75 gain. The Heartbeat module's 0.18 s gap starts at
        // sample 7938 with pitch ×1.35.
        if (module.Gap > 0) Voice((int)(SampleRate * module.Gap), module.DubRatio, 0.75);

        // Normalize the peak to 0.9 of full scale.
        var peak = samples.Select(Math.Abs).DefaultIfEmpty(0).Max();
        // Near-silent output is left unscaled so the division stays bounded. Because of this
        // scaling, mix values only matter relative to each other.
        if (peak > 1e-6f) for (var i = 0; i < samples.Length; i++) samples[i] *= 0.9f / peak;
        return samples;
    }

    /// <summary>
    /// Writes one [tool] section per tool with a noise line and key=value lines, separated by blank
    /// lines, in the format Load reads.
    /// </summary>
    private static void Save(string path)
    {
        // The full path is resolved first, so a bare file name still yields the current folder to
        // create.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using var file = new StreamWriter(path);
        foreach (var (tool, parameters) in Tool)
        {
            file.WriteLine("[" + tool + "]");
            file.WriteLine("noise=" + NoiseFor.GetValueOrDefault(tool, "white"));
            foreach (var (k, p) in parameters) file.WriteLine(k + "=" + p.Format());
            file.WriteLine();
        }
        Console.WriteLine("Saved " + path);
    }

    /// <summary>
    /// Reads sections written by Save. Lines before the first header, blank lines, '#' lines and
    /// lines without '=' are skipped. A failing line throws out of the loop, and lines applied
    /// before it stay applied.
    /// </summary>
    private static void Load(string path)
    {
        string? tool = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            // Headers go through Resolve, so a short or partial tool name in the file still
            // matches a tool.
            if (line.StartsWith('[') && line.EndsWith(']')) { tool = Resolve(line[1..^1]); continue; }
            if (tool is null) continue;
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var key = line[..eq].Trim();
            var values = line[(eq + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (values.Length == 0) continue;
            // The word 'curve' is dropped so Set gets the seed and reseeds the existing recipe.
            // Other keys go through Set with its checks.
            if (key.Equals("noise", StringComparison.OrdinalIgnoreCase)) NoiseFor[tool] = ResolveNoise(values[0]);
            else Set(tool, key, values[0] == "curve" ? values[1..] : values);
        }
        Console.WriteLine("Loaded " + path);
    }

    private static void Help(string? topic)
    {
        if (string.IsNullOrWhiteSpace(topic))
        {
            Console.WriteLine("list | show <tool> | set <tool> <key> <n...> | noise <tool> <name> | sow <tool> [file] [k=v] | save | load | reload | reset | help | quit");
            Console.WriteLine("Modules come from hits/*.json. 'reload' reads them again.");
            return;
        }
        // Any topic word is simply echoed back.
        Console.WriteLine(topic);
    }

    /// <summary>
    /// Writes a 44-byte RIFF header and then 16-bit little-endian mono PCM. For 19845 samples the
    /// data is 39690 bytes and the RIFF size field is 39726.
    /// </summary>
    private static void WriteWav(string path, float[] samples)
    {
        using var file = File.Create(path);
        using var w = new BinaryWriter(file);
        var bytes = samples.Length * 2;
        w.Write("RIFF"u8); w.Write(36 + bytes); w.Write("WAVE"u8);
        // The fmt chunk is 16 bytes long, with format 1 for PCM and one channel.
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // The byte rate is two bytes per sample times the rate, the block align is 2, and the bit
        // depth is 16.
        w.Write(SampleRate); w.Write(SampleRate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(bytes);
        // Samples are clamped to ±1 and scaled by 32767.
        foreach (var s in samples) w.Write((short)(Math.Clamp(s, -1f, 1f) * short.MaxValue));
    }

    // Pink (rustle) and brown (rumble) noise are filtered white noise.
    private static double NextPink()
    {
        var white = Noise["white"]();
        // Six leaky one-pole filters with different decay rates are fed the same white sample.
        // Their sum tilts the spectrum toward low frequencies.
        b0 = 0.99886 * b0 + white * 0.0555179;
        b1 = 0.99332 * b1 + white * 0.0750759;
        b2 = 0.969 * b2 + white * 0.153852;
        b3 = 0.8665 * b3 + white * 0.3104856;
        b4 = 0.55 * b4 + white * 0.5329522;
        b5 = -0.7616 * b5 - white * 0.016898;
        var pink = b0 + b1 + b2 + b3 + b4 + b5 + b6 + white * 0.5362;
        // b6 is updated after the sum, so each output carries the previous sample's white term.
        b6 = white * 0.115926;
        return pink * 0.11;
    }

    private static double NextBrown()
    {
        // A leaky integrator: dividing by 1.02 pulls the sum back toward zero so it cannot drift
        // without bound.
        brown = (brown + 0.02 * Noise["white"]()) / 1.02;
        return brown * 3.5;
    }

    /// <summary>
    /// Pink filter state. It is static, so it carries over between renders and tools.
    /// </summary>
    private static double b0, b1, b2, b3, b4, b5, b6;
    private static double brown;

    private static double NextBlue()
    {
        var white = Noise["white"]();
        // The first difference of white noise lies in (-2, 2), and halving it keeps it within ±1.
        var blue = white - prevBlue;
        prevBlue = white;
        return blue * 0.5;
    }

    private static double NextViolet()
    {
        var white = Noise["white"]();
        // The second difference lies in (-4, 4), and scaling by 0.25 keeps it within ±1.
        var violet = white - 2 * prevViolet + prevViolet2;
        prevViolet2 = prevViolet;
        prevViolet = white;
        return violet * 0.25;
    }

    /// <summary>
    /// Previous white samples for the difference filters. They are kept across calls and renders.
    /// </summary>
    private static double prevBlue, prevViolet, prevViolet2;
}
