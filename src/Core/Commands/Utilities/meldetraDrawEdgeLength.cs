/*
 * Labels every edge of the shared network with its Cost, formatted to one decimal, in a text dot
 * placed on the edge's curve.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace LANMEREN.Core.Commands.Utilities
{
	public class meldetraDrawEdgeLength : Command
	{
		static meldetraDrawEdgeLength _instance;
		public meldetraDrawEdgeLength()
		{
			_instance = this;
		}

		///<summary>The only instance of the meldetraDrawEdgeLength command.</summary>
		public static meldetraDrawEdgeLength Instance => _instance;

		public override string EnglishName => "meldetraDrawEdgeLength";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			foreach (var pair in NetworkAnalyst.net.Edges)
			{
				var d = pair.Value.Cost;
				// PointAt takes a curve parameter, so the dot sits at parameter 0.5 of the curve's
				// domain.
				var p = pair.Value.Curve.PointAt(0.5);
				doc.Objects.AddTextDot(d.ToString("N01"), p);
			}

			return Result.Success;
		}
	}
}
