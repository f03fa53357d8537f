/*
 * Prints "Ping" and "Check" around two license calls, Ping3 and then PingShort, and always returns
 * Success without reading or changing document or network data. Each marker is written before its
 * call, so any output of that call follows it in the command history.
 */
using Rhino;
using Rhino.Commands;
using System.Runtime.InteropServices;

namespace LANMEREN.Core.Commands.Utilities
{
    [System.Runtime.InteropServices.Guid("2c161927-4d61-47c1-b8f9-d16892a655ea")]
    public class meldetraCheck : Command
    {
        static meldetraCheck _instance;
        public meldetraCheck()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraCheck command.</summary>
        public static meldetraCheck Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraCheck"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Ping");
            License.Ping3();
            RhinoApp.WriteLine("Check");
            License.PingShort();
            return Result.Success;
        }
    }
}
