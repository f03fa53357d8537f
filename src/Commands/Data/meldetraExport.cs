/*
 * Exports selected point and curve objects as tab, comma or semicolon separated text or as
 * GeoJSON, either to the clipboard or to a file. RunCommand reads the last export options from
 * Settings calls that take the document, asks for objects, lets the user change options in a
 * GetString loop, asks for a path when exporting to a file, and writes the options back before any
 * export work. The selection is then filtered by the point and curve toggles. User text keys from
 * every kept object are merged into one sorted column list. Each object becomes one feature or
 * row, with optional values looked up by object id in NetworkAnalyst.net's AccessPoints and Edges
 * maps.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using Eto.Forms;
using Eto.Drawing;
using Rhino.Display;
using Line = Rhino.Geometry.Line;
using System.IO;

namespace LANMEREN.Commands.Data
{
    /// <summary>
    /// The fixed Guid gives the command a stable identity in Rhino, and EnglishName is the name
    /// typed to run it.
    /// </summary>
    [System.Runtime.InteropServices.Guid("f4e6664b-7101-43ca-89e5-42888f0f8b49")]
    public class meldetraExport : Rhino.Commands.Command
    {
        /// <summary>
        /// Index into the Format list: 0 is tsv, 1 csv, 2 ssv (semicolon), 3 geojson. All these
        /// static option fields are reloaded from Settings at the start of every run, so their
        /// initial values only matter if a run never reaches that load.
        /// </summary>
        private static int _DataFormat = 0;
        private static string _Path = "";
        private static string _FileName = "";
        /// <summary>
        /// 0 copies the result to the clipboard and 1 writes a file.
        /// </summary>
        private static int _ExportType = 0;
        /// <summary>
        /// Only used in the GeoJSON crs name, for example 3857 becomes "EPSG:3857"; delimited
        /// output ignores it.
        /// </summary>
        private static int _EPSG = 3857;
        private static bool _IncludePoints = true;
        /// <summary>
        /// Besides selecting curves, this also adds the SavedLength column to delimited output.
        /// </summary>
        private static bool _IncludeCurves = false;
        private static bool _IncludeRestults = false;
        private static bool _IncludeWeights = true;
        
        /// <summary>
        /// This toggle and the next one only change delimited output; GeoJSON writes neither an
        /// object type column nor a Z value.
        /// </summary>
        private static bool _InclideType = false;
        private static bool _InclideCoordinates = false;
    
        public meldetraExport()
        {
            // The constructor stores the latest created instance so that Instance can return it.
            _instance = this;

        }

        private static meldetraExport _instance;

        public static meldetraExport Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraExport"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            {
                // Each key is read with the same default as the field's initializer, so a document
                // with no saved value gets the same options as a fresh field.
                _DataFormat = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.Export_DataFormat", 0);
                _Path = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.Export_Path", "");
                _FileName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.Export_FileName", "");
                _ExportType = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.Export_ExportType", 0);
                _EPSG = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.Export_EPSG", 3857);
                _IncludePoints = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_IncludePoints", true);
                _IncludeCurves = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_IncludeCurves", false);
                _IncludeRestults = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_IncludeRestults", false);
                _IncludeWeights = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_IncludeWeights", true);


                _InclideType = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_InclideType", false);
                _InclideCoordinates = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.Export_InclideCoordinates", false);




                var getString = new GetString();
                doc.Views.Redraw();

                ObjRef[] objRefs = Array.Empty<ObjRef>();
                var objRefList = new List<ObjRef>();

                // The returned result code is not checked; only a null array stops here, and an
                // empty array is handled later by the empty-list check.
                var res = RhinoGet.GetMultipleObjects("Select object for export", true, ObjectType.AnyObject, out objRefs);
                if (objRefs == null)
                {
                    RhinoApp.WriteLine("There as no objects to export");
                    return Rhino.Commands.Result.Success;
                } 

                // AcceptNothing lets a bare Enter end the loop below as GetResult.Nothing, which
                // starts the export with the current options.
                getString.SetCommandPrompt("Export settings (Press Enter to Export)");
                getString.AcceptNothing(true);
                // The list order fixes the meaning of _DataFormat, so any reordering here must
                // also change the delimiter, filter and extension checks further down.
                var op_Format = getString.AddOptionList("Format", new List<string>() { "tsv","csv","ssv","geojson" }, _DataFormat);
                var op_ExportType = getString.AddOptionList("ExportType", new List<string>() { "memory", "file" }, _ExportType);
                // OptionToggle takes the off label first, so false shows "Exclude" and true shows
                // "Include". It is passed by ref and its CurrentValue is read back when the user
                // clicks it.
                var _op_IncludePoints = new OptionToggle(_IncludePoints, "Exclude", "Include");
                var op_IncludePoints = getString.AddOptionToggle("Points", ref _op_IncludePoints);

                var op_IncludeCurves = new OptionToggle(_IncludeCurves, "Exclude", "Include");
                var op_IncludeCurvesToggle = getString.AddOptionToggle("Curves", ref op_IncludeCurves);

                var op_IncludeRestults = new OptionToggle(_IncludeRestults, "Exclude", "Include");
                var op_IncludeRestultsToggle = getString.AddOptionToggle("Results", ref op_IncludeRestults);

                var op_IncludeWeights = new OptionToggle(_IncludeWeights, "Exclude", "Include");
                var op_IncludeWeightsToggle = getString.AddOptionToggle("Attributes", ref op_IncludeWeights);

                var op_InclideType = new OptionToggle(_InclideType, "Exclude", "Include");
                var op_InclideTypeToggle = getString.AddOptionToggle("Type", ref op_InclideType);

                var op_InclideCoordinates = new OptionToggle(_InclideCoordinates, "Exclude", "Include");
                var op_InclideCoordinatesToggle = getString.AddOptionToggle("Coordinates", ref op_InclideCoordinates);

                // The true and 0 arguments set a lower limit of 0, so negative codes are refused
                // at the prompt.
                var op_EPSG = new OptionInteger(_EPSG, true, 0);
                var op_EPSGOption = getString.AddOptionInteger("EPSG", ref op_EPSG);


                // Each option click returns GetResult.Option and loops again so several options
                // can be changed. Cancel ends the command before anything is saved, while Enter or
                // typed text leaves the loop. Typed text is not used.
                while (true)
                {
                    GetResult get_rc = getString.Get();
                    if (get_rc == GetResult.Cancel)
                        return Rhino.Commands.Result.Success;
                    else if (get_rc == GetResult.Option)
                    {
                        // Option indices come from the Add calls above, and the matching one
                        // copies the new value into its static field.
                        int optionIndex = getString.OptionIndex();

                        if (optionIndex == op_Format)
                            _DataFormat = getString.Option().CurrentListOptionIndex;
                        else if (optionIndex == op_IncludePoints)
                            _IncludePoints = _op_IncludePoints.CurrentValue;
                        else if (optionIndex  == op_IncludeCurvesToggle)
                            _IncludeCurves = op_IncludeCurves.CurrentValue;
                        else if (optionIndex == op_IncludeRestultsToggle)
                            _IncludeRestults = op_IncludeRestults.CurrentValue;

                        else if (optionIndex == op_IncludeWeightsToggle)
                            _IncludeWeights = op_IncludeWeights.CurrentValue;

                        else if (optionIndex == op_InclideTypeToggle)
                            _InclideType = op_InclideType.CurrentValue;
                        else if (optionIndex == op_InclideCoordinatesToggle)
                            _InclideCoordinates = op_InclideCoordinates.CurrentValue;


                        else if (optionIndex == op_EPSGOption)
                            _EPSG = op_EPSG.CurrentValue;

                        else if (optionIndex == op_ExportType)
                        {
                            _ExportType = getString.Option().CurrentListOptionIndex;


                        }
                    }
                    else if (get_rc == GetResult.Nothing)
                    {

                        break;
                    }
                    else if (get_rc == GetResult.String)
                    {

                        // Typed text is treated like Enter: the loop ends and the export runs with
                        // the options as they are.
                        break;
                    }
                }

                // The path is only asked for in file mode. Memory mode keeps the last saved _Path
                // and _FileName unchanged, so they are written back as they were.
                if (_ExportType == 1)
                {
                    var owner = Rhino.UI.RhinoEtoApp.MainWindow;
                    var dlg = new Eto.Forms.SaveFileDialog();

                    // One filter matching the chosen format is added, with exactly one of these
                    // four branches applying for indices 0 to 3.
                    if (_DataFormat == 0)
                    {

                        dlg.Filters.Add(new FileFilter("tsv files", new string[] { "*.tsv" }));
                    }
                    if (_DataFormat == 1)
                    {
                        dlg.Filters.Add(new FileFilter("csv files", new string[] { "*.csv" }));
                    }
                    if (_DataFormat == 2)
                    {
                        dlg.Filters.Add(new FileFilter("ssv files", new string[] { "*.ssv" }));
                    }
                    if (_DataFormat == 3)
                    {
                        dlg.Filters.Add(new FileFilter("geojson files", new string[] { "*.geojson" }));
                    }
                    // Cancelling the dialog returns Cancel before the settings are saved, so
                    // options changed in this run are lost.
                    if (dlg.ShowDialog(owner) == Eto.Forms.DialogResult.Ok)
                    {
                        _Path = dlg.FileName;
                        _FileName = System.IO.Path.GetFileName(_Path);
                    }
                    else
                        return Rhino.Commands.Result.Cancel;
                }

                // Options are saved before the filtering and export steps, so they persist even
                // when nothing ends up being exported.
                MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.Export_DataFormat", _DataFormat);
                MELDETRA.Core.Settings.SetString(doc, "MELDETRA.Export_Path", _Path);
                MELDETRA.Core.Settings.SetString(doc, "MELDETRA.Export_FileName", _FileName);
                MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.Export_ExportType", _ExportType);
                MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.Export_EPSG", _EPSG);
                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_IncludePoints", _IncludePoints);
                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_IncludeCurves", _IncludeCurves);
                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_IncludeRestults", _IncludeRestults);
                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_IncludeWeights", _IncludeWeights);


                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_InclideType", _InclideType);
                MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.Export_InclideCoordinates", _InclideCoordinates);


                // Objects that are neither points nor curves are always dropped, as are points or
                // curves whose toggle is off. With both toggles off, the list stays empty.
                if (objRefs.Length > 0)
                    foreach (ObjRef objRef in objRefs)
                    {
                        if (_IncludePoints && objRef.Object().ObjectType == ObjectType.Point)
                            objRefList.Add(objRef);
                        if (_IncludeCurves && objRef.Object().ObjectType==ObjectType.Curve)
                            objRefList.Add(objRef);


                    }

                // An export where everything was filtered out writes nothing.
                if (objRefList.Count == 0)
                {
                    RhinoApp.WriteLine("There is no objects to export");
                    return Rhino.Commands.Result.Success;
                } 
                else
                {


                    // The set collapses keys shared by several objects into one. The sorted list
                    // then gives every row or feature the same column order, using the default
                    // string comparer.
                    HashSet<string> uniqueUserText = new HashSet<string>();
                List<string> sortedUserText = new List<string>();
                if (_IncludeWeights)
                {

                    foreach (ObjRef objRef in objRefList)
                    {
                        foreach (string key in objRef.Object().Attributes.GetUserStrings().Keys)
                        {
                            uniqueUserText.Add(key);
                        }
                    }

                    foreach (string userText in uniqueUserText)
                    {
                        sortedUserText.Add(userText);
                    }
                    sortedUserText.Sort();
                }


                // The delimiter stays empty for GeoJSON, where it is never used.
                string delimetr = "";
                    if (_DataFormat == 0)
                        delimetr = "\t";
                    if (_DataFormat == 1)
                        delimetr = ",";
                    if (_DataFormat == 2)
                        delimetr = ";";


                    string content = "";


                    // The meter counts objects, and updates only happen when the show call
                    // returned 1.
                    int progressBar = StatusBar.ShowProgressMeter(0, objRefList.Count, "Export", true, true);

                    if (_DataFormat == 3)
                    {
                        // Root FeatureCollection with a named crs member built from the EPSG
                        // option.
                        JObject Json = new JObject();
                        Json["type"] = "FeatureCollection";
                        Json["crs"] = new JObject();
                        Json["crs"]["type"] = "name";
                        Json["crs"]["properties"] = new JObject();
                        Json["crs"]["properties"]["name"] = "EPSG:" + _EPSG.ToString();
                        JArray features = new JArray();
                        var count = 0;

                        foreach (ObjRef objRef in objRefList)
                        {

                            // The counter is raised before any skip, so curves dropped below still
                            // advance the progress meter.
                            count++;
                            JObject obj = new JObject();


                            // Every feature gets empty properties and geometry objects first, so
                            // the later indexer assignments into them work.
                            obj["type"] = "Feature";
                            obj["properties"] = new JObject();
                            obj["geometry"] = new JObject();

                            if (objRef.Object().ObjectType == ObjectType.Point)
                            {
                                obj["geometry"]["type"] = "Point";
                            }
                            if (objRef.Object().ObjectType == ObjectType.Curve)
                            {
                            
                                // A closed curve is typed Polygon and an open one LineString.
                                if (objRef.Curve().IsClosed)
                                {
                                    obj["geometry"]["type"] = "Polygon";
                                }
                                else
                                {
                                    obj["geometry"]["type"] = "LineString";
                                }

                            }

                        
                            //все для записи координат
                            JArray rootCoordinates = new JArray();
                            
                            // Points get one flat [X, Y] position, and the Z value is dropped.
                            if (objRef.Object().ObjectType == ObjectType.Point)
                            {
                                JArray positionCoordinates = new JArray();
                                rootCoordinates.Add(objRef.Point().Location.X);
                                rootCoordinates.Add(objRef.Point().Location.Y);
                                obj["geometry"]["coordinates"] = rootCoordinates;
                            }

                            if (objRef.Object().ObjectType == ObjectType.Curve)
                            {
                            
                                // Both the IsPolyline test and a successful TryGetPolyline are
                                // required. Otherwise the curve gets no feature at all, because
                                // continue skips features.Add, and a message is printed for each
                                // such curve.
                                if (!objRef.Curve().IsPolyline())
                                {
                                    RhinoApp.WriteLine("Only polyline export is supported");
                                    continue;
                                }

                                if  (!objRef.Curve().TryGetPolyline(out Polyline plLine))
                                {
                                    RhinoApp.WriteLine("Only polyline export is supported");
                                    continue;
                                }

                                // Each vertex becomes an [X, Y] pair. For a closed polyline the
                                // last vertex equals the first, which closes the ring.
                                foreach (Point3d pt in plLine)
                                {
                                    JArray cox = new JArray();
                                    cox.Add(pt.X);
                                    cox.Add(pt.Y);
                                    rootCoordinates.Add(cox);
                                }

                                // A polygon's coordinates are an array of rings, so a closed
                                // polyline's vertex list is wrapped in one more array. An open one
                                // is used as the LineString coordinates directly. Both get
                                // __Length.
                                if (!plLine.IsClosed)
                                {
                                    obj["geometry"]["coordinates"] = rootCoordinates;
                                    obj["properties"]["__Length"] = plLine.Length;
                                }
                                else
                                {
                                    JArray twoJarayCoordinates = new JArray();
                                    twoJarayCoordinates.Add(rootCoordinates);
                                    obj["geometry"]["coordinates"] = twoJarayCoordinates;
                                    obj["properties"]["__Length"] = plLine.Length;
                                }

                            }
                            

                            // The object id is always written, so each feature can be matched back
                            // to its Rhino object.
                            obj["properties"]["__GUID"] = objRef.ObjectId.ToString();
                            if (_IncludeRestults)
                            {
                                // Each dirty flag replaces its group of values with 0 rather than
                                // leaving the property out, so all result keys are present for an
                                // id found here.
                                if (NetworkAnalyst.net.AccessPoints.ContainsKey(objRef.ObjectId))

                                {
                                    AccessPoint accessPoint = NetworkAnalyst.net.AccessPoints[objRef.ObjectId];

                                    if (NetworkAnalyst.net.IsCentralityDirty)
                                    {
                                        obj["properties"]["_Reach"] = 0;
                                        obj["properties"]["_Gravity"] = 0;
                                        obj["properties"]["_Straightness"] = 0;

                                    }
                                    else
                                    {
                                        obj["properties"]["_Reach"] = accessPoint.Reach;
                                        obj["properties"]["_Gravity"] = accessPoint.Gravity;
                                        obj["properties"]["_Straightness"] = accessPoint.Straightness;
                                    }

                                    if (NetworkAnalyst.net.IsBetweennessDirty)
                                    {
                                        obj["properties"]["_Betweenness"] = 0;
                                    }
                                    else
                                    {
                                        obj["properties"]["_Betweenness"] = accessPoint.Betweenness;
                                    }




                                    if (NetworkAnalyst.net.IsRedundancyDirty)
                                    {
                                        obj["properties"]["_RedundancyIndex"] = 0;
                                        obj["properties"]["_RedundancyCount"] = 0;
                                    }
                                    else
                                    {
                                        obj["properties"]["_RedundancyIndex"] = accessPoint.RedundancyIndex;
                                        obj["properties"]["_RedundancyCount"] = accessPoint.RedundandPathCount;
                                    }
                                }
                            



                            // This lookup runs after the AccessPoints block, so when an id is in
                            // both maps the edge's _Betweenness overwrites the earlier value.
                            if (NetworkAnalyst.net.Edges.ContainsKey(objRef.ObjectId))

                            {
                                NetworkEdge accessPoint = NetworkAnalyst.net.Edges[objRef.ObjectId];




                                if (NetworkAnalyst.net.IsBetweennessDirty)
                                {
                                    obj["properties"]["_Betweenness"] = 0;
                                }
                                else
                                {
                                    obj["properties"]["_Betweenness"] = accessPoint.Betweenness;
                                }
                            }

                        }
                            // Every key from the merged list is written on every feature, with 0
                            // for keys the object lacks.
                            if (_IncludeWeights)
                            {
                                ObjectAttributes attributes = objRef.Object().Attributes;
                                HashSet<string> existingProperties = new HashSet<string>(attributes.GetUserStrings().AllKeys);
                            foreach (string property in sortedUserText)
                            {
                                if (existingProperties.Contains(property))
                                {
                                    obj["properties"][property] = attributes.GetUserString(property);
                                        JToken value = obj["properties"][property];
                                        // Values are stored as numbers when they parse, using the
                                        // current culture. For example "12" parses as a double and
                                        // then as an int and is stored as 12, while "1.5" fails
                                        // the int parse and stays 1.5. Text that fails both stays
                                        // a string.
                                        if (double.TryParse(value.ToString(), out double valueDouble))

                                        {
                                            obj["properties"][property] = valueDouble;
                                            if (int.TryParse(value.ToString(), out int valueInt))

                                            {
                                                obj["properties"][property] = valueInt;
                                            }
                                            
                                        }

                                }
                                else
                                {
                                    obj["properties"][property] = 0;
                                }



                                }
                        }

                        features.Add(obj);


                            if (progressBar == 1) StatusBar.UpdateProgressMeter(count, true);
                        }
                    
                        Json["features"] = features;
             
                        // JToken.ToString writes indented JSON.
                        content = Json.ToString();
                    }




                    if (_DataFormat == 0 || _DataFormat == 1 || _DataFormat == 2)
                    {
                        List<string> rowList = new List<string>();
                        StringBuilder row = new StringBuilder(); //Запись строки

                        // The header always starts with __GUID plus a delimiter, and each optional
                        // group adds its columns in the same order as the row code below. Any
                        // change to one side must be mirrored on the other.
                        row.Append("__GUID" + delimetr);
                        if (_InclideType)
                            row.Append("__Type" + delimetr);
                        if (_InclideCoordinates)
                            row.Append("__Point.x" + delimetr + "__Point.y" + delimetr + "__Point.z" + delimetr);
                        if (_IncludeCurves)
                            row.Append("SavedLength" + delimetr);


                        if (_IncludeRestults)
                            row.Append("_Reach" + delimetr + "_Gravity" + delimetr + "_Straightness" + delimetr + "_Betweenness" + delimetr + "_RedundancyIndex" + delimetr + "_RedundancyCount" + delimetr);
                        if (_IncludeWeights)
                            foreach (string userText in sortedUserText)
                            {
                                row.Append(userText + delimetr);
                            }
                        string properties = row.ToString();
                        // Every column name is followed by a delimiter, so the last character is
                        // cut. For example the header "__GUID\t" becomes "__GUID".
                        properties = properties.Substring(0, properties.Length - 1);
                        rowList.Add(properties);

                        var count = 0;
                        foreach (ObjRef objRef in objRefList)
                        {

                            count++;
                            row.Clear();
                            // Each data row starts with the object id, matching the __GUID column.
                            row.Append(objRef.ObjectId.ToString() + delimetr);
                            if (_InclideType)
                                row.Append(objRef.Object().ObjectType.ToString() + delimetr);
                            if (_InclideCoordinates)
                            {
                                // Only points give real coordinates, formatted with the invariant
                                // culture so the decimal mark is always a dot. Curves fill the
                                // three columns with zeros to keep the columns aligned.
                                if (objRef.Object().ObjectType == ObjectType.Point)
                                    row.Append(string.Format("{0}" + delimetr + "{1}" + delimetr + "{2}" + delimetr,
                                    objRef.Point().Location.X.ToString(System.Globalization.CultureInfo.InvariantCulture), objRef.Point().Location.Y.ToString(System.Globalization.CultureInfo.InvariantCulture), objRef.Point().Location.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                                else
                                    row.Append("0" + delimetr + "0" + delimetr + "0" + delimetr);
                            }
                            // Points write 0 in the SavedLength column, and curves write their
                            // full length with the invariant culture.
                            if (_IncludeCurves)
                            {
                                if (objRef.Object().ObjectType == ObjectType.Point)
                                    row.Append("0" + delimetr);
                                else
                                    row.Append(string.Format("{0}" + delimetr, objRef.Curve().GetLength().ToString(System.Globalization.CultureInfo.InvariantCulture)));
                            }



                            // Each branch writes exactly six values to match the six result
                            // headers. Access points fill all six unless a dirty flag zeroes a
                            // group. Edges write zeros except for betweenness in the fourth
                            // column. Ids found in neither map get six zeros.
                            if (_IncludeRestults)
                            {
                                if (NetworkAnalyst.net.AccessPoints.ContainsKey(objRef.ObjectId))
                                {
                                    AccessPoint accessPoint = NetworkAnalyst.net.AccessPoints[objRef.ObjectId];
                                    if (NetworkAnalyst.net.IsCentralityDirty)
                                    {
                                        row.Append("0" + delimetr + "0" + delimetr + "0" + delimetr);
                                    }
                                    else
                                    {
                                        row.Append(accessPoint.Reach.ToString() + delimetr + accessPoint.Gravity.ToString() + delimetr + accessPoint.Straightness.ToString() + delimetr);
                                    }

                                    if (NetworkAnalyst.net.IsBetweennessDirty)
                                    {
                                        row.Append("0" + delimetr);
                                    }
                                    else
                                    {
                                        row.Append(accessPoint.Betweenness.ToString() + delimetr);
                                    }
                                    if (NetworkAnalyst.net.IsRedundancyDirty)
                                    {
                                        row.Append("0" + delimetr + "0" + delimetr);
                                    }
                                    else
                                    {
                                        row.Append(accessPoint.RedundancyIndex.ToString() + delimetr + accessPoint.RedundandPathCount.ToString() + delimetr);
                                    }
                                }
                                else
                                {

                                    if (NetworkAnalyst.net.Edges.ContainsKey(objRef.ObjectId))
                                    {
                                        NetworkEdge accessPoint = NetworkAnalyst.net.Edges[objRef.ObjectId];
                                        row.Append("0" + delimetr + "0" + delimetr + "0" + delimetr);


                                        if (NetworkAnalyst.net.IsBetweennessDirty)
                                        {
                                            row.Append("0" + delimetr);
                                        }
                                        else
                                        {
                                            row.Append(accessPoint.Betweenness.ToString() + delimetr);
                                        }

                                        row.Append("0" + delimetr + "0" + delimetr);
                                    }
                                    else
                                        row.Append("0" + delimetr + "0" + delimetr + "0" + delimetr + "0" + delimetr + "0" + delimetr + "0" + delimetr);
                                }
                            }

                            // Unlike GeoJSON, a missing key here leaves an empty field rather than
                            // 0, and values are copied as text without parsing.
                            if (_IncludeWeights)
                            {
                                ObjectAttributes attributes = objRef.Object().Attributes;
                                HashSet<string> existingProperties = new HashSet<string>(attributes.GetUserStrings().AllKeys);
                                foreach (string property in sortedUserText)
                                {
                                    if (existingProperties.Contains(property))
                                        row.Append(attributes.GetUserString(property) + delimetr);
                                    else
                                        row.Append(delimetr);

                                }
                            }



                            properties = row.ToString();
                            // The same one-character trim as for the header. It removes the
                            // delimiter after the last column, and every row has at least the id
                            // column.
                            properties = properties.Substring(0, properties.Length - 1);
                            rowList.Add(properties);


                            if (progressBar == 1) StatusBar.UpdateProgressMeter(count, true);
                        }


                        // Rows are joined with "\n" and no trailing newline.
                        content = string.Join("\n", rowList); //Объединение строк
                    }

                    // The export meter is hidden before the clipboard or file step shows its own
                    // one-step meter.
                    if (progressBar != 0) StatusBar.HideProgressMeter();

                    progressBar = 0;
                if (_ExportType == 0)
                    {
                        progressBar = StatusBar.ShowProgressMeter(0, 1, "Coping to memory", true, true);
                        // RhinoApp.Wait lets Rhino process pending UI events so the new meter is
                        // drawn before the copy.
                        RhinoApp.Wait();
                        Eto.Forms.Clipboard clip = new Eto.Forms.Clipboard();
                        clip.Text = content;

                        RhinoApp.WriteLine("{0:0} rows were copied to memory", objRefs.Length);
                        if (progressBar == 1) StatusBar.UpdateProgressMeter(1, true);
                        RhinoApp.Wait();
                        if (progressBar == 1) StatusBar.HideProgressMeter();
                    }


                    if (_ExportType == 1)
                    {
                        progressBar = StatusBar.ShowProgressMeter(0, 1, "Writing file", true, true);
                        RhinoApp.Wait();

                        string extension = "";
                        if (_DataFormat == 0)
                            extension = ".tsv";
                        if (_DataFormat == 1)
                            extension = ".csv";
                        if (_DataFormat == 2)
                            extension = ".ssv";
                        if (_DataFormat == 3)
                            extension = ".geojson";


                        // The extension always follows the chosen format, so for example a picked
                        // "out.txt" with csv selected is written as "out.csv" in the same folder.
                        // Only _FileName changes and _Path keeps the name as picked.
                        _FileName = System.IO.Path.GetFileNameWithoutExtension(_Path) + extension;



                        // The file is created or overwritten in the directory of the picked path.
                        File.WriteAllText(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_Path), _FileName), content);

                        RhinoApp.WriteLine("{0:0} rows were exported to {1}", objRefs.Length, _Path);
                        if (progressBar == 1) StatusBar.UpdateProgressMeter(1, true);
                        RhinoApp.Wait();
                        if (progressBar == 1) StatusBar.HideProgressMeter();
                    }

                    License.Tick("IO.ExportData");
                    return Rhino.Commands.Result.Success;
                }

            }
    }
    }
}
