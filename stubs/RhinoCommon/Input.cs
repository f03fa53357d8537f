// Stand-in for RhinoCommon's command-line input: every prompt takes the next typed line (see
// README.md): a word, a number, an option by name or Name=Value, object ids or "all";
// an empty line is Enter, the end of input is Escape.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino.Commands;
using Rhino.DocObjects;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 7, Object = 12, String = 14 }

    public static class RhinoGet
    {
        public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
        {
            var gs = new Custom.GetString();
            gs.SetCommandPrompt(prompt);
            gs.SetDefaultString(outputString);
            gs.AcceptNothing(acceptNothing);
            var r = gs.Get();
            if (r == GetResult.String) { outputString = gs.StringResult(); return Result.Success; }
            return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber) => GetNumber(prompt, acceptNothing, ref outputNumber, double.MinValue, double.MaxValue);

        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            var gn = new Custom.GetNumber();
            gn.SetCommandPrompt(prompt);
            gn.SetDefaultNumber(outputNumber);
            gn.AcceptNothing(acceptNothing);
            gn.SetLowerLimit(lowerLimit, false);
            gn.SetUpperLimit(upperLimit, false);
            var r = gn.Get();
            if (r == GetResult.Number) { outputNumber = gn.Number(); return Result.Success; }
            return r == GetResult.Nothing ? Result.Nothing : Result.Cancel;
        }

        public static Result GetOneObject(string prompt, bool acceptNothing, ObjectType filter, out ObjRef rhObject)
        {
            var r = GetMultipleObjects(prompt, acceptNothing, filter, out ObjRef[] refs);
            rhObject = refs?.FirstOrDefault();
            return r;
        }

        /// <summary>Preselected objects that pass the filter are taken; else a line of ids, or "all".</summary>
        public static Result GetMultipleObjects(string prompt, bool acceptNothing, ObjectType filter, out ObjRef[] rhObjects)
        {
            rhObjects = null;
            var doc = RhinoDoc.ActiveDoc;
            bool Accepts(RhinoObject o) => filter == ObjectType.AnyObject || (o.ObjectType & filter) != 0;
            // Preselected objects that pass the filter are returned at once, with no prompt.
            // Objects that fail the filter are dropped silently rather than deselected.
            var selected = doc.Objects.GetSelectedObjects(false, false).Where(Accepts).ToList();
            if (selected.Count > 0) { rhObjects = selected.Select(o => new ObjRef(o)).ToArray(); return Result.Success; }
            for (;;)
            {
                string line = RhinoApp.ReadAnswer(prompt);
                if (line == null) return Result.Cancel;
                if (line.Length == 0) return acceptNothing ? Result.Nothing : Result.Cancel;
                List<RhinoObject> picked;
                if (line.Equals("all", StringComparison.OrdinalIgnoreCase)) picked = doc.Objects.Where(Accepts).ToList();
                else
                {
                    picked = new List<RhinoObject>();
                    foreach (var word in line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var o = Guid.TryParse(word, out var id) ? doc.Objects.Find(id) : null;
                        if (o == null || !Accepts(o)) RhinoApp.WriteLine($"{word} is not an object of the kind asked for");
                        else if (!picked.Contains(o)) picked.Add(o);
                    }
                }
                if (picked.Count == 0) { RhinoApp.WriteLine("No objects picked"); continue; }
                rhObjects = picked.Select(o => new ObjRef(o)).ToArray();
                return Result.Success;
            }
        }
    }
}

namespace Rhino.Input.Custom
{
    public class OptionToggle
    {
        public string OffValue { get; }
        public string OnValue { get; }
        public bool CurrentValue { get; set; }
        public OptionToggle(bool initialValue, string offValue, string onValue) { CurrentValue = initialValue; OffValue = offValue; OnValue = onValue; }
    }

