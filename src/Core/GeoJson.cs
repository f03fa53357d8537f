/*
 * Converts between Rhino document objects and GeoJSON text using Newtonsoft's JObject model.
 * Export walks points, point clouds and polyline curves, gathers the user-dictionary and
 * user-string keys of all given objects into one sorted header, and writes a FeatureCollection
 * with an EPSG crs name. Parse reads a FeatureCollection back, turns each feature's properties
 * into user strings, and adds points, polylines or grouped polygons to a given layer, mostly
 * through AddPolyline. ParsePoints returns only Point features as two parallel lists instead of
 * adding objects. The readers share the ParsePoint helpers, and AddSteinerPoints densifies long
 * segments when a maximum length is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.UI;
using System.Collections;
using Newtonsoft.Json.Linq;

namespace LANMEREN.Core
{
    public static class GeoJson
    {

        /// <summary>
        /// Serializes the given objects into file_content and returns true; epsg only fills the crs
        /// name, and coordinates are written as stored. A first pass picks the supported objects
        /// and counts progress steps, and a second pass builds the features. Only X and Y go into
        /// geometry: for point-cloud points Z is kept in a "__Z" property, while for points and
        /// polylines it is dropped.
        /// </summary>
        public static bool Export(RhinoDoc doc, List<ObjRef> all_objects, out string file_content, string epsg = "3857" )
        {
            // Assigned up front so the out parameter has a value before any work starts.
            file_content = "";

            bool use_attributes = true;
            bool use_colors = true;
            List<ObjRef> curves = new List<ObjRef>();
            HashSet<string> keys = new HashSet<string>();
            List<string> header_list = new List<string>(); 
            int count = 0;

            // Objects of other types are neither collected nor counted, yet their attribute keys
            // still enter the header, because the key loop runs for every object.
            foreach (var obj in all_objects)
            {
                if (obj.Object().ObjectType == ObjectType.Point)
                {
                    curves.Add(obj);
                    count++;
                }
                if (obj.Object().ObjectType == ObjectType.Curve)
                {
                    curves.Add(obj);
                    count++;
                }
                if (obj.Object().ObjectType == ObjectType.PointCloud)
                {
                    curves.Add(obj);
                    // count matches the meter steps taken later: one per point or curve and one
                    // per cloud point. Example: two curves and a 5-point cloud give count 7.
                    count += obj.PointCloud().GetPoints().Length;
                }
                if (use_attributes)
                {
                    // The set merges keys that appear on many objects, or in both the user
                    // dictionary and the user strings, so each becomes a single column.
                    foreach (var str in obj.Object().Attributes.UserDictionary.Keys)
                    {
                        keys.Add(str);
                    }
                    // User strings, as Parse writes them, are exported too.
                    foreach (var str in obj.Object().Attributes.GetUserStrings().AllKeys)
                    {
                        keys.Add(str);
                    }
                }
            }

            foreach (var str in keys) header_list.Add(str);
            // Sorting gives every feature the header keys in the same order.
            header_list.Sort();

           // Any meter left open is closed first. ShowProgressMeter returns 1 when the meter is
           // shown, and each later update or hide is gated on that value.
           StatusBar.HideProgressMeter();
           int progress_indicator = StatusBar.ShowProgressMeter(0, count, "Parsing", true, true);


            JObject geoJSON = new JObject();
            geoJSON["type"] = "FeatureCollection";

            // Written as a named CRS; for example epsg "4326" yields "EPSG:4326".
            geoJSON["crs"] = new JObject();
            geoJSON["crs"]["type"] = "name";
            geoJSON["crs"]["properties"] = new JObject();
            geoJSON["crs"]["properties"]["name"] = "EPSG:" + epsg;

            JArray features = new JArray();
            // Reassigned to a new JObject for every feature, so each entry in features is a
            // distinct object.
            JObject feature = new JObject();

            int _INDEX = 0;


            foreach (var curveref in curves)
            {
                _INDEX++;

                // A point cloud expands into one Point feature per cloud point, each carrying the
                // cloud object's attributes and its own color.
                if (curveref.Object().ObjectType == ObjectType.PointCloud)
                {
                    var p = curveref.PointCloud();
                    for (int i = 0; i < curveref.PointCloud().Count; i++)
                    {
                        var pt = p[i].Location;
                        if (progress_indicator == 1) StatusBar.UpdateProgressMeter(1, false);

                        feature = new JObject();
                        feature["type"] = "Feature";
                        feature["properties"] = new JObject();
                        feature["geometry"] = new JObject();
                        feature["geometry"]["type"] = "Point";

                        JArray coordinates = new JArray();

                        coordinates.Add(pt.X);
                        coordinates.Add(pt.Y);
                        feature["geometry"]["coordinates"] = coordinates;
                        // Z goes into properties because the written coordinates hold only X and
                        // Y.
                        feature["properties"]["__Z"] = pt.Z;


                        if (use_attributes)
                        {
                            foreach (var key in header_list)
                            {

                                // The user dictionary is read first, then the user strings that
                                // Parse writes.
                                string text = curveref.Object().Attributes.UserDictionary.ContainsKey(key) ? curveref.Object().Attributes.UserDictionary[key].ToString() : curveref.Object().Attributes.GetUserString(key);
                                // A key absent from both sources gives null and is written as 0,
                                // so each feature keeps the full header. Text that parses as a
                                // double becomes a JSON number, e.g. "12.5" becomes 12.5, while
                                // "abc" stays a string.
                                if (text != null)
                                {
                                    if (double.TryParse(text, out double d))
                                    {
                                        feature["properties"][key] = d;
                                    }
                                    else
                                    {
                                        feature["properties"][key] = text;
                                    }
                                }
                                else
                                {
                                    feature["properties"][key] = 0;
                                }
                            }
                        }

                        // Color channels are written only for cloud points; plain points and
                        // curves get no _R, _G or _B properties.
                        if (use_colors)
                        {
                            
                            feature["properties"]["_R"] = p[i].Color.R;
                            feature["properties"]["_G"] = p[i].Color.G;
                            feature["properties"]["_B"] = p[i].Color.B;
                        }


                        features.Add(feature);
                    }

                }
                else
                {
                    // The meter advances before the polyline checks, so a skipped curve still
                    // counts as one step.
                    if (progress_indicator == 1) StatusBar.UpdateProgressMeter(1, false);

                    feature = new JObject();
                    feature["type"] = "Feature";
                    feature["properties"] = new JObject();
                    feature["geometry"] = new JObject();

                    // The geometry type follows the object: a closed curve becomes Polygon, an
                    // open one LineString.
                    if (curveref.Object().ObjectType == ObjectType.Point)
                    {
                        feature["geometry"]["type"] = "Point";
                    }

                    if (curveref.Object().ObjectType == ObjectType.Curve)
                    {
                        if (curveref.Curve().IsClosed)
                        {
                            feature["geometry"]["type"] = "Polygon";
                        }
                        else
                        {
                            feature["geometry"]["type"] = "LineString";
                        }

                    }


                    // For a point this array holds the flat [x, y] pair; for a curve it collects
                    // one [x, y] pair per vertex.
                    JArray polyline = new JArray();

                    if (curveref.Object().ObjectType == ObjectType.Point)
                    {
                        JArray coordinates = new JArray();

                        polyline.Add(curveref.Point().Location.X);
                        polyline.Add(curveref.Point().Location.Y);


                        feature["geometry"]["coordinates"] = polyline;
                    }

                    if (curveref.Object().ObjectType == ObjectType.Curve)
                    {
                        // Curves that are not polylines, or that TryGetPolyline cannot convert,
                        // only print a message; no feature is added for them.
                        if (!curveref.Curve().IsPolyline())
                        {
                            RhinoApp.WriteLine("Only polyline export is supported");
                            continue;
                        }

                        if (!curveref.Curve().TryGetPolyline(out Polyline p))
                        {
                            RhinoApp.WriteLine("Only polyline export is supported");
                            continue;
                        }

                        foreach (Point3d pt in p)
                        {
                          
                            JArray coordinates = new JArray();

                            coordinates.Add(pt.X);
                            coordinates.Add(pt.Y);
                            polyline.Add(coordinates);

                        }

                        // An open polyline is written as a LineString coordinate list; a closed
                        // one is wrapped once more, giving a polygon with a single exterior ring
                        // and no holes. Example: a closed unit square gives
                        // [[[0,0],[1,0],[1,1],[0,1],[0,0]]].
                        if (!p.IsClosed)
                        {
                            feature["geometry"]["coordinates"] = polyline;
                        }
                        else
                        {
                            JArray coordinates = new JArray();
                            coordinates.Add(polyline);

                            feature["geometry"]["coordinates"] = coordinates;
                        }
                    }

                    // Atributos

                    feature["properties"]["__GUID"] = curveref.ObjectId.ToString(); // GUID

                    if (use_attributes)
                    {
                        foreach (var key in header_list)
                        {

                            string text = curveref.Object().Attributes.UserDictionary.ContainsKey(key) ? curveref.Object().Attributes.UserDictionary[key].ToString() : curveref.Object().Attributes.GetUserString(key);
                            // As for cloud points: missing keys become 0, and numeric text becomes
                            // a double.
                            if (text != null)
                            {
                                if (double.TryParse(text, out double d))
                                {
                                    feature["properties"][key] = d;
                                }
                                else
                                {
                                    feature["properties"][key] = text;
                                }

                            }
                            else
                            {
                                feature["properties"][key] = 0;
                            }
                        }
                    }

                    features.Add(feature);

                }
            }

            
            geoJSON["features"] = features;

            // JToken.ToString with no arguments produces indented JSON text.
            file_content = geoJSON.ToString();


            // Hidden only if it was shown above.
            if (progress_indicator == 1) StatusBar.HideProgressMeter();

            Rhino.RhinoApp.Wait();
            return true;
        }

        /// <summary>
        /// Fills Points and Data with one entry per Point feature, so Data[i] holds the property
        /// texts of Points[i]. Both lists are cleared first. Other geometry types and non-Feature
        /// entries are skipped, and keep_flat is not applied, so Z is read whenever the position
        /// has three entries.
        /// </summary>
        public static void ParsePoints(string FileContent, ref List<Point3d> Points, ref List<Dictionary<string, string>> Data)
        {
            Data.Clear();
            Points.Clear();


            // 140114 | Skipped Rows Counter
            int SkippedRows = 0;

            // JObject.Parse throws on malformed JSON, and nothing here catches it, so the
            // exception reaches the caller.
            JObject geoJSON = JObject.Parse(FileContent);

         
            try
            {
                // A file without a crs member throws here; the catch only prints a note, and
                // parsing goes on.
                string CRS = (string)geoJSON["crs"]["properties"]["name"];
            }
            catch
            {
                Console.WriteLine("There are no coordinate system specification");
            }

            // features must be a JSON array; if the member is missing, Dados is null and the
            // foreach throws.
            JArray Dados = (JArray)geoJSON["features"];

            foreach (var s in Dados)
            {
                Dictionary<string, string> Att = new Dictionary<string, string>();

                var TYPE = (string)s["type"];

                // Entries whose type is not "Feature" are ignored without counting as skipped.
                if (TYPE != "Feature") continue;

                // A feature whose properties are null has no attributes.
                JObject Properties = s["properties"] as JObject ?? new JObject();

                foreach (JToken child in Properties.Children())
                {
                    var prop = (JProperty)child;
                    // Values are kept as JToken text: strings without quotes, numbers in text
                    // form, and nested objects or arrays as JSON.
                    Att[prop.Name] = prop.Value.ToString();
                }

                try
                {
                    // The cast throws when the geometry member is present but is not an object,
                    // for example JSON null; such features are counted as skipped.
                    JObject Geometry = (JObject)s["geometry"];
                }
                catch
                {
                    RhinoApp.WriteLine("Missing Geometry");
                    SkippedRows++;
                    continue;
                }

                JObject geometry = (JObject)s["geometry"];

                var geometrytype = (string)geometry["type"];

                List<Point3d> tmp = new List<Point3d>();

                if (geometrytype == "Point")
                {
                    try
                    {
                        double x = 0, y = 0, z = 0;
                        // Missing or too-short coordinates make ParsePoint throw, and the catch
                        // counts the feature as skipped.
                        if (ParsePoint(geometry["coordinates"], out x, out y, out z))
                            tmp.Add(new Point3d(x, y, z));
                    }
                    catch
                    {
                        SkippedRows++;
                    }

                }
                else
                {
                    continue;
                }

                // A feature whose point failed to parse leaves tmp empty and adds nothing to
                // either list, so Points and Data stay the same length.
                if (tmp.Count == 0) continue;

                Points.Add(tmp[0]);
                Dictionary<string, string> att = new Dictionary<string, string>();
                foreach (var kavp in Att)
                {
                    att[kavp.Key] = kavp.Value.ToString();
                }
                Data.Add(att);

            }
        }

        /// <summary>
        /// Adds each supported feature to doc on layer_index, with its properties as user strings
        /// unless skip_attributes is set. keep_flat sets Z to 0, ignore_holes drops interior rings,
        /// and a nonzero max_length inserts points so no segment of a LineString, a MultiLineString
        /// part or a Polygon hole is longer than it. Unsupported types are reported and skipped,
        /// and a count of skipped features is printed at the end.
        /// </summary>
        public static void Parse(string file_content, RhinoDoc doc, int layer_index, bool skip_attributes = false, bool keep_flat = false, bool ignore_holes = false, double max_length = 0)
        {
            int SkippedRows = 0;

            JObject geoJSON = JObject.Parse(file_content);

            try
            {
                string CRS = (string)geoJSON["crs"]["properties"]["name"];
            }
            catch
            {
                Console.WriteLine("There are no coordinate system specification");
            }

            JArray Dados = (JArray)geoJSON["features"];


            foreach (var s in Dados)
            {
                Dictionary<string, string> Att = new Dictionary<string, string>();

                var TYPE = (string)s["type"];

                if (TYPE != "Feature") continue;

                // A feature whose properties are null has no attributes.
                JObject Properties = s["properties"] as JObject ?? new JObject();

                try
                {
                    // As in ParsePoints, a geometry that is present but not an object is counted
                    // as skipped.
                    JObject Geometry = (JObject)s["geometry"];
                }
                catch
                {
                    SkippedRows++;
                    continue;
                }

                // With skip_attributes set, the dictionary stays empty, so the objects get only
                // the layer index.
                if (!skip_attributes)
                {
                    foreach (JToken child in Properties.Children())
                    {
                        var prop = (JProperty)child;
                        Att[prop.Name] = prop.Value.ToString();
                    }
                }

                JObject geometry = (JObject)s["geometry"];

                var geometrytype = (string)geometry["type"];


                List<Point3d> tmp = new List<Point3d>();
                List<Polyline> rhPolylines = new List<Polyline>();
                // Both start with null lists; only the Polygon and MultiPolygon branches fill
                // them, and only those types read them below.
                MultiPolygon mp = new MultiPolygon();
                PolygonWithHole pwh = new PolygonWithHole();


                // Each part of a MultiLineString becomes its own polyline, and all the parts share
                // the feature's attributes.
                if (geometrytype == "MultiLineString")
                {
                    JArray MultiLineString = (JArray)geometry["coordinates"];


                    foreach (JArray Lines in MultiLineString)
                    {
                        // tmp is reused for each part; its points are gathered and then turned
                        // into one Polyline.
                        tmp.Clear();

                        foreach (var points in Lines)
                        {
                            if (ParsePoint(points, out double x, out double y, out double z, keep_flat))
                            {
                                Point3d p = new Point3d(x, y, z);

                                // Exact repeats of the previous vertex are dropped before
                                // densifying; near-repeats are left to the cleanup in AddPolyline.
                                if (tmp.Count > 0 && tmp.Last().DistanceTo(p) == 0) continue;

                                // The first vertex is added as is, because AddSteinerPoints needs
                                // a previous point; later vertices are densified only when
                                // max_length is nonzero.
                                if (max_length == 0 || tmp.Count == 0)
                                {
                                    tmp.Add(p);
                                }
                                else
                                {
                                    AddSteinerPoints(p, max_length, ref tmp);
                                }
                            }
                        }

                        var l = new Polyline(tmp);
                        rhPolylines.Add(l);

                    }
                }
                else if (geometrytype == "Point")
                {
                    try
                    {
                        double x = 0, y = 0, z = 0;
                        // Only the first position becomes the point; if parsing fails, nothing is
                        // added and the feature is dropped further down.
                        if (ParsePoint(geometry["coordinates"], out x, out y, out z, keep_flat))
                            tmp.Add(new Point3d(x, y, z));
                    }
                    catch
                    {
                        RhinoApp.WriteLine("Missing Point");
                        SkippedRows++;
                    }

                }
                else if (geometrytype == "MultiPoint")
                {
                    try
                    {
                        // Positions that fail to parse are left out. An exception stops reading
                        // the remaining positions and counts the feature as skipped, but points
                        // already read are still added.
                        JArray points = (JArray)geometry["coordinates"];
                        foreach (var point in points)
                        {
                            if (ParsePoint(point, out Point3d p, keep_flat))
                            {
                                tmp.Add(p);
                            }
                        }
                    }
                    catch
                    {
                        RhinoApp.WriteLine("Missing Point");
                        SkippedRows++;
                    }

                }
                else if (geometrytype == "MultiPolygon")
                {
                    JArray MultiPolygon = (JArray)geometry["coordinates"];

                    mp = new MultiPolygon();
                    mp.polygon = new List<PolygonWithHole>();

                    foreach (JArray Polygon in MultiPolygon)
                    {

                        pwh = new PolygonWithHole();
                        pwh.exterior = new List<Point3d>();
                        pwh.holes = new List<List<Point3d>>();

                        // The first ring is the exterior and any later rings are holes, in GeoJSON
                        // polygon order. Exterior rings, and the holes of a MultiPolygon, are read
                        // without densifying even when max_length is set.
                        var exterior = Polygon[0];

                        foreach (var exterior_point in exterior)
                        {
                            if (ParsePoint(exterior_point, out Point3d p, keep_flat))
                            {
                                pwh.exterior.Add(p);
                            }
                        }

                        if (!ignore_holes)
                        for (int cont = 1; cont < Polygon.Count(); cont++)
                        {
                            pwh.holes.Add(new List<Point3d>());
                            var interior = Polygon[cont];

                            foreach (var interior_point in interior)
                            {
                                if (ParsePoint(interior_point, out double x, out double y, out double z, keep_flat))
                                {
                                    pwh.holes.Last().Add(new Point3d(x, y, z));
                                }
                            }
                        }


                        mp.polygon.Add(pwh);
                    }


                }
                else if (geometrytype == "Polygon")
                {
                    JArray Polygon = (JArray)geometry["coordinates"];

                    pwh = new PolygonWithHole();
                    pwh.exterior = new List<Point3d>();
                    pwh.holes = new List<List<Point3d>>();

                    var exterior = Polygon[0];

                    foreach (var exterior_point in exterior)
                    {
                        if (ParsePoint(exterior_point, out double x, out double y, out double z, keep_flat))
                        {
                            pwh.exterior.Add(new Point3d(x, y, z));
                        }
                    }


                    // Positions in a ring that fail to parse are left out of it.
                    for (int cont = 1; cont < Polygon.Count; cont++)
                    {
                        if (ignore_holes) continue;

                        // Each hole gets a fresh list, since the list is stored in pwh.holes; a
                        // hole with no parsed points is not stored.
                        tmp = new List<Point3d>();


                        var interior = Polygon[cont];

                        foreach (var interior_point in interior)
                        {
                            if (ParsePoint(interior_point, out double x, out double y, out double z, keep_flat))
                            {
                                Point3d p = new Point3d(x, y, z);
                                if (max_length == 0 || tmp.Count == 0)
                                {
                                    tmp.Add(p);
                                }
                                else
                                {
                                    AddSteinerPoints(p, max_length, ref tmp);
                                }
                            }
                        }

                        if (tmp.Count > 0) pwh.holes.Add(tmp);
                    }



                }
                else if (geometrytype == "LineString")
                {
                    // Same vertex handling as a MultiLineString part: exact repeats are dropped,
                    // then the rest is densified.
                    foreach (var point in geometry["coordinates"])
                    {
                        if (ParsePoint(point, out double x, out double y, out double z, keep_flat))
                        {
                            Point3d p = new Point3d(x, y, z);

                            if (tmp.Count > 0 && tmp.Last().DistanceTo(p) == 0) continue;

                            if (max_length == 0 || tmp.Count == 0)
                            {
                                tmp.Add(p);
                            }
                            else
                            {
                                AddSteinerPoints(p, max_length, ref tmp);
                            }
                        }
                    }

                    var l = new Polyline(tmp);
                    rhPolylines.Add(l);
                }
                else
                {
                    // Types such as GeometryCollection end up here; they are reported but not
                    // counted in SkippedRows.
                    RhinoApp.WriteLine($"Geometry type {geometrytype} is not supported");
                    continue;
                }


                // Attributes 

                    var at = new ObjectAttributes();
                // Each property becomes a user string under the same key.
                foreach (var key_value_pair in Att)
                {
                    at.SetUserString(key_value_pair.Key, key_value_pair.Value);
                }
                at.LayerIndex = layer_index;



                if (geometrytype == "LineString")
                {
                    // When AddPolyline returns Guid.Empty, only a message is printed; the feature
                    // is not counted as skipped.
                    if ( AddPolyline(tmp, doc, at) == System.Guid.Empty ) RhinoApp .WriteLine("Error on adding polyline");
                }
                if (geometrytype == "MultiLineString")
                {
                    foreach (Polyline _p in rhPolylines)
                    {
                        if ( AddPolyline(_p, doc, at) == System.Guid.Empty )RhinoApp .WriteLine("Error on adding polyline");
                    }
                }


                if (geometrytype == "Point")
                {
                    // A Point whose coordinates failed to parse adds nothing.
                    if (tmp.Count == 0) continue;
                    Point3d p = tmp[0];
                    doc.Objects.AddPoint(p, at);

                }

                // Each position becomes its own point object with the same attributes.
                if (geometrytype == "MultiPoint")
                {
                    foreach (Point3d p in tmp)
                    {
                        Point3d new_point = new Point3d(p.X, p.Y, p.Z);
                        doc.Objects.AddPoint(new_point, at);
                    }
                }


                if (geometrytype == "Polygon")
                {
                    if (pwh.exterior.Count == 0)
                    {
                        continue;
                    }

                    // A polygon without holes is added as one polyline with the feature's
                    // attributes. With holes, the exterior and the holes go into a new group whose
                    // name is "polygon-" plus a new GUID, so group names do not collide.
                    if (pwh.holes.Count == 0)
                    {

                        if ( AddPolyline(pwh.exterior, doc, at) == System.Guid.Empty)RhinoApp .WriteLine("Error on adding polyline");
                    }
                    else
                    {
                        int group = doc.Groups.Add("polygon-" + Guid.NewGuid().ToString());
                        at.AddToGroup(group);

                        // Name tells the objects of the group apart: the exterior is named
                        // "Exterior" and each hole "Hole".
                        at.Name = "Exterior";
                        Polyline pl = new Polyline(pwh.exterior);
                        doc.Objects.AddPolyline(pl, at);

                        at.Name = "Hole";
                        foreach (List<Point3d> _p in pwh.holes)
                        {
                            if ( AddPolyline(_p, doc, at) == System.Guid.Empty )RhinoApp .WriteLine("Error on adding polyline");
                        }
                    }
                }

                if (geometrytype == "MultiPolygon")
                {
                    // A MultiPolygon whose coordinates array is empty adds nothing.
                    if (mp.polygon.Count == 0)
                    {
                        continue;
                    }

                    foreach (PolygonWithHole pph in mp.polygon)
                    {
                        // Each polygon is handled like a single Polygon feature, with its own
                        // group when it has holes.
                        if (pph.holes.Count == 0)
                        {

                            if ( AddPolyline(pph.exterior, doc, at) == System.Guid.Empty )RhinoApp .WriteLine("Error on adding polyline");
                        }
                        else
                        {
                            int group = doc.Groups.Add("polygon-" + Guid.NewGuid().ToString());
                            // Each polygon gets its own copy of at, so it joins only its own
                            // group and the next polygon keeps the feature's name.
                            var pat = at.Duplicate();
                            pat.AddToGroup(group);

                            pat.Name = "Exterior";
                            Polyline pl = new Polyline(pph.exterior);
                            doc.Objects.AddPolyline(pl, pat);

                            pat.Name = "Hole";

                            foreach (List<Point3d> _p in pph.holes)
                            {
                                if (AddPolyline(_p, doc, pat) == System.Guid.Empty) 
                                {
                                    RhinoApp.WriteLine("Error on adding polyline");
                                }
                                    
                            }
                        }
                    }
                }
            }

            // The count covers failed Point and MultiPoint reads and features whose geometry was
            // present but not an object.
            if (SkippedRows > 0)
            {
                RhinoApp.WriteLine("Skipped {0} rows", SkippedRows);
            }

        }

        /// <summary>
        /// Adds the points as a polyline and returns its id, or Guid.Empty when both tries fail or
        /// anything throws. If the first add returns Guid.Empty, consecutive vertices closer than
        /// the model's absolute tolerance are merged and the add is retried. Example with tolerance
        /// 0.01: (0,0), (0.005,0), (1,0) becomes (0,0), (1,0).
        /// </summary>
        internal static Guid AddPolyline(IEnumerable<Point3d> pln, RhinoDoc doc, ObjectAttributes at)
        {
            Guid obj_guid;

            try
            {
                // Builds the enumerable into a Polyline once, so it can be added and then walked
                // again for the cleanup.
                pln = new Polyline(pln);
                obj_guid = doc.Objects.AddPolyline(pln, at);

                if ( obj_guid == Guid .Empty)
                {
                    // try cleaning the point list

                    RhinoApp .WriteLine ("Cleaning Duplicate Vertices");
                    var clean_points = new List<Point3d>();

                    foreach (Point3d pt in pln)
                    {
                        // The first point is seeded and then tested against itself at distance 0,
                        // so it is skipped rather than added twice.
                        if(clean_points.Count==0 ) clean_points.Add(pt);
                        if( clean_points.Last ().DistanceTo(pt) < doc.ModelAbsoluteTolerance) continue;

                        clean_points.Add(pt);
                    }

                    obj_guid = doc.Objects.AddPolyline(clean_points, at); 

                }

                return obj_guid;
            }
            catch (Exception)
            {
                return Guid.Empty;
            }
        }

        /// <summary>
        /// Wraps the coordinate overload; on failure, point is the default origin and false is
        /// returned.
        /// </summary>
        internal static bool ParsePoint(JToken coordinate, out Point3d point, bool keep_flat = false)
        {
           
            if (ParsePoint(coordinate, out double x, out double y, out double z, keep_flat))
            {
                point = new Point3d(x, y, z);
                return true;
            }

            point = new Point3d();
            return false;


            
        }

        /// <summary>
        /// Reads positions 0 and 1 as X and Y, returning false if either is not numeric. Z is read
        /// only when the position has exactly three entries; otherwise, or with keep_flat, it is 0.
        /// Examples: [10,20] gives z 0, [10,20,5] gives z 5, and [10,20,5,7] gives z 0. A position
        /// with fewer than two entries makes the indexer throw.
        /// </summary>
        internal static bool ParsePoint(JToken coordinate, out double x, out double y, out double z, bool keep_flat = false)
        {
            y = z = x = 0;

            if (!double.TryParse(coordinate[0].ToString(), out x)) return false;

            if (!double.TryParse(coordinate[1].ToString(), out y)) return false;

            if (coordinate.Count() != 3 || !double.TryParse(coordinate[2].ToString(), out z)) z = 0;

            if (keep_flat) z = 0;

            return true;
        }

        /// <summary>
        /// Appends next to Points, first inserting evenly spaced points when the gap from the last
        /// point exceeds max_length. The gap is cut into floor(length / max_length) + 1 equal
        /// pieces. Example: last (0,0,0), next (10,0,0) and max 4 give 3 pieces, adding about 3.33
        /// and 6.67, then 10. Points must be non-empty for Last, so callers add the first vertex
        /// directly.
        /// </summary>
        public static void AddSteinerPoints(Point3d next, double max_length, ref List<Point3d> Points)
        {
            var current = Points.Last();
            var vec = next - current;

            if (vec.Length > max_length)
            {
                int denom = (int)(vec.Length / max_length) + 1;
                vec *= 1.0 / denom;

                for (int i = 1; i < denom; i++)
                {
                    Points.Add(current + vec * i);
                }
            }

            Points.Add(next);

        }

        /// <summary>
        /// Returns a fixed version string.
        /// </summary>
        public static string Version()
        {
            return "1.0";
        }



        public struct MultiPoint
        {
            public List<Point3d> Points;
        }

        /// <summary>
        /// Holds the polygons of one MultiPolygon feature in file order.
        /// </summary>
        public struct MultiPolygon
        {
            public List<PolygonWithHole> polygon;

        }

        /// <summary>
        /// One polygon: an exterior ring plus zero or more hole rings, each kept as a point list.
        /// </summary>
        public struct PolygonWithHole
        {
            public List<Point3d> exterior;
            public List<List<Point3d>> holes;
        }


    }
}
