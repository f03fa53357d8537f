using Rhino;
using Rhino.Commands;

namespace LANMEREN.Core.Commands.Solvers
{
    /// <summary>
    /// Command with no body yet; running it does nothing and reports success.
    /// </summary>
    public class meldetraSolvePathByID : Command
    {
        private static meldetraSolvePathByID _instance;
        public meldetraSolvePathByID()
        {
            _instance = this;
        }

        public static meldetraSolvePathByID Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolvePathByID"; }
        }


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Result.Success;
        }
    }
}