    public class OptionDouble
    {
        readonly double _lower = double.MinValue, _upper = double.MaxValue;
        double _value;
        public OptionDouble(double initialValue) { _value = initialValue; }
        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) { _value = initialValue; _lower = lowerLimit; _upper = upperLimit; }
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) { _value = initialValue; if (setLowerLimit) _lower = limit; else _upper = limit; }
        public double CurrentValue { get => _value; set => _value = Math.Max(_lower, Math.Min(_upper, value)); }
        internal bool Accepts(double v) => v >= _lower && v <= _upper;
    }

    public class OptionInteger
    {
        readonly int _lower = int.MinValue, _upper = int.MaxValue;
        int _value;
        public OptionInteger(int initialValue, bool setLowerLimit, int limit) { _value = initialValue; if (setLowerLimit) _lower = limit; else _upper = limit; }
        public int CurrentValue { get => _value; set => _value = Math.Max(_lower, Math.Min(_upper, value)); }
        internal bool Accepts(int v) => v >= _lower && v <= _upper;
    }

    public class CommandLineOption
    {
        public int Index { get; internal set; }
        public string EnglishName { get; internal set; }
        public int CurrentListOptionIndex { get; internal set; }
        internal OptionToggle Toggle;
        internal OptionDouble Double;
        internal OptionInteger Integer;
        internal string[] List;

        internal string Shown()
        {
            if (Toggle != null) return $"{EnglishName}={(Toggle.CurrentValue ? Toggle.OnValue : Toggle.OffValue)}";
            if (Double != null) return $"{EnglishName}={Double.CurrentValue.ToString(CultureInfo.InvariantCulture)}";
            if (Integer != null) return $"{EnglishName}={Integer.CurrentValue}";
            if (List != null) return $"{EnglishName}={List[CurrentListOptionIndex]}";
            return EnglishName;
        }
    }

    /// <summary>What every getter shares: the prompt, the options and reading one answer.</summary>
    public abstract class GetBaseClass : IDisposable
    {
        readonly List<CommandLineOption> _options = new List<CommandLineOption>();
        string _prompt = "";
        string _promptDefault;
        CommandLineOption _option;
        protected bool _acceptNothing, _acceptString;
        protected string _string;
        protected double _number = double.NaN;

        public void SetCommandPrompt(string prompt) => _prompt = prompt;
        public void SetCommandPromptDefault(string defaultValue) => _promptDefault = defaultValue;
        public void AcceptNothing(bool enable) => _acceptNothing = enable;
        public void AcceptString(bool enable) => _acceptString = enable;
        public void Dispose() { }

        int Add(CommandLineOption o) { o.Index = _options.Count + 1; _options.Add(o); return o.Index; }
        public int AddOption(string englishOption) => Add(new CommandLineOption { EnglishName = englishOption });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption { EnglishName = englishName, Toggle = toggleValue });
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption { EnglishName = englishName, Double = numberValue });
        public int AddOptionInteger(string englishName, ref OptionInteger intValue) => Add(new CommandLineOption { EnglishName = englishName, Integer = intValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
            => Add(new CommandLineOption { EnglishName = englishOptionName, List = listValues.ToArray(), CurrentListOptionIndex = listCurrentIndex });

        public CommandLineOption Option() => _option;
        public int OptionIndex() => _option?.Index ?? -1;
        public string StringResult() => _string;
        /// <summary>The kind of the last answer.</summary>
        public GetResult Result() => _result;
        GetResult _result = GetResult.NoResult;

        /// <summary>Reads lines until one is an answer: Cancel at the end of input, Nothing for an empty line, Option for an option.</summary>
        protected GetResult Read(Func<string, GetResult?> value) => _result = ReadAnswer(value);

        GetResult ReadAnswer(Func<string, GetResult?> value)
        {
            _option = null;
            string shown = _prompt + (_promptDefault != null ? $" <{_promptDefault}>" : "");
            if (_options.Count > 0) shown += " ( " + string.Join(" ", _options.Select(o => o.Shown())) + " )";
            for (;;)
            {
                string line = RhinoApp.ReadAnswer(shown);
                if (line == null) return GetResult.Cancel;
                if (line.Length == 0) return GetResult.Nothing;
                int eq = line.IndexOf('=');
                string name = eq < 0 ? line : line.Substring(0, eq).Trim();
                var option = _options.FirstOrDefault(o => string.Equals(o.EnglishName, name, StringComparison.OrdinalIgnoreCase));
                if (option != null)
                {
                    string arg = eq < 0 ? null : line.Substring(eq + 1).Trim();
                    if (SetOption(option, arg)) { _option = option; return GetResult.Option; }
                    RhinoApp.WriteLine($"Invalid value for {option.EnglishName}");
                    continue;
                }
                var r = value(line);
                if (r.HasValue) return r.Value;
                RhinoApp.WriteLine($"Unknown answer: {line}");
            }
        }

        static bool SetOption(CommandLineOption o, string arg)
        {
            if (o.Toggle != null)
            {
                if (arg == null) { o.Toggle.CurrentValue = !o.Toggle.CurrentValue; return true; }
                if (arg.Equals(o.Toggle.OnValue, StringComparison.OrdinalIgnoreCase) || arg.Equals("true", StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = true;
                else if (arg.Equals(o.Toggle.OffValue, StringComparison.OrdinalIgnoreCase) || arg.Equals("false", StringComparison.OrdinalIgnoreCase)) o.Toggle.CurrentValue = false;
                else return false;
                return true;
            }
            if (o.Double != null || o.Integer != null || o.List != null)
            {
                arg ??= RhinoApp.ReadAnswer(o.Shown());
                if (arg == null) return false;
            }
            if (o.Double != null)
            {
                if (!double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || !o.Double.Accepts(d)) return false;
                o.Double.CurrentValue = d;
            }
            else if (o.Integer != null)
            {
                if (!int.TryParse(arg, out int i) || !o.Integer.Accepts(i)) return false;
                o.Integer.CurrentValue = i;
            }
            else if (o.List != null)
            {
                int i = Array.FindIndex(o.List, v => v.Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (i < 0) return false;
                o.CurrentListOptionIndex = i;
            }
            return true;
        }

        internal static double? ParseNumber(string s) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;
    }

    public class GetString : GetBaseClass
    {
        string _default;
        public void SetDefaultString(string defaultValue) => _default = defaultValue;
        public GetResult Get()
        {
            var r = Read(line => { _string = line; return GetResult.String; });
            if (r == GetResult.Nothing && !_acceptNothing && _default != null) { _string = _default; return GetResult.String; }
            return r;
        }
    }

    public class GetNumber : GetBaseClass
    {
        double? _default;
        double _lower = double.MinValue, _upper = double.MaxValue;
        public void SetDefaultNumber(double defaultNumber) => _default = defaultNumber;
        /// <summary>
        /// Both strictlyGreaterThan here and strictlyLessThan below are ignored, so a limit is
        /// always inclusive. In Rhino, setting either flag rejects a number equal to that limit.
        /// </summary>
        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) => _lower = lowerLimit;
        public void SetUpperLimit(double upperLimit, bool strictlyLessThan) => _upper = upperLimit;
        public double Number() => _number;
        public GetResult Get()
        {
            var r = Read(line =>
            {
                var d = ParseNumber(line);
                if (d.HasValue && d >= _lower && d <= _upper) { _number = d.Value; return GetResult.Number; }
                if (_acceptString) { _string = line; return GetResult.String; }
                return null;
            });
            if (r == GetResult.Nothing && !_acceptNothing && _default.HasValue) { _number = _default.Value; return GetResult.Number; }
            return r;
        }
    }

}
