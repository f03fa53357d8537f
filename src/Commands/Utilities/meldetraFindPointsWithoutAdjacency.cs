/*
 * Writes to the command line the key of every access point in the shared network whose Neighbors
 * collection is empty, one key per line. The document is not changed. Nothing is printed when
 * every point has at least one neighbor.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace LANMEREN.Commands.Utilities
{
    [Guid("bbf27391-cf0a-48c0-8f9b-5908da312e9f")]
    public class meldetraFindPointsWithoutAdjacency : Command
    {
        static meldetraFindPointsWithoutAdjacency _instance;
        public meldetraFindPointsWithoutAdjacency()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraFindPointsWithoutAdjacency command.</summary>
        public static meldetraFindPointsWithoutAdjacency Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraFindPointsWithoutAdjacency"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The neighbor lists are read as they currently are, since this command does not
            // rebuild them first.
            foreach (KeyValuePair<Guid, AccessPoint> a in NetworkAnalyst.net.AccessPoints)
            {
                if (a.Value.Neighbors.Count == 0)
                {
                    RhinoApp.WriteLine(a.Key.ToString());
                }
            }
            return Result.Success;
        }
    }
}
