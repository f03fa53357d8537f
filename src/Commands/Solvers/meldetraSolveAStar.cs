/*
 * Prompts for a radius, then runs the network's A* solver on every origin–destination pair,
 * printing each path's distance and its time in milliseconds. After each pair it replaces the
 * selection with the ids collected in PIDs. The radius is an instance field, so the value entered
 * becomes the next prompt's default.
 */
using System;
using System.Collections.Generic;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA;
using MELDETRA.Core;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;
using Settings = MELDETRA.Core.Settings;

namespace LANMEREN.Commands.Solvers
{
	[System.Runtime.InteropServices.Guid("0b149532-c499-46f1-9e82-8514ac567309")]
	public class meldetraSolveAStar : Command
	{
		private static meldetraSolveAStar _instance;
		private double radius = 300;

		public meldetraSolveAStar()
		{
			_instance = this;
		}

		public static meldetraSolveAStar Instance => _instance;

		public override string EnglishName => "meldetraSolveAStar";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// A failed or cancelled radius prompt prints "Exit" and stops the command.
			if (RhinoGet.GetNumber("Radius", false, ref this.radius) != Result.Success) { RhinoApp.WriteLine("Exit"); return Result.Cancel; }

			// One set is passed by ref to every call and is never cleared here. Each selection
			// therefore shows whatever the calls so far have left in it.
			var PIDs = new HashSet<Guid>();

			var timerPath = DateTime.Now;
			DateTime time2;
			TimeSpan span2;
			foreach (var origin in NetworkAnalyst.net.Origins)
			{
				foreach (var destination in NetworkAnalyst.net.Destinations)
				{
					// The timer brackets only the solver call, not printing or selection.
					timerPath = DateTime.Now;
					var path = NetworkAnalyst.net.SolveAStart(origin, destination, 1.0, radius, ref PIDs);
					time2 = DateTime.Now;
					span2 = time2 - timerPath;
					RhinoApp.WriteLine(path.Distance.ToString());
					RhinoApp.WriteLine("{0}", span2.TotalMilliseconds);
					doc.Objects.UnselectAll();
					doc.Objects.Select(PIDs);
				}
			}

			return Result.Success;
		}
	}
}
