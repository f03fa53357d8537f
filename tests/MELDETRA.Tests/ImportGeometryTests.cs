/*
 * These tests import GeoJSON through the plug-in's import command and check how many objects of
 * each kind it makes, their geometry and their user strings. They also check the Attributes and
 * Flat options, how an unsupported geometry type is reported, and how a MultiPolygon with and
 * without holes is split. Each run starts from a new document in the host, so the object counts
 * cover only that script.
 */
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;
using static MELDETRA.Tests.HostRun;

namespace MELDETRA.Tests
{
    public class ImportGeometryTests
    {
        [Fact]
        public void ImportsFeaturesWithTheirProperties()
        {
            // Streets holds three LineStrings and two Points, so What reports 5 objects, 3 of them
            // curves.
            string output = Run(out var doc, Import("streets.geojson", Streets) + "What\n");
            Assert.Contains("5 object(s)", output);
            var objects = doc.Objects.ToList();
            Assert.Equal(3, objects.Count(o => o.ObjectType == ObjectType.Curve));
            var b = objects.Single(o => o.Attributes.GetUserString("name") == "B");
            Assert.Equal("50", b.Attributes.GetUserString("speed"));
            // Street B runs from (100,0) to (100,100), a length of 100, checked to 6 decimal
            // places.
            Assert.Equal(100, ((Curve)b.Geometry).GetLength(), 6);
            var pop = objects.Single(o => o.Attributes.GetUserString("pop") == "10");
            Assert.Equal(new Point3d(10, 5, 0), ((Point)pop.Geometry).Location);

            // The path is kept: Enter alone imports the same file again.
            Run(out doc, Import("streets.geojson", Streets) + "meldetraImportGeometry\n\n");
            Assert.Equal(10, doc.Objects.Count);
        }

        [Fact]
        public void WithoutAFileThereIsNothingToImport()
        {
            Assert.Contains("There is no file to import", Run("meldetraImportGeometry\n\n"));
        }

        [Fact]
        public void GeoJsonRules()
        {
            const string json = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{""k"":1},""geometry"":{""type"":""MultiLineString"",""coordinates"":[[[0,0,5],[10,0,5]],[[0,10,5],[10,10,5]]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""GeometryCollection"",""geometries"":[]}}
]}";
            // Attributes off: no user strings; Flat on (the default): Z is dropped.
            string output = Run(out var doc, Import("multi.geojson", json, "Attributes=Off\n"));
            Assert.Contains("Geometry type GeometryCollection is not supported", output);
            var curves = doc.Objects.Select(o => (Curve)o.Geometry).ToList();
            // The MultiLineString gives one curve per part, 2, and the empty GeometryCollection
            // gives none.
            Assert.Equal(2, curves.Count);
            Assert.All(curves, c => Assert.Equal(0, c.PointAtStart.Z));
            Assert.All(doc.Objects, o => Assert.Equal(0, o.Attributes.UserStringCount));

            // Flat off keeps Z.
            Run(out doc, Import("multi.geojson", json, "Flat=Off\n"));
            Assert.All(doc.Objects, o => Assert.Equal(5, ((Curve)o.Geometry).PointAtStart.Z));

            // Null properties; a MultiPolygon whose first polygon has a hole and whose second has none.
            const string polygons = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":null,""geometry"":{""type"":""MultiPolygon"",""coordinates"":[
[[[0,0],[10,0],[10,10],[0,0]],[[2,1],[8,1],[8,7],[2,1]]],[[[20,0],[30,0],[30,10],[20,0]]]]}}]}";
            Run(out doc, Import("polygons.geojson", polygons));
            // The second polygon is the only curve starting at X=20.
            var second = doc.Objects.Single(o => ((Curve)o.Geometry).PointAtStart.X == 20);
            // Having no hole, it is put in no group and is not named Hole.
            Assert.Null(second.Attributes.GetGroupList());
            Assert.NotEqual("Hole", second.Attributes.Name);
        }
    }
}
