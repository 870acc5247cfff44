// Stand-in of the host's RAPID services (RobotStudio.Services.Rapid) and of the syntax tree interface
// it uses (ActiproSoftware.Text.Parsing): urls, a small parser of module-level declarations and
// routines, and a line diff that hands on to DiffPlex.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ActiproSoftware.Text.Parsing;
using DiffPlex;

namespace ActiproSoftware.Text.Parsing
{
    public interface IAstNode
    {
        string Value { get; }
        IList<IAstNode> Children { get; }
        int? StartOffset { get; }
        int Length { get; }
    }
}

namespace RobotStudio.Services.Rapid
{
    /// <summary>
    /// A url "/RAPID/&lt;task&gt;/&lt;module&gt;"; the task and module parts may be missing.
    /// </summary>
    public class RapidUrl
    {
        public RapidUrl(string url)
        {
            var parts = url.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            IsValidRapidUrl = url.StartsWith("/") && parts.Length > 0 && parts[0].Equals("RAPID", StringComparison.OrdinalIgnoreCase);
            TaskName = parts.ElementAtOrDefault(1);
            ModuleName = parts.ElementAtOrDefault(2);
        }

        public bool IsValidRapidUrl { get; }
        public string TaskName { get; }
        public string ModuleName { get; }
    }

    public class LambdaComparer<T> : IEqualityComparer<T>
    {
        readonly Func<T, T, bool> _equals;

        public LambdaComparer(Func<T, T, bool> equals)
        {
            _equals = equals;
        }

        public bool Equals(T x, T y) => _equals(x, y);

        // Equal items must share a hash code, and the comparison is unknown, so all share one.
        public int GetHashCode(T obj) => 0;
    }
}

namespace RobotStudio.Services.Rapid.Language
{
    class AstNode : IAstNode
    {
        public AstNode(string value, int? startOffset = null, int length = 0, params IAstNode[] children)
        {
            Value = value;
            StartOffset = startOffset;
            Length = length;
            Children = children.ToList();
        }

        public string Value { get; }
        public IList<IAstNode> Children { get; }
        public int? StartOffset { get; }
        public int Length { get; }
    }

    public class RapidParseData
    {
        internal RapidParseData(IAstNode ast)
        {
            Ast = ast;
        }

        /// <summary>
        /// A "Module" node with a "DataDeclarations" and a "RoutineDeclarations" child.
        /// </summary>
        public IAstNode Ast { get; }
    }

    public static class RapidParser
    {
        // Strings and comments are blanked out first, so offsets stay those of the text.
        static readonly Regex StringsAndComments = new Regex("\"[^\"\n]*\"|![^\n]*");
        static readonly Regex Routine = new Regex(@"\b(?:LOCAL\s+)?(?:(?<kind>FUNC)\s+(?<type>\w+)\s+(?<name>\w+)|(?<kind>PROC|TRAP)\s+(?<name>\w+)).*?\bEND\k<kind>\b", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        static readonly Regex Data = new Regex(@"\b(?:(?:LOCAL|TASK)\s+)?(?<kind>VAR|PERS|CONST)\s+(?<type>\w+)\s+(?<name>\w+)(?<value>[^;]*);", RegexOptions.IgnoreCase);

        /// <summary>
        /// Parses the module-level "DataDeclaration" nodes (child 0 the type, child 1 the name, child 2 the
        /// storage kind, child 3 the rest up to the semicolon) and the PROC, FUNC and TRAP routines
        /// (child 0 the name, or for FUNC child 0 the type and child 1 the name).
        /// </summary>
        public static Task<RapidParseData> ParseModuleText(string text)
        {
            return Task.Run(() =>
            {
                var masked = StringsAndComments.Replace(text, m => new string(' ', m.Length));
                var routines = new AstNode("RoutineDeclarations");
                foreach (Match m in Routine.Matches(masked))
                {
                    var kind = m.Groups["kind"].Value.ToUpperInvariant();
                    var value = kind == "PROC" ? "ProcedureDeclaration" : kind == "FUNC" ? "FunctionDeclaration" : "TrapDeclaration";
                    var children = kind == "FUNC" ? new[] { Word(m.Groups["type"]), Word(m.Groups["name"]) } : new[] { Word(m.Groups["name"]) };
                    routines.Children.Add(new AstNode(value, m.Index, m.Length, children));
                }
                masked = Routine.Replace(masked, m => new string(' ', m.Length));

                var data = new AstNode("DataDeclarations");
                foreach (Match m in Data.Matches(masked))
                {
                    var kind = m.Groups["kind"];
                    data.Children.Add(new AstNode("DataDeclaration", m.Index, m.Length, Word(m.Groups["type"]), Word(m.Groups["name"]), Word(kind), Word(m.Groups["value"], text)));
                }
                return new RapidParseData(new AstNode("Module", 0, text.Length, data, routines));
            });
        }

        static IAstNode Word(Group g, string text = null)
        {
            return new AstNode((text == null ? g.Value : text.Substring(g.Index, g.Length)).Trim(), g.Index, g.Length);
        }

        public static IEnumerable<IAstNode> ChildCollection(this IAstNode node, string name)
        {
            return node.Children.Where(c => c.Value == name).SelectMany(c => c.Children);
        }
    }
}

namespace RobotStudio.Services.Rapid.DifferenceEngine
{
    public enum DiffEngineLevel
    {
        FastImperfect,
        Medium,
        SlowPerfect
    }

    public enum DiffResultSpanStatus
    {
        NoChange,
        Replace,
        DeleteSource,
        AddDestination
    }

    public class DiffList_String
    {
        public DiffList_String(string text, bool ignoreWhiteSpace)
        {
            Text = text;
            IgnoreWhiteSpace = ignoreWhiteSpace;
        }

        internal string Text { get; }
        internal bool IgnoreWhiteSpace { get; }
    }

    /// <summary>
    /// A run of lines: unchanged, replaced, only in the source or only in the destination.
    /// </summary>
    public class DiffResultSpan
    {
        internal DiffResultSpan(DiffResultSpanStatus status, int length)
        {
            Status = status;
            Length = length;
        }

        public DiffResultSpanStatus Status { get; }
        public int Length { get; }
    }

    public class DiffEngine
    {
        readonly ArrayList _report = new ArrayList();

        /// <summary>
        /// Compares the two texts line by line; DiffPlex always finds a minimal diff, whatever the level.
        /// </summary>
        public void ProcessDiff(DiffList_String source, DiffList_String destination, DiffEngineLevel level)
        {
            var diff = Differ.Instance.CreateLineDiffs(source.Text, destination.Text, source.IgnoreWhiteSpace || destination.IgnoreWhiteSpace);
            _report.Clear();
            var line = 0;
            foreach (var block in diff.DiffBlocks)
            {
                var replaced = Math.Min(block.DeleteCountA, block.InsertCountB);
                Add(DiffResultSpanStatus.NoChange, block.DeleteStartA - line);
                Add(DiffResultSpanStatus.Replace, replaced);
                Add(DiffResultSpanStatus.DeleteSource, block.DeleteCountA - replaced);
                Add(DiffResultSpanStatus.AddDestination, block.InsertCountB - replaced);
                line = block.DeleteStartA + block.DeleteCountA;
            }
            Add(DiffResultSpanStatus.NoChange, diff.PiecesOld.Count - line);
        }

        void Add(DiffResultSpanStatus status, int length)
        {
            if (length > 0)
                _report.Add(new DiffResultSpan(status, length));
        }

        public ArrayList DiffReport() => _report;
    }
}
