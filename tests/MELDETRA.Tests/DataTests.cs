/*
 * These tests drive the plug-in's commands by typing scripts through HostRun.Run into the host's
 * command loop, then read the document's objects, layers, user strings, user data and written
 * files. Most tests start from Points, which imports a two-row table, and then pick each point by
 * its zone user string through Zone. Step and Check callbacks run partway through a script. They
 * supply lines that depend on the document as it stands then, such as fresh ids or a file path, or
 * they change the culture. Temp deletes any file at the returned path, so every output file and
 * every "missing file" case starts from nothing.
 */
using LANMEREN;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static MELDETRA.Tests.HostRun;

namespace MELDETRA.Tests
{
    /// <summary>Tags, weights, text, import, merge and export.</summary>
    public class DataTests
    {
        /// <summary>Two points from a table: x, y, pop and zone columns.</summary>
        static string Points => "meldetraImportPoints\nFile\n" + File("pts.tsv", "x\ty\tz\tpop\tzone\n1\t2\t0\t5\tA\n3\t4\t0\t7\tB\n") + "\n\nX=x\nY=y\nLayer=zone\n\n";

        /// <summary>
        /// Single throws unless exactly one object carries that zone, so this only works on
        /// documents where each zone value is imported once; Points gives A and B.
        /// </summary>
        static RhinoObject Zone(Rhino.RhinoDoc doc, string zone) => doc.Objects.Single(o => o.Attributes.GetUserString("zone") == zone);

        [Fact]
        public void ImportPointsFromATable()
        {
            // In Points the options map X and Y to the x and y columns and Layer to zone, and the
            // empty lines end the file prompt and the option prompt.
            Run(out var doc, Points);
            var a = Zone(doc, "A");
            Assert.Equal(new Point3d(1, 2, 0), ((Point)a.Geometry).Location);
            // Columns that are not used as coordinates are kept as text user strings, so pop reads
            // "5", not a number.
            Assert.Equal("5", a.Attributes.GetUserString("pop"));
            // The layer column puts each point on a layer of that name under the import layer.
            var layer = doc.Layers[a.Attributes.LayerIndex];
            Assert.Equal("A", layer.Name);
            Assert.Equal(doc.Layers.FindName("MELDETRA_Point_Import").Id, layer.ParentLayerId);
            Assert.NotEqual(a.Attributes.LayerIndex, Zone(doc, "B").Attributes.LayerIndex);
            // An empty header cell keeps its column; a missing file is reported.
            Run(out doc, "meldetraImportPoints\nFile\n" + File("gap.tsv", "id\t\tx\ty\n7\tq\t1\t2\n") + "\n\nX=x\nY=y\n\n");
            Assert.Equal(new Point3d(1, 2, 0), ((Point)doc.Objects.Single().Geometry).Location);
            Assert.Contains("File is not readable", Run("meldetraImportPoints\nFile\n" + Temp("none.tsv") + "\n\n"));
        }

        [Fact]
        public void AddTagWeightAndText()
        {
            // Names with whitespace, a leading _, a reserved name or a number are refused.
            string output = Run(out var doc, Points + "meldetraAddTag\nall\nshop\n\nmeldetraAddWeight\nall\nbad name\n_edge\nCount\n12.5\narea\n12.5\nmeldetraAddText\nall\nlabel\nhello\n");
            foreach (string name in new[] { "bad name", "_edge", "Count", "12.5" })
                Assert.Contains($"{name} is not a valid name.", output);
            Assert.All(doc.Objects, o =>
            {
                // A tag is stored as the user string "true".
                Assert.Equal("true", o.Attributes.GetUserString("shop"));
                Assert.Equal("12.5", o.Attributes.GetUserString("area"));
                Assert.Equal("hello", o.Attributes.GetUserString("label"));
            });
            // Escape at the name prompt cancels the command.
            Assert.Contains("meldetraAddTag: Cancel", Run(Points + "meldetraAddTag\nall\nbad name\n"));
        }

