/*
 * Runs CollectTags from every origin, using a chosen origin tag, destination tag and search
 * radius, and saves the destination ids found for each key as indented JSON to a file the user
 * picks. The tag names and radius are static, so they carry over between runs in the same session.
 * Before prompting, each remembered tag name is checked against the network's attribute names and
 * reset to Count if it is missing. After the prompt and the point checks, the adjacency is built
 * with the radius and turn penalty off, CollectTags fills the results, and the save dialog decides
 * whether anything is written.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using LANMEREN.Commands.Interfaces;
using Newtonsoft.Json;

namespace LANMEREN.Core.Commands.Solvers
{
    public class meldetraCollectTags : Command
    {
        private static meldetraCollectTags _instance;
        public meldetraCollectTags()
        {
            _instance = this;
        }

        public static meldetraCollectTags Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraCollectTags"; }
        }

        /// <summary>
        /// Index into AllNames for the origin tag list; it starts at -1 and is recomputed from the
        /// remembered name on each run.
        /// </summary>
        private static int _OriginTagIndex = -1;
        private static string _OriginTagName = "Count";

        private static int _DestinationTagIndex = -1;
        private static string _DestinationTagName = "Count";

        /// <summary>
        /// Search radius remembered between runs and offered as the prompt's default number.
        /// </summary>
        private static double radius_value = 600;
        private static double beta = 0.004;
        private static double alpha = 1;

        #region RunCommand
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            // A remembered tag name that is missing from the current network falls back to Count
            // before its list index is looked up.
            if (!NetworkAnalyst.net.AllNames.Contains(_OriginTagName))
                _OriginTagName = "Count";
            _OriginTagIndex = NetworkAnalyst.net.AllNames.IndexOf(_OriginTagName);

            if (!NetworkAnalyst.net.AllNames.Contains(_DestinationTagName))
                _DestinationTagName = "Count";
            _DestinationTagIndex = NetworkAnalyst.net.AllNames.IndexOf(_DestinationTagName);

            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }


            // Typing a number sets the radius and starts the run at once, Enter keeps the
            // remembered radius, and option picks prompt again.
            GetNumber go = new GetNumber();
            go.AcceptNothing(true);
            go.SetCommandPrompt(" Search Radius ");
            go.SetDefaultNumber(radius_value);

            var attributeNames = NetworkAnalyst.net.AllNames.ToArray();
            int originCountTagIndex = go.AddOptionList("OriginTag", attributeNames, _OriginTagIndex);
            int destinationCountTagIndex = go.AddOptionList("DestinationTag", attributeNames, _DestinationTagIndex);

            while (true)
            {
                doc.Views.Redraw();

                var rc = go.Get();

                if (rc == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }

                if (rc == GetResult.Nothing)
                    break;

                if (rc == GetResult.Number)
                {

                    radius_value = go.Number();
                    break;
                }

                if (rc == GetResult.Option)
                {
                    int optIndex = go.OptionIndex();
                    if (optIndex == originCountTagIndex)
                    {
                        // Both the index and the name are stored, so the next run finds the same
                        // tag again by its name.
                        _OriginTagIndex = go.Option().CurrentListOptionIndex;
                        _OriginTagName = attributeNames[_OriginTagIndex];
                    }
                    else if (optIndex == destinationCountTagIndex)
                    {
                        _DestinationTagIndex = go.Option().CurrentListOptionIndex;
                        _DestinationTagName = attributeNames[_DestinationTagIndex];
                    }

                }

            }


            // Checking Origins & Destinations
            #region Origins & Destinations
            if (NetworkAnalyst.net.Origins.Count == 0)
            {
                RhinoApp.WriteLine("Origins are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }

            if (NetworkAnalyst.net.Destinations.Count == 0)
            {
                RhinoApp.WriteLine("Destinations are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }
            #endregion

            DateTime a = DateTime.Now;
            // The adjacency uses the chosen radius with turn penalty disabled; the angle and
            // penalty values are passed but take no effect while the penalty flag is false.
            NetworkAnalyst.net.BuildAdjacencyDev(radius_value, true, false, false,45.0,10.0);
            Statistics time = NetworkAnalyst.net.CollectTags(NetworkAnalyst.net.Origins, out Dictionary<string, List<Tuple<string, double>>> results, _OriginTagName, _DestinationTagName, radius_value);

            Eto.Forms.Window parent = RhinoEtoApp.MainWindow;
            Eto.Forms.SaveFileDialog dialog = new Eto.Forms.SaveFileDialog();

            dialog.Filters.Add(new Eto.Forms.FileFilter("GeoJSON Files",".geojson"));
            string filePath = "";
            if (dialog.ShowDialog(parent) == Eto.Forms.DialogResult.Ok)
            {
                var reuslt = dialog.FileName;
                filePath = dialog.FileName;
                var filename = System.IO.Path.GetFileName(filePath);

                // pair each key with the destination ids only
                Dictionary<string, List<string>> jsonClearedResults = new Dictionary<string, List<string>>();
                // Each results entry holds (id, number) tuples, and only the ids are kept. For
                // example, O1 -> [(D1, 12.5), (D2, 40)] becomes O1 -> [D1, D2].
                foreach( var originPair in results)
                {
                    jsonClearedResults[originPair.Key] = new List<string>();
                    foreach ( var destinationPair in originPair.Value)
                    {
                        jsonClearedResults[originPair.Key].Add(destinationPair.Item1);
                    }
                }

                string resultsJson = JsonConvert.SerializeObject(jsonClearedResults, Formatting.Indented);
                System.IO.File.WriteAllText(filePath, resultsJson);
            }
            else
            {
                // Cancelling the save dialog ends the command with Cancel, which skips the timing
                // message and the license tick.
                return Result.Cancel;
            }
            // The measured span covers the adjacency build, the collection and the time the save
            // dialog stays open; it is printed only when it exceeds half a second.
            DateTime b = DateTime.Now;
            TimeSpan span = b - a;
            if (span.TotalMilliseconds > 500)
                RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", span.TotalSeconds);

            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            License.Tick("Collect");
            return Result.Success;
        }
        #endregion
    }
}
