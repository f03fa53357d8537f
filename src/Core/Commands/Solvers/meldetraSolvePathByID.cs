/*
 * Registers the meldetraSolvePathByID command and keeps its latest instance in a static field;
 * RunCommand reads NetworkAnalyst.net and changes only the document's selection.
 */
using Rhino;
using Rhino.Commands;

namespace LANMEREN.Core.Commands.Solvers
{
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


        /// <summary>
        /// Finds the shortest network path between two access points given by their ids, prints
        /// its length and selects the edges the search visited.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string origin_text = "", destination_text = "";
            // Cancelling either string prompt returns Cancel, while ids that fail validation below
            // only print a message and return Success.
            if (Rhino.Input.RhinoGet.GetString("Origin ID", false, ref origin_text) != Result.Success) return Result.Cancel;
            if (Rhino.Input.RhinoGet.GetString("Destination ID", false, ref destination_text) != Result.Success) return Result.Cancel;
            // The checks short-circuit, so the destination text is parsed only after the origin
            // parsed and was found among the access points.
            if (!System.Guid.TryParse(origin_text, out System.Guid origin_id) || !NetworkAnalyst.net.AccessPoints.ContainsKey(origin_id)
                || !System.Guid.TryParse(destination_text, out System.Guid destination_id) || !NetworkAnalyst.net.AccessPoints.ContainsKey(destination_id))
            {
                RhinoApp.WriteLine("Both IDs have to be access points of the network");
                return Result.Success;
            }

            var visited_edges = new System.Collections.Generic.HashSet<System.Guid>();
            // The 1.0 and positive-infinity arguments are fixed; visited_edges is filled by
            // reference and its ids replace the current selection.
            var path = NetworkAnalyst.net.SolveAStart(origin_id, destination_id, 1.0, double.PositiveInfinity, ref visited_edges);
            RhinoApp.WriteLine("Distance: {0}", path.Distance);
            doc.Objects.UnselectAll();
            doc.Objects.Select(visited_edges);
            doc.Views.Redraw();
            return Result.Success;
        }
    }
}
