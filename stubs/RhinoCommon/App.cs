// Stand-in for RhinoCommon (Rhino's API), which is not served: the application, plug-in and command
// classes, only the members the plug-in calls, plus what the host needs to drive them.
using System;
using System.Collections.Generic;
using System.IO;

namespace Rhino
{
    public static class RhinoApp
    {
        /// <summary>Where the command history goes; the host sets it.</summary>
        public static TextWriter Out = Console.Out;
        /// <summary>The typed command lines; the host sets it.</summary>
        public static TextReader In = TextReader.Null;

        public static event EventHandler Idle;

        public static void WriteLine(string message) => Out.WriteLine(message);
        public static void WriteLine(string format, params object[] args) => Out.WriteLine(string.Format(format, args));
        public static void Write(string message) => Out.Write(message);
        public static void Wait() { }

        /// <summary>Echoes the prompt, reads the next typed line and echoes it; null at end of input.</summary>
        public static string ReadAnswer(string prompt)
        {
            Out.Write(prompt + ": ");
            string line = In.ReadLine();
            Out.WriteLine(line ?? "<Escape>");
            return line?.Trim();
        }

        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);
    }
}

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3, UnknownCommand = 4, CancelModelessDialog = 5, ExitRhino = 0x0FFFFFFF }
    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        public abstract string EnglishName { get; }
        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);
        /// <summary>How the host runs the command, as Rhino does.</summary>
        public Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success = 1, ErrorShowDialog = 0, ErrorNoDialog = -1 }

    public abstract class PlugIn
    {
        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
        /// <summary>How the host loads the plug-in, as Rhino does.</summary>
        public LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }
}

namespace Rhino
{
    public static class RhinoMath
    {
        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;
    }
}

namespace Rhino.UI
{
    /// <summary>Rhino's progress meter; nothing is shown here.</summary>
    public static class StatusBar
    {
        public static int ShowProgressMeter(int lowerLimit, int upperLimit, string label, bool embedLabel, bool showPercentComplete) => 1;
        public static int UpdateProgressMeter(int position, bool absolute) => 1;
        public static void HideProgressMeter() { }
    }

    public static class RhinoEtoApp
    {
        /// <summary>Rhino's main window; there is none here.</summary>
        public static Eto.Forms.Window MainWindow => null;
    }
}