        [Fact]
        public void ExportToFileAndToMemory()
        {
            string path = Temp("out.tsv");
            // The first export writes tsv to the typed path; the second sends GeoJSON to memory,
            // which goes through ClipboardHandler, and that handler prints the text into the
            // output.
            string output = Run(out var doc, Points + $"meldetraExport\nall\nExportType=file\nFormat=tsv\n\n{path}\nmeldetraExport\nall\nExportType=memory\nFormat=geojson\n\n");
            var rows = System.IO.File.ReadAllLines(path);
            // x and y became the point's location and are not columns, while z stays a user string
            // and is exported.
            Assert.Equal("__GUID\tpop\tz\tzone", rows[0]);
            Assert.Contains($"{Zone(doc, "B").Id}\t7\t0\tB", rows);
            // GeoJSON goes to the clipboard.
            Assert.Contains("\"type\": \"FeatureCollection\"", output);
            Assert.Contains("2 rows were copied to memory", output);
            // CSV coordinates keep their point under a culture that writes decimal commas.
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            path = Temp("out.csv");
            try
            {
                // The culture changes only when the export line is typed, after the import has
                // read 1.5 under the original culture. The finally block restores it so later
                // tests are not affected.
                Run("meldetraImportPoints\nFile\n" + File("dec.tsv", "x\ty\n1.5\t2\n") + "\n\nX=x\nY=y\n\n",
                    Step(d => { System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE"); return "meldetraExport"; }),
                    $"all\nExportType=file\nFormat=csv\nCoordinates=Include\n\n{path}\n");
            }
            finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
            // With Coordinates=Include, x, y and z end the row, so under de-DE a decimal comma
            // would show as "1,5" and split the cell.
            Assert.Contains(",1.5,2,0", System.IO.File.ReadAllLines(path)[1]);
        }

        [Fact]
        public void MergeDataByGuid()
        {
            string path = "";
            // The merge file is written inside a Step because it needs the ids that exist only
            // after the import; the last two empty lines accept the default options.
            Run(out var doc, Points,
                Step(d =>
                {
                    // Windows line endings; B's row ends in empty cells.
                    path = File("merge.tsv", $"__GUID\tjobs\tpop\t_hidden\tnote\r\n{Zone(d, "A").Id}\t40\t99\tx\tnew\r\n{Guid.NewGuid()}\t50\t99\tx\tx\r\n{Zone(d, "B").Id}\t60\t\t\t\r\n");
                    return "meldetraMergeData";
                }),
                "File", Step(d => path), "", "");
            // The row with a fresh GUID matches no object and is skipped; A takes jobs 40 and note
            // "new", but the column whose name starts with _ is not taken.
            Assert.Equal("40", Zone(doc, "A").Attributes.GetUserString("jobs"));
            // Override is off: a key the object has is kept.
            Assert.Equal("5", Zone(doc, "A").Attributes.GetUserString("pop"));
            Assert.Null(Zone(doc, "A").Attributes.GetUserString("_hidden"));
            Assert.Equal("new", Zone(doc, "A").Attributes.GetUserString("note"));
            // B's row ends in empty pop, _hidden and note cells with a CR before the line end, yet
            // its jobs value 60 is still read.
            Assert.Equal("60", Zone(doc, "B").Attributes.GetUserString("jobs"));
            Assert.Contains("File is not readable", Run("meldetraMergeData\nFile\n" + Temp("none.tsv") + "\n\n\n"));
        }

        [Fact]
        public void UserStringsToUserDataAndBack()
        {
            // Check runs between the two commands, so it sees the document with user data and no
            // user strings yet.
            Run(out var doc, Points + "meldetraUserString2UserData\nall\n",
                Check(d =>
                {
                    // Numbers become numbers; the user strings are gone.
                    Assert.Equal(7.0, d.Objects.Last().Attributes.UserDictionary["pop"]);
                    Assert.Equal(0, d.Objects.Last().Attributes.UserStringCount);
                }),
                "meldetraUserData2UserString\nall\n");
            // Going back writes 7.0 as "7".
            Assert.Equal("7", Zone(doc, "B").Attributes.GetUserString("pop"));
            Assert.Empty(Zone(doc, "B").Attributes.UserDictionary.Keys);
        }

        [Fact]
        public void RemoveAttributeFromUserData()
        {
            // The attribute is removed from user data here, since the first command turned the
            // user strings into user data.
            string output = Run(out var doc, Points + "meldetraUserString2UserData\nall\nmeldetraRemoveAttribute\nall\npop\n");
            Assert.Contains("Attribute pop is removed from 2 objects.", output);
            Assert.All(doc.Objects, o => Assert.False(o.Attributes.UserDictionary.ContainsKey("pop")));
        }

        [Fact]
        public void ArrangeObjectsToLayersByUserString()
        {
            // Attribute=pop picks the key, and L- is the prefix: A with pop 5 lands on layer
            // "L-5".
            Run(out var doc, Points + "meldetraArrangeObjectToLayers_byUserdata\nall\nAttribute=pop\nL-\n");
            Assert.Equal("L-5", doc.Layers[Zone(doc, "A").Attributes.LayerIndex].Name);
            Assert.Equal("L-7", doc.Layers[Zone(doc, "B").Attributes.LayerIndex].Name);
            // A feature with empty properties gives an object with no user strings at all.
            string bare = Import("bare.geojson", @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""Point"",""coordinates"":[1,1]}}]}");
            Assert.Contains("The selected objects have no attributes", Run(bare + "meldetraArrangeObjectToLayers_byUserdata\nall\n"));
        }

        [Fact]
        public void FindByGuidThenMarkAndCopyGuid()
        {
            // The id is typed by a Step because it only exists once the import has run.
            string output = Run(out var doc, Points,
                Step(d => "meldetraFindObjectByGUID"), Step(d => Zone(d, "B").Id.ToString()),
                "meldetraMarker\nMarked\nmeldetraCopyGUID\n");
            var b = Zone(doc, "B");
            var text = (TextEntity)doc.Objects.Single(o => o.Geometry is TextEntity).Geometry;
            Assert.Equal("Marked", text.PlainText);
            // The marker text is placed at the selected point B, (3,4,0).
            Assert.Equal(new Point3d(3, 4, 0), text.Plane.Origin);
            // CopyGUID takes the selection too.
            Assert.Contains($"Clipboard: {b.Id}", output);
            // A fresh GUID in an empty document can match no object.
            Assert.Contains("There is no object with GUID", Run($"meldetraFindObjectByGUID\n{Guid.NewGuid()}\n"));
        }

        [Fact]
        public void SaveCentralityToUserStrings()
        {
            Run(out var doc, NetworkTests.Network + "meldetraSolveCentrality\nall\nall\nWeight=Count\n1000\nmeldetraSaveCentrality\n");
            var pop = doc.Objects.Single(o => o.Attributes.GetUserString("pop") != null);
            // Only the object with pop gets this user string under the reach key name of
            // NetworkAnalyst.net.
            Assert.Equal("1", pop.Attributes.GetUserString(NetworkAnalyst.net.key_name_reach));
        }
    }
}
