/*
 * Rhino commands for inspecting and exercising the plugin. One command draws an arrowed arc for
 * each neighbour link of every access point in NetworkAnalyst.net and groups the arcs by source
 * access point. Two others hand spatial-index drawing and access-node plotting to that network.
 * The rest stand alone: a colour-gradient test that adds points, a point-population command that
 * keeps its spacing in document settings, a sandbox that toggles and runs environment checks, and
 * a version report. Each command sets its static Instance in its constructor, and every RunCommand
 * that returns reports Success, with problems shown only on the command line.
 */
using System;
using System.Collections.Generic;

namespace LANMEREN.Commands.Utilities
{
    public class meldetraDrawAdjacency : Rhino.Commands.Command
    {
        /// <summary>
        /// The constructor publishes this object through Instance; the setter is private, so only
        /// construction changes it.
        /// </summary>
        public meldetraDrawAdjacency() { Instance = this; }

        ///<summary>The only instance of the meldetraDrawAdjacency command.</summary>
        public static meldetraDrawAdjacency Instance
        {
            get; private set;
        }

        public override string EnglishName => "meldetraDrawAdjacency";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Neighbour keys are looked up in AccessPoints again below, so every neighbour must
            // itself be an access point or the indexer throws.
            foreach (Guid key in NetworkAnalyst.net.AccessPoints.Keys)
            {
                AccessPoint ap = NetworkAnalyst.net.AccessPoints[key];
                // The name uses only a three-character prefix of the key, so access points whose
                // keys share a prefix get the same name.
                string name = "G" + key.ToString().Substring(0, 3);
                int groupId = doc.Groups.Add(name);

                // Add returns -1 when it cannot create the group, as with a name already in use;
                // the existing group is then found by name, so arcs of prefix-sharing access
                // points end up in one group.
                if (groupId == -1)
                {
                    groupId = doc.Groups.Find(name, true);
                }

                foreach (Guid key2 in ap.Neighbors.Keys)
                {
                    Rhino.Geometry.Point3d start = ap.Point;
                    Rhino.Geometry.Point3d end = NetworkAnalyst.net.AccessPoints[key2].Point;
                    // Points from this access point towards its neighbour; Unitize cannot scale it
                    // when both points coincide.
                    Rhino.Geometry.Vector3d tangent = new Rhino.Geometry.Vector3d(end.X - start.X, end.Y - start.Y, end.Z - start.Z);
                    tangent.Unitize();

                    Rhino.Geometry.Line baseLine = new Rhino.Geometry.Line(start, end);

                    Rhino.Geometry.Vector3d normal = new Rhino.Geometry.Vector3d(0, 0, 1);

                    // Z × tangent gives (-ty, tx, 0), the horizontal left-hand side of the link;
                    // it has length 1 only for a horizontal link and is zero for a vertical one.
                    Rhino.Geometry.Vector3d perp = Rhino.Geometry.Vector3d.CrossProduct(normal, tangent);

                    Rhino.Geometry.Point3d midpoint = baseLine.PointAt(0.5);
                    // The bulge is one twelfth of the link length, so a 120-unit link bulges 10
                    // units; A→B and B→A bulge to opposite sides and do not overlap.
                    Rhino.Geometry.Point3d aMid = midpoint + (perp * baseLine.Length / 12.0);

                    var arc = new Rhino.Geometry.Arc(start, aMid, end);

                    Rhino.DocObjects.ObjectAttributes att = new Rhino.DocObjects.ObjectAttributes();
                    // The name pairs the two key prefixes with the neighbour's stored value, for
                    // example "abc-def = 12.5".
                    att.Name = key.ToString().Substring(0, 3) + "-" + key2.ToString().Substring(0, 3) + " = " + ap.Neighbors[key2].ToString();
                    // The arrowhead at the end shows the link's direction, from key towards key2.
                    att.ObjectDecoration = Rhino.DocObjects.ObjectDecoration.EndArrowhead;
                    att.AddToGroup(groupId);

                    Guid g = doc.Objects.AddArc(arc, att);
                }

            }
            // The views are redrawn once, after every arc has been added.
            doc.Views.Redraw();
            return Rhino.Commands.Result.Success;
        }
    }

    public class meldetraDrawSpatialIndex : Rhino.Commands.Command
    {
        public meldetraDrawSpatialIndex() { Instance = this; }

        ///<summary>The only instance of the meldetraDrawSpatialIndex command.</summary>
        public static meldetraDrawSpatialIndex Instance
        {
            get; private set;
        }

        public override string EnglishName => "meldetraDrawSpatialIndex";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Drawing is left entirely to the network object.
            NetworkAnalyst.net.drawSpatialIndex(doc);

            return Rhino.Commands.Result.Success;
        }
    }

    public class meldetraGraph : Rhino.Commands.Command
    {
        public meldetraGraph() { Instance = this; }

        ///<summary>The only instance of the meldetraGraph command.</summary>
        public static meldetraGraph Instance
        {
            get; private set;
        }

        public override string EnglishName => "meldetraGraph";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Rhino.Geometry.Point3d point3D;
            Rhino.DocObjects.ObjectAttributes att = new Rhino.DocObjects.ObjectAttributes();
            // Without ColorFromObject the ObjectColor set in the loop would not be used for
            // display.
            att.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;
            Rhino.RhinoApp.WriteLine(att.ColorSource.ToString());

            // The gradient spans -100 to 100, the same range the loop below covers, so the points
            // run across the whole scheme.
            var gradient = new LANMEREN.Core.Utilities.Visualization.ColorGradient(LANMEREN.Core.Utilities.Visualization.DefaultColorSchemes.RedWhiteBlue(), -100.0, 100.0);
            Rhino.RhinoApp.WriteLine(gradient.Color(2.0).ToString());

            var random = new Random();
            for (int i = -100; i < 100; i++)
            {
                att.ObjectColor = gradient.Color(i);
                att.Name = "Test";
                // sin(π/2 + a) equals cos(a), so the points lie on a circle of radius 50 around
                // the X axis while x advances; i from -100 to 99 gives 200 points at angles from
                // -2 to 1.98 radians.
                point3D = new Rhino.Geometry.Point3d(i, Math.Sin(i / 50.0) * 50.0, Math.Sin(Math.PI / 2.0 + (i / 50.0)) * 50.0);
                doc.Objects.AddPoint(point3D, att);
            }

            return Rhino.Commands.Result.Success;
        }
    }

    public class meldetraPlotAccessNodes : Rhino.Commands.Command
    {
        public meldetraPlotAccessNodes() { Instance = this; }

        ///<summary>The only instance of the meldetraPlotAccessNodes command.</summary>
        public static meldetraPlotAccessNodes Instance
        {
            get; private set;
        }

        public override string EnglishName => "meldetraPlotAccessNodes";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Plotting is left entirely to the network object.
            NetworkAnalyst.net.plotAccessNodes();

            return Rhino.Commands.Result.Success;
        }
    }

    public class meldetraPopulatePoints : Rhino.Commands.Command
    {
        public meldetraPopulatePoints() { Instance = this; }

        ///<summary>The only instance of the meldetraPopulatePoints command.</summary>
        public static meldetraPopulatePoints Instance
        {
            get; private set;
        }

        public override string EnglishName => "meldetraPopulatePoints";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Selection is cleared first so that objects already selected are not taken as the
            // pick.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            Rhino.DocObjects.ObjRef[] list;
            Rhino.Commands.Result rc = Rhino.Input.RhinoGet.GetMultipleObjects("Curves ", true, Rhino.DocObjects.ObjectType.Curve, out list);

            // When nothing is picked, the command ends without asking for a distance.
            if (list == null)
                return Rhino.Commands.Result.Success;

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            double dist = 10.0;
            // The stored setting replaces the default of 10, so the prompt offers the last spacing
            // used in this document.
            dist = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.DistribureWeights.Distance", dist);
            // If this prompt is cancelled, dist keeps the stored or default value and the command
            // goes on with it.
            rc = Rhino.Input.RhinoGet.GetNumber("Distance between points", false, ref dist);
            // The clamp applies before saving, so entering 0 or a negative number stores and uses
            // 0.01.
            if (dist < 0.01) dist = 0.01;
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.DistribureWeights.Distance", dist);


            List<Guid> guids;
            // On failure the command prints a message and still returns Success.
            if (!LANMEREN.Core.Utilities.Geometry.PopulatePoints(list, dist, doc, out guids, int.MaxValue, true, true))
            {
                Rhino.RhinoApp.WriteLine("Something went wrong. @meldetraPopulatePoints");
                return Rhino.Commands.Result.Success;
            }

            doc.Views.Redraw();



            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("0f704e5f-1e43-4fc7-a0ce-c97222c359a0")]
    public class meldetraSandbox : Rhino.Commands.Command
    {
        private static meldetraSandbox _instance;
        public meldetraSandbox()
        {
            _instance = this;
        }

        ///<summary>The Only Instance of the meldetraSandbox command.</summary>
        public static meldetraSandbox Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSandbox"; }
        }

        /// <summary>
        /// Being static, the toggles keep their values between runs in the same session, so each
        /// run starts from the last choices; all start on.
        /// </summary>
        static bool ping_test = true;
        static bool registry_test = true;
        static bool isolated_test = true;
        static bool io_test = true;

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Rhino.Input.Custom.GetString go = new Rhino.Input.Custom.GetString();
            go.AcceptNothing(true);

            Rhino.Input.Custom.OptionToggle ping_OnOff = new Rhino.Input.Custom.OptionToggle(ping_test, "Off", "On");
            int ping_Option = go.AddOptionToggle("Ping", ref ping_OnOff);

            Rhino.Input.Custom.OptionToggle registry_OnOff = new Rhino.Input.Custom.OptionToggle(registry_test, "Off", "On");
            int registry_Option = go.AddOptionToggle("Registry", ref registry_OnOff);

            Rhino.Input.Custom.OptionToggle isolated_OnOff = new Rhino.Input.Custom.OptionToggle(isolated_test, "Off", "On");
            int isolated_Option = go.AddOptionToggle("Isolated", ref isolated_OnOff);

            Rhino.Input.Custom.OptionToggle io_OnOff = new Rhino.Input.Custom.OptionToggle(io_test, "Off", "On");
            int io_Option = go.AddOptionToggle("IO", ref io_OnOff);

            // Choosing an option updates the matching flag and prompts again, Enter leaves the
            // loop and runs the enabled tests, Cancel ends the command with no test run, and any
            // other input simply prompts again.
            while (true)
            {
                Rhino.Input.GetResult get_rc = go.Get();

                if (get_rc == Rhino.Input.GetResult.Cancel)
                    return Rhino.Commands.Result.Success;

                if (get_rc == Rhino.Input.GetResult.Nothing)
                {
                    break;
                }
                else if (get_rc == Rhino.Input.GetResult.Option)
                {
                    // The index is compared with the values returned by AddOptionToggle to find
                    // which toggle changed.
                    int Ops = go.OptionIndex();

                    if (ping_Option == Ops)
                        ping_test = ping_OnOff.CurrentValue;
                    if (registry_Option == Ops)
                        registry_test = registry_OnOff.CurrentValue;
                    if (isolated_Option == Ops)
                        isolated_test = isolated_OnOff.CurrentValue;
                    if (io_Option == Ops)
                        io_test = io_OnOff.CurrentValue;

                    continue;
                }
            }

            if (ping_test)
            {
                Rhino.RhinoApp.WriteLine("");
                Rhino.RhinoApp.WriteLine("Ping Test");

                // Any exception from the ping is caught and reported, and "Ping Checked" prints
                // either way.
                try
                {
                    License.Ping();
                }
                catch
                {
                    Rhino.RhinoApp.WriteLine("Ping bug");
                }

                Rhino.RhinoApp.WriteLine("Ping Checked");
            }

            if (registry_test)
            {
                Rhino.RhinoApp.WriteLine("");
                Rhino.RhinoApp.WriteLine("Registry test");

                Rhino.RhinoApp.WriteLine(Microsoft.Win32.Registry.CurrentUser.ToString());
                Rhino.RhinoApp.WriteLine("Registry Head Checked");

                // SetValue and GetValue take a full key name starting with the root, and the
                // CurrentUser key's ToString gives that root name.
                string location = Microsoft.Win32.Registry.CurrentUser.ToString() + "\\Software\\CyteNo\\rMELDETRA";

                // SetValue creates the key if it is missing, so the GetValue below finds the key.
                Microsoft.Win32.Registry.SetValue(location, "a2", "b2");
                Rhino.RhinoApp.WriteLine("Registry PUT Checked");

                // Returns "-1" when the value name is absent under the key.
                Rhino.RhinoApp.WriteLine(Microsoft.Win32.Registry.GetValue(location, "tick", "-1").ToString());
                Rhino.RhinoApp.WriteLine("Registry GET Checked");

                Rhino.RhinoApp.WriteLine("Registry Checked");
            }

            if (isolated_test)
            {
                Rhino.RhinoApp.WriteLine("");
                Rhino.RhinoApp.WriteLine("Isolated test");

                // FileMode.Create overwrites an existing file, while the Open below needs the file
                // to exist, so the read depends on this write having succeeded.
                using (var storage = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    using (var stream = new System.IO.IsolatedStorage.IsolatedStorageFileStream("please_find_me.txt", System.IO.FileMode.Create, storage))
                    {
                        using (var writer = new System.IO.StreamWriter(stream))
                        {
                            writer.WriteLine("file content");
                        }
                    }
                }
                Rhino.RhinoApp.WriteLine("Isolated IO Written");

                using (var storage = System.IO.IsolatedStorage.IsolatedStorageFile.GetUserStoreForAssembly())
                {
                    using (var stream = new System.IO.IsolatedStorage.IsolatedStorageFileStream("please_find_me.txt", System.IO.FileMode.Open, storage))
                    {
                        using (var reader = new System.IO.StreamReader(stream))
                        {
                            Rhino.RhinoApp.WriteLine(reader.ReadToEnd());
                        }
                    }
                }
                Rhino.RhinoApp.WriteLine("Isolated IO Read");

                Rhino.RhinoApp.WriteLine("Isolated Checked");
            }

            if (io_test)
            {
                Rhino.RhinoApp.WriteLine("");
                Rhino.RhinoApp.WriteLine("IO test");

                // CodeBase is a file URI; the path taken from UriBuilder is unescaped (for example
                // %20 becomes a space), and its directory is the assembly's folder.
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                path = System.IO.Path.GetDirectoryName(path);
                path = System.IO.Path.Combine(path, "test.text");
                Rhino.RhinoApp.WriteLine(path);
                System.IO.File.WriteAllText(path, "test");

                // A relative path resolves against the process's current directory, not the
                // assembly folder used above.
                System.IO.File.WriteAllText("test_local_AA1A.txt", "test");

                Rhino.RhinoApp.WriteLine("IO Checked");
            }

            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("5c1aad6e-c2bb-4619-a7ec-1cfef77ec922")]
    public class meldetraVersion : Rhino.Commands.Command
    {
        private static meldetraVersion _instance;
        public meldetraVersion()
        {
            _instance = this;
        }

        ///<summary>The Only Instance of the meldetraVersion command.</summary>
        public static meldetraVersion Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraVersion"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Rhino.RhinoApp.WriteLine("");

            // Only the version line comes from the assembly's metadata; the other lines print
            // fixed text.
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();

            Rhino.RhinoApp.WriteLine("Version: " + assembly.GetName().Version);
            Rhino.RhinoApp.WriteLine("Date: " + "2025-11-13");
            Rhino.RhinoApp.WriteLine("Status: " + "Production");
            Rhino.RhinoApp.WriteLine("");
            Rhino.RhinoApp.WriteLine("Copyright: CyteNo 2025");
            Rhino.RhinoApp.WriteLine("Website: " + "http://urbanlab.example/");
            Rhino.RhinoApp.WriteLine("");
            Rhino.RhinoApp.WriteLine("Developer: Alex Doe (dev@devstudio.example)");
            Rhino.RhinoApp.WriteLine("");

            return Rhino.Commands.Result.Success;
        }
    }
}
