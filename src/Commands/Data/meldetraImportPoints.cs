/*
 * Imports points into the Rhino document from a delimited text file. A first prompt sets the
 * format, the file and the attribute and invalid-coordinate toggles. After the header row is read,
 * a second prompt maps columns to X, Y, Z and an optional layer. Data rows become point objects:
 * their other non-blank cells are stored as user strings, and when a layer column is chosen each
 * point is put on a layer named by that cell. The choices are kept in document settings and
 * restored by column name on the next run, but only when a run gets through both prompts and reads
 * the file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Commands;
using Rhino.Geometry;
using System.Linq;
using Rhino.DocObjects;
using Rhino.UI;    // Statusbar
using System.Runtime.InteropServices;

namespace LANMEREN.Commands.Data
{
    /// <summary>
    /// The fixed GUID identifies this command to Rhino, so it has to stay unique among the
    /// plug-in's commands.
    /// </summary>
    [System.Runtime.InteropServices.Guid("e4662465-6d85-4c90-82af-ae72bb83f841")]
    public class meldetraImportPoints : Command
    {
        /// <summary>
        /// Holds the object made by the constructor; Instance returns it and is null until one has
        /// been constructed.
        /// </summary>
        static meldetraImportPoints _instance;
        public meldetraImportPoints()
        {
            _instance = this;
        }

        public static meldetraImportPoints Instance
            => _instance;

        /// <summary>
        /// The name typed at the Rhino command line to run the command.
        /// </summary>
        public override string EnglishName => "meldetraImportPoints";

        /// <summary>
        /// Runs in four stages: option prompt, header parsing, column prompt and row import. The
        /// settings are written back only after all four finish, so any early return leaves the
        /// stored choices as they were.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Each choice is read under the same key that is written at the end of the command, so
            // a finished run's choices become the next run's starting values.
            int DataFormat = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ImportPoints_DataFormat", 0);
            string Path = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ImportPoints_Path", "");
            // A column index of -1 means no stored column; stored indices are checked against the
            // new header further down and resolved by the names stored below.
            int XIndex = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ImportPoints_XIndex", -1);
            int YIndex = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ImportPoints_YIndex", -1);
            int ZIndex = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ImportPoints_ZIndex", -1);
            int LayerIndex = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ImportPoints_LayerIndex", -1);
            string XName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ImportPoints_XName", "");
            string YName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ImportPoints_YName", "");
            string ZName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ImportPoints_ZName", "");
            string LayerName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ImportPoints_LayerName", "");
            // Attributes decides whether non-coordinate cells become user strings. FixCoordinates
            // decides whether a row with an unparsable coordinate is kept (true) or dropped
            // (false).
            bool Attributes = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ImportPoints_Attribures", true);
            bool IncludeWeight = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ImportPoints_IncludeWeights", true);
            bool FixCoordinates = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ImportPoints_FixCoordinates", true);


            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // The first prompt loops until Enter or a typed string; each option click only updates
            // a local variable, and then the prompt is shown again.
            GetString getter = new GetString();
            getter.SetCommandPrompt("Load data from file (Press Enter to load)");
            getter.AcceptNothing(true);
            // The format list offers a single entry, so picking it yields index 0, the
            // tab-separated format.
            int _opt_DataFormat = getter.AddOptionList("Format", new string[] { "tsv" }, DataFormat);
            int _opt_File = getter.AddOption("File");
            Rhino.Input.Custom.OptionToggle _opt_Attribute = new Rhino.Input.Custom.OptionToggle(Attributes, "Off", "On");
            int _opt_Attributes = getter.AddOptionToggle("Attributes", ref _opt_Attribute);
            Rhino.Input.Custom.OptionToggle _opt_Weight = new Rhino.Input.Custom.OptionToggle(IncludeWeight, "Exclude", "Include");
            int _opt_IncludeWeight = getter.AddOptionToggle("Weight", ref _opt_Weight);
            // The toggle's false state is labelled Skip and its true state Zero, matching how
            // FixCoordinates is tested in the row loop.
            Rhino.Input.Custom.OptionToggle _opt_FixBadCoordinate = new Rhino.Input.Custom.OptionToggle(FixCoordinates, "Skip", "Zero");
            int _opt_BadCoordinate = getter.AddOptionToggle("InvalidCoordinate", ref _opt_FixBadCoordinate);
            while (true)
            {
                var get_rc = getter.Get();
                // Cancelling returns before any setting is saved, so the stored choices stay
                // unchanged.
                if (get_rc == Rhino.Input.GetResult.Cancel)
                {
                    return Result.Success;
                }
                else if (get_rc == GetResult.Option)
                {
                    int index = getter.OptionIndex();
                    if (index == _opt_DataFormat)
                        DataFormat = getter.Option().CurrentListOptionIndex;

                    // The dialog's filter follows the current format index; closing the dialog
                    // without a file ends the whole command with Cancel, not just the dialog.
                    if (index == _opt_File)
                    {
                        Eto.Forms.Window window = Rhino.UI.RhinoEtoApp.MainWindow;
                        Eto.Forms.FileDialog dialog = new Eto.Forms.OpenFileDialog();
                        if (DataFormat == 0)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("TSV file", ".tsv"));
                        if (DataFormat == 1)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("CSV file", ".csv"));
                        if (DataFormat == 2)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("GeoJSON file", ".geojson"));
                        if (dialog.ShowDialog(window) == Eto.Forms.DialogResult.Ok)
                        {
                            // Only the path is kept here; the file is read after the prompt ends,
                            // so choosing a file again simply replaces the earlier choice.
                            Path = dialog.FileName;
                            RhinoApp.WriteLine(Path);
                        }
                        else return Result.Cancel;
                    }
                    if (index == _opt_Attributes)
                        Attributes = _opt_Attribute.CurrentValue;

                    if (index == _opt_BadCoordinate)
                        FixCoordinates = _opt_FixBadCoordinate.CurrentValue;
                }
                else if (get_rc == GetResult.String)
                {
                    // A typed string is not used as a path; like Enter, it only ends the prompt.
                    break;
                }
                else if (get_rc == GetResult.Nothing)
                {
                    break;
                }
            }

            // Path is empty when no file was chosen in this run and none was saved by an earlier
            // one.
            if (Path.Length == 0)
            {
                RhinoApp.WriteLine("There is no file to import");
                return Result.Success;
            }

            // A null result from ReadText ends the command without any message here.
            string s = LANMEREN.Core.Utilities.IO.ReadText(Path);
            if (s == null) return Result.Success;

            // Only formats 0 and 1 are imported below: tab for 0, comma for 1.
            char splitter = '\t';
            Dictionary<Guid, Dictionary<string, string>> map = new Dictionary<Guid, Dictionary<string, string>>();
            int ill_formed_weight_name_count = 0;
            if (DataFormat == 0 || DataFormat == 1)
            {
                if (DataFormat == 0)
                    splitter = '\t';
                if (DataFormat == 1)
                    splitter = ',';
                // Rows are split on '\n'. A file ending with a newline therefore yields a final
                // empty row, which the field-count check below skips whenever the header has more
                // than one column.
                string[] lines = s.Split(new char[] { '\n' });
                if (lines.Length == 0)
                    return Result.Success;

                string[] titles;
                double x, y, z;
                Point3d pt;
                List<string> titleOptions = new List<string>();

                // The header row supplies the column names; titles is reused later for each data
                // row's cells.
                titles = lines[0].Split(new char[] { splitter });
                string name, lastname = "";
                int g = 0, m = 0;
                // g counts every header cell and m counts the names kept. A cell that strips to
                // empty keeps its column under a placeholder name, so option indices stay column
                // indices.
                for (int i = 0; i < titles.Length; i++)
                {
                    g++;
                    name = titles[i];
                    // If a name begins with '_', every underscore in it is removed, not only the
                    // leading ones: '__GUID' becomes 'GUID' and '_a_b' becomes 'ab'. The loop then
                    // checks again and stops at a non-underscore first character or an empty name.
                    while (true)
                    {
                        if (name.Length == 0)
                        {
                            break;
                        }
                        if (name.Substring(0, 1) == "_")
                        {
                            name = name.Replace("_", "");
                        }
                        else break;
                    }


                    // TryWeightName supplies the converted name. A rejected name is replaced by C
                    // plus a six-digit counter, so the first rejected column becomes C000001 and
                    // the second C000002. Either way exactly one entry is added, keeping
                    // titleOptions[i] aligned with column i.
                    if (LANMEREN.Core.Utilities.IO.TryWeightName(name, out lastname))
                    {
                        titleOptions.Add(lastname);
                        m++;
                    }
                    else
                    {
                        ill_formed_weight_name_count++;
                        lastname = "C" + ill_formed_weight_name_count.ToString().PadLeft(6, '0');
                        titleOptions.Add(lastname);
                        m++;
                    }

                    // Reports each column whose kept name differs from its header text after the
                    // underscores were stripped.
                    if (lastname != name)
                    {
                        RhinoApp.WriteLine("Name {0} is converted to {1}.",
                            name,
                            lastname);
                    }

                }

                if (m != g)
                {
                    RhinoApp.WriteLine("There is an error on loading table head.");
                    RhinoApp.WriteLine("Pleas make sure you only use valid names.");
                }
                // None sits at index g, one past the last column, and marks an axis or the layer
                // as not taken from the file.
                titleOptions.Add("None");

                // A new GetString replaces the first prompt, so the first prompt's options no
                // longer appear.
                getter = new GetString();
                getter.SetCommandPrompt("Load data from file (Press Enter to load)");
                getter.AcceptNothing(true);
                // Stored indices are first bounded by this file's option count. An index still in
                // range is then replaced by the position of the stored column name, so columns are
                // matched by name, not by position. For converted names [id, east, north, None]
                // and a stored X of 2 named east, XIndex becomes 1; if east is absent, IndexOf
                // gives -1.
                if (XIndex >= titleOptions.Count)
                    XIndex = -1;
                if (YIndex >= titleOptions.Count)
                    YIndex = -1;
                if (ZIndex >= titleOptions.Count)
                    ZIndex = -1;
                if (LayerIndex >= titleOptions.Count)
                    LayerIndex = -1;
                if (XIndex > -1)
                    XIndex = titleOptions.IndexOf(XName);
                if (YIndex > -1)
                    YIndex = titleOptions.IndexOf(YName);
                if (ZIndex > -1)
                    ZIndex = titleOptions.IndexOf(ZName);
                if (LayerIndex > -1)
                    LayerIndex = titleOptions.IndexOf(LayerName);

                // Any index still at -1 falls back to the None entry, so every list starts on a
                // valid item.
                if (XIndex == -1)
                    XIndex = titleOptions.IndexOf("None");
                if (YIndex == -1)
                    YIndex = titleOptions.IndexOf("None");
                if (ZIndex == -1)
                    ZIndex = titleOptions.IndexOf("None");
                if (LayerIndex == -1)
                    LayerIndex = titleOptions.IndexOf("None");
                // All four lists show the same names and return an index into titleOptions, which
                // for a real column equals that column's position in each row.
                int _opt_Xind = getter.AddOptionList("X", titleOptions.ToArray(), XIndex);
                int _opt_Yind = getter.AddOptionList("Y", titleOptions.ToArray(), YIndex);
                int _opt_Zind = getter.AddOptionList("Z", titleOptions.ToArray(), ZIndex);
                int _opt_Layer = getter.AddOptionList("Layer", titleOptions.ToArray(), LayerIndex);
                while (true)
                {
                    var get_rc = getter.Get();
                    // Cancelling here also leaves the stored settings untouched, even though the
                    // file has already been read.
                    if (get_rc == Rhino.Input.GetResult.Cancel)
                    {
                        return Result.Success;
                    }
                    else if (get_rc == GetResult.Option)
                    {
                        int index = getter.OptionIndex();
                        if (index == _opt_Xind)
                            XIndex = getter.Option().CurrentListOptionIndex;
                        if (index == _opt_Yind)
                            YIndex = getter.Option().CurrentListOptionIndex;
                        if (index == _opt_Zind)
                            ZIndex = getter.Option().CurrentListOptionIndex;
                        if (index == _opt_Layer)
                            LayerIndex = getter.Option().CurrentListOptionIndex;
                    }
                    else if (get_rc == GetResult.String)
                    {
                        break;
                    }
                    else if (get_rc == GetResult.Nothing)
                    {
                        break;
                    }
                }
                // The chosen names are kept for the next run's name matching and for the None
                // checks below.
                XName = titleOptions[XIndex];
                YName = titleOptions[YIndex];
                ZName = titleOptions[ZIndex];
                LayerName = titleOptions[LayerIndex];

                // The same layer name is passed as the last argument of every per-row layer call
                // further down.
                if (LayerName != "None")
                    LANMEREN.Core.Utilities.RhinoInterface.Layer(doc, "MELDETRA_Point_Import");


                // The meter's range is the row count including the header; it is updated and
                // hidden only when ShowProgressMeter returned 1.
                int sp_id = StatusBar.ShowProgressMeter(0, lines.Length, "Import", true, true);

                // Row 0 is the header, so data starts at row 1, and i is the row number shown in
                // messages.
                for (int i = 1; i < lines.Length; i++)
                {
                    titles = lines[i].Split(new char[] { splitter });
                    // A row is imported only if its field count equals the header's cell count g.
                    // For example, a trailing empty row has one field and is skipped when g is
                    // more than 1.
                    if (titles.Length != g)
                    {
                        RhinoApp.WriteLine("At row [{0}] field count is {1}, which is different from header row field count {2}.\nRow [{0}] will be skipped",
                            i, titles.Length, titleOptions.Count);
                        continue;
                    }
                    
                    // An axis set to None stays 0. When a chosen cell fails TryWeightValue, the
                    // row is dropped if FixCoordinates is false; otherwise it is kept with
                    // whatever value TryWeightValue left in the out variable.
                    x = 0;
                    if (XName != "None")
                        if (!LANMEREN.Core.Utilities.IO.TryWeightValue(titles[XIndex], out x) && !FixCoordinates)
                            continue;
                    y = 0;
                    if (YName != "None")
                        if (!LANMEREN.Core.Utilities.IO.TryWeightValue(titles[YIndex], out y) && !FixCoordinates)
                            continue;
                    z = 0;
                    if (ZName != "None")
                        if (!LANMEREN.Core.Utilities.IO.TryWeightValue(titles[ZIndex], out z) && !FixCoordinates)
                            continue;


                    // Every point is named Point and put on the current layer first; a chosen
                    // layer column moves it afterwards.
                    ObjectAttributes attribute = new ObjectAttributes();
                    attribute.Name = "Point";
                    attribute.LayerIndex = doc.Layers.CurrentLayerIndex;
                    if (Attributes)
                    {
                        // The X, Y and Z cells and blank cells are left out, but the layer cell is
                        // not, so it is also stored as a user string. Keys are the converted
                        // header names, and values are trimmed.
                        for (int j = 0; j < titles.Length; j++)
                        {
                            if (j == YIndex)
                                continue;
                            if (j == XIndex)
                                continue;
                            if (j == ZIndex)
                                continue;
                            if (titles[j].Trim().Length == 0)
                                continue;
                            if (j >= titleOptions.Count - 1)
                                continue;

                            attribute.SetUserString(titleOptions[j], titles[j].Trim());
                        }
                    }
                    pt = new Point3d(x, y, z);
                    // The point has to be added before its layer can change, because ObjectLayer
                    // works on the new object's id.
                    Guid id = doc.Objects.AddPoint(pt, attribute);
                    if (LayerName != "None")
                    {
                        // The row's layer cell names the layer, and the index this call returns is
                        // passed to ObjectLayer for the new point.
                        var layer_index = LANMEREN.Core.Utilities.RhinoInterface.Layer(doc, titles[LayerIndex], "MELDETRA_Point_Import");
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectLayer(doc, id, layer_index, false);
                    }

                    if (sp_id == 1)
                        StatusBar.UpdateProgressMeter(i, true);
                }
                if (sp_id == 1)
                    StatusBar.HideProgressMeter();
            }

            // Reached only when no earlier return fired, so choices persist only for runs that
            // passed both prompts and read the file.
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ImportPoints_DataFormat", DataFormat);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ImportPoints_Path", Path);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ImportPoints_XIndex", XIndex);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ImportPoints_YIndex", YIndex);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ImportPoints_ZIndex", ZIndex);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ImportPoints_LayerIndex", LayerIndex);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ImportPoints_XName", XName);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ImportPoints_YName", YName);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ImportPoints_ZName", ZName);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ImportPoints_LayerName", LayerName);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ImportPoints_Attribures", Attributes);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ImportPoints_IncludeWeights", IncludeWeight);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ImportPoints_FixCoordinates", FixCoordinates);

            License.Tick("IO.ImportPoints");
            return Result.Success;
        }
    }
}
