/*
 * Stores the id of one picked curve under the "_edge" key of the user dictionary of each picked
 * point, tying those points to that edge. A cancelled or failed pick in either prompt ends the
 * command with Success and changes nothing.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;
using System;
using Rhino.DocObjects;

namespace LANMEREN.Core.Commands.Utilities
{
	[System.Runtime.InteropServices.Guid("1f5593a4-bf21-4d68-bd5b-f7a99c380309")]
	public class meldetraBindEdge : Command
	{
		static meldetraBindEdge _instance;
		public meldetraBindEdge()
		{
			_instance = this;
		}

		/// <summary>The only instance of the meldetraBindEdge command.</summary>
		public static meldetraBindEdge Instance
		{
			get { return _instance; }
		}

		public override string EnglishName
		{
			get { return "meldetraBindEdge"; }
		}

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			ObjRef[] pointRefs;
			Result rc = RhinoGet.GetMultipleObjects("Points", true, Rhino.DocObjects.ObjectType.Point, out pointRefs);
			if (rc != Result.Success)
				return Result.Success;

			ObjRef edgeRef;
			rc = RhinoGet.GetOneObject("Edge", true, Rhino.DocObjects.ObjectType.Curve, out edgeRef);
			if (rc != Result.Success)
				return Result.Success;

			foreach (ObjRef r in pointRefs)
			{
				// The attributes are copied and written back through ModifyAttributes rather than
				// edited on the document object. Set replaces any earlier "_edge" value, so
				// binding a point again overwrites its edge.
				ObjectAttributes attrs = r.Object().Attributes.Duplicate();
				attrs.UserDictionary.Set("_edge", edgeRef.ObjectId);
				doc.Objects.ModifyAttributes(r, attrs, true);
			}

			// Both picks succeeded to reach this line, so it prints the edge pick's Success
			// result.
			RhinoApp.WriteLine(rc.ToString());

			return Result.Success;
		}
	}
}
