/*
 * Draws the gradient of one picked access point as arrows and labelled dots. Each entry of the
 * point's Gradient table links a node (the key) to Item1, another node key, and carries a distance
 * in Item2. Each entry adds one arrow and one text dot on the current layer.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Linq;

namespace LANMEREN.Core.Commands.Utilities
{
	public class meldetraDrawDistanceGradient : Command
	{
		static meldetraDrawDistanceGradient _instance;
		public meldetraDrawDistanceGradient()
		{
			_instance = this;
		}

		///<summary>The only instance of the meldetraDrawDistanceGradient command.</summary>
		public static meldetraDrawDistanceGradient Instance => _instance;

		public override string EnglishName => "meldetraDrawDistanceGradient";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			Result rc;
			ObjRef r;
			
			rc = RhinoGet.GetOneObject("Select Access Point", true, Rhino.DocObjects.ObjectType.Point, out r);
			if (rc == Result.Cancel) return Result.Cancel;
			if (r == null) return Result.Cancel;

			var source_node = "";
			var newdest = new Point3d(0, 0, 0);

			var uuid = r.ObjectId;
			if (!NetworkAnalyst.net.AccessPoints.ContainsKey(uuid)) return Result.Cancel;

			foreach (var gradp in NetworkAnalyst.net.AccessPoints[uuid].Gradient)
			{
				var from = gradp.Key;
				var to = gradp.Value.Item1;
				var dist = gradp.Value.Item2;

				var n1 = NetworkAnalyst.net.Nodes[from].Point;
				var n2 = NetworkAnalyst.net.Nodes[to].Point;
				// The line runs from the Item1 node to the key node and gets an end arrowhead, so
				// each arrow points at the node the entry belongs to.
				var ln = new Line(n2, n1);

				var att = doc.CreateDefaultAttributes();
				att.ObjectDecoration = Rhino.DocObjects.ObjectDecoration.EndArrowhead;
				att.LayerIndex = doc.Layers.CurrentLayerIndex;

				doc.Objects.AddCurve(ln.ToNurbsCurve(), att);

				source_node = from + " = " + dist.ToString("N01") + " F:" + to;
				newdest = NetworkAnalyst.net.Nodes[gradp.Key].Point;
				// The dot reads "key (distance)" with one decimal, so node 12 at 345.67 gives "12
				// (345.7)".
				doc.Objects.AddTextDot(from + " (" + dist.ToString("N01") + ")", newdest);
			}

			return Result.Success;
		}
	}
}
