/*
 * Exports origin–destination distances and durations from the built network into a table named OD
 * in a SQLite file. RunCommand checks the license and network state, and lets the user replace
 * origins and destinations. It then prompts for a search radius, origin and destination id
 * attributes and a speed, and stores them in document settings. After a file is chosen and its
 * name is given a .SQLite ending when needed, it builds the adjacency within the radius and
 * recreates the table. Inside one transaction it inserts a row for each neighbour within the
 * radius, plus a zero row when an origin is also a destination.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace LANMEREN.Core.Commands.Solvers
{
    /// <summary>
    /// Rhino command that writes OD pairs of the current network to SQLite; the nested ODPair and
    /// ODCollection types describe such pairs as plain objects.
    /// </summary>
    public class meldetraExportOD_asSQLite : Rhino.Commands.Command
    {
        static meldetraExportOD_asSQLite _instance;
        public meldetraExportOD_asSQLite()
        {
            _instance = this;
        }

        ///<summary>The only instance of the MyCommand command.</summary>
        public static meldetraExportOD_asSQLite Instance
        {
            get { return _instance; }
        }

        public override string EnglishName => "meldetraExportOD_asSQLite";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            // Adjacency and access point neighbours are only meaningful on a built network, so the
            // command stops when it is dirty.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }


            // Passed by reference to the origin and destination helpers, which may change it.
            bool builtIn = true;
            // When true, an origin is never paired with itself. When false, an origin that is also
            // a destination gets an explicit zero-distance row after its neighbours.
            bool bZeroIntervals = false;
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();
            // Get Origins
            if (!CommandHelper.ReplaceOrigins(doc, ref builtIn)) return Result.Success;

            // Get Destines
            if (!CommandHelper.ReplaceDestinations(doc, ref builtIn)) return Result.Success;

            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            string sWeight = "Count";
            int iWeight = NetworkAnalyst.net.AllNames.IndexOf(sWeight);

            iWeight = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ExportOD_asSQLite_WeightIndex", iWeight);
            sWeight = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportOD_WeightName", sWeight);

            double dRadius = 500;
            double dCoefficient = 0.01204;
            double dSpeed = 5;
            dRadius = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportOD_radius_value", dRadius);
            dCoefficient = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportOD_coeficent", dCoefficient);
            dSpeed = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportOD_speed", dSpeed);

            // Attribute names are stored rather than indices, so a missing name falls back to
            // index 0 below.
            string sOrigin = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportOD_origin_attribute", "");
            string sDestination = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportOD_destination_attribute", "");

            var iOrigin = Math.Max(0, NetworkAnalyst.net.AllNames.IndexOf(sOrigin));
            var iDestination = Math.Max(0, NetworkAnalyst.net.AllNames.IndexOf(sDestination));
            // A typed number sets the radius, and Enter keeps the default, which is the radius
            // used last time.
            var getSearch = new GetNumber();
            getSearch.AcceptNothing(true);
            getSearch.SetCommandPrompt(" Search Radius ");
            getSearch.SetDefaultNumber(dRadius);
            var identArray = NetworkAnalyst.net.AllNames.ToArray();
            var iOriginOption = getSearch.AddOptionList("OriginId", identArray, iOrigin);
            var iDestinationOption = getSearch.AddOptionList("DestinationId", identArray, iDestination);
            // Speed has a lower limit of 0.
            var dSpeedOption = new OptionDouble(dSpeed, true, 0);
            var speedIndex = getSearch.AddOptionDouble("Speed", ref dSpeedOption);
            while (true)
            {
                doc.Views.Redraw();
                var getNum = getSearch.Get();
                if (getNum == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (getNum == GetResult.Nothing) break;
                if (getNum == GetResult.Number)
                {
                    dRadius = getSearch.Number();
                    break;
                }
                if (getSearch.Result() == GetResult.Option)
                {
                    var opIndex = getSearch.OptionIndex();
                    if (opIndex == iOriginOption) iOrigin = getSearch.Option().CurrentListOptionIndex;
                    if (opIndex == iDestinationOption) iDestination = getSearch.Option().CurrentListOptionIndex;
                    // Option changes only update the locals; the loop then prompts again until a
                    // number, Enter or Cancel.
                    if (opIndex == speedIndex) dSpeed = dSpeedOption.CurrentValue;
                }
            }
            // Indices are mapped back to attribute names, and these names are both saved and used
            // as the keys for the exported ids.
            sOrigin = identArray[iOrigin];
            sDestination = identArray[iDestination];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportOD_origin_attribute", sOrigin);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportOD_destination_attribute", sDestination);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportOD_radius_value", dRadius);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportOD_speed", dSpeed);

            // Turns the speed into a duration factor. For example, speed 5 gives 5*1000/60 ≈
            // 83.33, so the factor is about 0.012, and a distance of 500 becomes a duration of 6.
            dCoefficient = 1.0 / (dSpeed * 1000 / 60.0);

            var rootPath = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportOD_root_path", System.IO.Directory.GetCurrentDirectory());
            string path = "";
            var window2 = RhinoEtoApp.MainWindow;
            var saveFileDialog12 = new Eto.Forms.SaveFileDialog();
            saveFileDialog12.Filters.Add(new FileFilter("SQLite file", ".SQLite"));

            // Only set initial directory if rootPath is set
            if (rootPath.Length > 0 && System.IO.Directory.Exists(rootPath))
            {
                // The dialog opens in the folder used last time, if that folder still exists.
                saveFileDialog12.Directory = new Uri(rootPath);
            }

            // Show the save file dialog
            if (saveFileDialog12.ShowDialog(window2) == DialogResult.Ok)
            {
                path = saveFileDialog12.FileName;
            }
            else
            {
                // path is still empty here, so File.Exists returns false and closing the dialog
                // ends the command with Cancel.
                if (!System.IO.File.Exists(path))
                {
                    // Handle case where file doesn't exist
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Cancel;
                }

            }
            // Remembers the folder of the chosen file for the next export.
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportOD_root_path", System.IO.Path.GetDirectoryName(path));

            var pathF = System.IO.Path.GetDirectoryName(path);
            var pathFile = path;

            //add .SQLite if not already in the file name
            var pathFileLS = pathFile.ToLower();
            if (pathFileLS.Length < 6)
            {
                pathFile += ".SQLite";

            }
            // Compares the last six characters, lowercased, with "sqlite". For example,
            // "trips.SQLite" is kept, and "trips.db" becomes "trips.db.SQLite".
            var pathFileExt = pathFileLS.Substring(pathFileLS.Length - 6, 6);
            RhinoApp.WriteLine(pathFileExt);
            if (pathFileExt != "sqlite")
                pathFile += ".SQLite";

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
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            // The radius is passed to the adjacency build; the remaining arguments are fixed
            // values. The elapsed time of this build is what the message below reports.
            NetworkAnalyst.net.BuildAdjacencyDev(dRadius, true, false, false, 45, 10);
            stopWatch.Stop();
            RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", stopWatch.Elapsed.TotalSeconds);
            stopWatch.Reset();
            // The meter runs from 0 to the number of origins and advances by one per origin in the
            // loop.
            StatusBar.ShowProgressMeter(0, NetworkAnalyst.net.Origins.Count, "Origins", true, true);
            // The connection string points at the file name that has the ensured extension; SQLite
            // creates the file if it is absent.
            string cs = "URI=file:" + pathFile;
            using (var con = new System.Data.SQLite.SQLiteConnection(cs))
            {
                con.Open();

                using (var cmd = new System.Data.SQLite.SQLiteCommand(con))
                {
                    // Dropping and recreating OD makes each export replace any earlier table in
                    // the same file instead of appending to it.
                    cmd.CommandText = $"DROP TABLE IF EXISTS OD";
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = "CREATE TABLE OD(origin TEXT,destination TEXT, distance NUMERIC, duration NUMERIC)";
                    cmd.ExecuteNonQuery();

                    // All inserts run in one transaction, so the rows become visible together at
                    // the commit.
                    using (var transaction = con.BeginTransaction())
                    {

                        // One command object and text are reused for every row, and only the
                        // parameter values change.
                        cmd.CommandText = "INSERT INTO OD(origin, destination, distance, duration)  VALUES(@origin, @destination, @distance, @duration)";
                        stopWatch.Start();


                        foreach (var origin in NetworkAnalyst.net.Origins)
                        {
                            // Each neighbour entry pairs an access point GUID with its distance
                            // from this origin.
                            foreach (var destination in NetworkAnalyst.net.AccessPoints[origin].Neighbors)
                            {
                                if (bZeroIntervals)
                                    if (origin == destination.Key)
                                        continue;

                                // Neighbours farther than the radius are skipped, so only pairs
                                // within dRadius are written.
                                if (destination.Value > dRadius) continue;
                                // Origins are labelled with the origin attribute and destinations
                                // with the destination attribute, and an empty string is used when
                                // an attribute has no value.
                                cmd.Parameters.AddWithValue("@origin", $"{NetworkAnalyst.net.AccessPoints[origin].Key(sOrigin, "")}");
                                cmd.Parameters.AddWithValue("@destination", $"{NetworkAnalyst.net.AccessPoints[destination.Key].Key(sDestination, "")}");
                                cmd.Parameters.AddWithValue("@distance", destination.Value);
                                // Duration is distance times the factor derived from the speed.
                                cmd.Parameters.AddWithValue("@duration", destination.Value * dCoefficient);
                                cmd.Prepare();
                                cmd.ExecuteNonQuery();
                            }


                            // Adds the origin-to-itself pair with distance and duration 0, using
                            // the origin attribute for one side and the destination attribute for
                            // the other.
                            if (!bZeroIntervals)
                                if (NetworkAnalyst.net.Destinations.Contains(origin))
                                {
                                    cmd.Parameters.AddWithValue("@origin", $"{NetworkAnalyst.net.AccessPoints[origin].Key(sOrigin, "")}");
                                    cmd.Parameters.AddWithValue("@destination", $"{NetworkAnalyst.net.AccessPoints[origin].Key(sDestination, "")}");
                                    cmd.Parameters.AddWithValue("@distance", 0);
                                    cmd.Parameters.AddWithValue("@duration", 0);
                                    cmd.Prepare();
                                    cmd.ExecuteNonQuery();
                                }


                            StatusBar.UpdateProgressMeter(1, false);

                        }

                        StatusBar.HideProgressMeter();
                        // Commit the transaction
                        transaction.Commit();
                        stopWatch.Stop();
                        // Reports how long the inserts and the commit took.
                        RhinoApp.WriteLine("Inserts {0} ms", stopWatch.Elapsed.TotalMilliseconds);
                    }
                }
            }
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            License.Tick("Export");
            return Result.Success;
        }
        /// <summary>
        /// Groups a list of OD pairs.
        /// </summary>
        public class ODCollection
        {
            public List<ODPair> pairs { get; set; }
        }
        /// <summary>
        /// One origin–destination pair, with the two ids, a travel time and a distance.
        /// </summary>
        [Serializable]
        public class ODPair
        {
            public string OID { get; set; }
            public string DID { get; set; }
            public double time { get; set; }
            public double dist { get; set; }

            public ODPair()
            {
            }
        }
    }
}
