using Rhino;
using Xunit;

// The plug-in keeps its network in a static field: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDETRA.Tests
{
    /// <summary>Runs typed lines through the host's own command line.</summary>
    public static class HostRun
    {
        public static string Run(string lines) => Run(lines, out _);

        public static string Run(string lines, out RhinoDoc doc)
        {
            var output = new StringWriter();
            doc = RhinoHost.Host.Run(new StringReader(lines), output);
            return output.ToString();
        }
    }
}
