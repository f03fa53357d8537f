/*
 * Splits the network's edges into connected clusters and adds each cluster's document objects to a
 * group named "NetworkCluster-" plus its number. Clusters are found by a flood fill that moves
 * from an edge to its end nodes and then to those nodes' edges. inCluster records each edge's
 * cluster number, so every edge is taken once.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Collections;
using System;
using System.Collections.Generic;

namespace LANMEREN.Core.Commands.Utilities
{
	[System.Runtime.InteropServices.Guid("4edf81fc-fad9-48cf-a7b2-cd5071f8a2c9")]
	public class meldetraNetworkCluster : Command
	{
		static meldetraNetworkCluster _instance;
		public meldetraNetworkCluster()
		{
			_instance = this;
		}

		///<summary>The only instance of the meldetraNetworkCluster command.</summary>
		public static meldetraNetworkCluster Instance => _instance;

		public override string EnglishName => "meldetraNetworkCluster";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			var inCluster	= new Dictionary<Guid, int>();
			var clusters	= new Dictionary<int, HashSet<Guid>>();

			var queueN		= new Stack<int>();
			var queueE		= new Stack<Guid>();

			var clusterCount = 0;
			// Each edge not yet in a cluster starts a new one, numbered from 1. Edges A-B and B-C,
			// which share node B, end up in cluster 1, and a separate edge D-E ends up in cluster
			// 2.
			foreach (var e in NetworkAnalyst.net.Edges.Keys)
			{
				if (inCluster.ContainsKey(e)) continue;
				clusterCount++;
				inCluster[e]			= clusterCount;
				clusters[clusterCount]	= new HashSet<Guid>();
				clusters[clusterCount].Add(e);
				queueE.Push(e);

				while(queueE.Count > 0)
				{
					var currentEdge = queueE.Pop();
					queueN.Clear();
					queueN.Push(NetworkAnalyst.net.Edges[currentEdge].StartNode);
					queueN.Push(NetworkAnalyst.net.Edges[currentEdge].EndNode);

					while(queueN.Count > 0)
					{
						var nn = queueN.Pop();
						foreach(var c in NetworkAnalyst.net.Nodes[nn].Edges)
						{
							// An edge is numbered and added the moment it is first seen, so it is
							// pushed once and the loops stop when its component is used up. Using
							// stacks makes the walk depth-first, which does not change the
							// resulting clusters.
							if (!inCluster.ContainsKey(c))
							{
								inCluster[c] = clusterCount;
								clusters[clusterCount].Add(c);
								queueE.Push(c);
							}
						}
					}
				}
			}

			RhinoApp.WriteLine("Number of clusters {0}", clusterCount);
			foreach (var clusterKey in clusters.Keys)
			{
				var groupName = "NetworkCluster-" + clusterKey.ToString();
				var groupIndex = doc.Groups.Add(groupName);
				// A second run finds the group of the first.
				if (groupIndex < 0) groupIndex = doc.Groups.Find(groupName, true);
				foreach(var cid in clusters[clusterKey])
				{
					// Edge keys are used as document object ids; an object deleted since is
					// skipped.
					var rhObj = doc.Objects.Find(cid);
					if (rhObj == null) continue;
					var attribs = rhObj.Attributes.Duplicate();
					attribs.AddToGroup(groupIndex);
					doc.Objects.ModifyAttributes(rhObj.Id, attribs, true);
				}
			}

			return Result.Success;
		}
	}

}
