/*
 * Copies table cells from a tab- or comma-separated file into the user strings of existing
 * document objects, matching each row to an object by the GUID in its __GUID column. A single
 * prompt sets the format, the file, whether all or only selected objects are updated, and whether
 * existing values are overridden; these choices are saved to document settings as soon as the
 * prompt ends. The header decides which columns are written and under which key. Each row writes
 * its non-blank cells to a duplicate of the object's attributes, which replaces the originals when
 * anything changed. When a changed object is an access point of NetworkAnalyst.net, its weights
 * are registered in the network, and the active weight gradient is rebuilt once at the end if it
 * was touched.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;

namespace LANMEREN.Commands.Data
{
    /// <summary>
    /// The fixed GUID identifies this command to Rhino, so it has to stay unique among the
    /// plug-in's commands.
    /// </summary>
    [System.Runtime.InteropServices.Guid("45cb217b-1371-4c4b-b13b-ad698a721804")]
    public class meldetraMergeData : Command
    {
        static meldetraMergeData _instance;

        /// <summary>
        /// These statics are overwritten from the document settings at the start of every run, so
        /// their values only matter within one run.
        /// </summary>
        static int _DataFormat = 0;
        static string _Path = "";
        static string _FileName = "";
        static bool _Override = false;
        static bool _UpdateAll = true;

        /// <summary>
        /// One entry per header cell: Name is the user-string key written for that column, and
        /// Ignore marks columns whose cells are never written.
        /// </summary>
        public struct ColumnHead
        {
            public string Name;
            public bool Ignore;
        }

        public meldetraMergeData()
        {
            _instance = this;
        }

        public static meldetraMergeData Instance
            => _instance;

        public override string EnglishName => "meldetraMergeData";

        /// <summary>
        /// Stages in order: prompt, save the choices, read and check the file, classify the header,
        /// update each matched object, then refresh the network's active weight display if needed.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Rhino.DocObjects.ObjRef[] objRefs = new Rhino.DocObjects.ObjRef[0];
            _DataFormat = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.MergeData_DataFormat", 0);
            _Path = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.MergeData_Path", "");
            _FileName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.MergeData_FileName", "");
            _Override = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.MergeData_Override", false);
            _UpdateAll = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.MergeData_UpdateAll", true);

            GetString getter = new GetString();
            getter.SetCommandPrompt("Import table (Press Enter to Import)");
            getter.AcceptNothing(true);
            // tsv is index 0 and csv is index 1, matching the splitter choice below.
            int _opt_DataFormat = getter.AddOptionList("Format", new string[] { "tsv", "csv" }, _DataFormat);
            int _opt_File = getter.AddOption("File");
            // Update switches between changing only selected objects (false) and every object a
            // row names (true); Override decides whether existing user strings are replaced.
            Rhino.Input.Custom.OptionToggle _opt_all = new Rhino.Input.Custom.OptionToggle(_UpdateAll, "Selected", "All");
            int _opt_UpdateAll = getter.AddOptionToggle("Update", ref _opt_all);
            Rhino.Input.Custom.OptionToggle _opt_override = new Rhino.Input.Custom.OptionToggle(_Override, "Off", "On");
            int _opt_Override = getter.AddOptionToggle("Override", ref _opt_override);
            while (true)
            {
                var get_rc = getter.Get();
                // Cancelling returns before the choices below are saved.
                if (get_rc == Rhino.Input.GetResult.Cancel)
                {
                    return Result.Success;
                }
                else if (get_rc == GetResult.Option)
                {
                    int index = getter.OptionIndex();
                    if (index == _opt_DataFormat)
                        _DataFormat = getter.Option().CurrentListOptionIndex;
                    if (index == _opt_Override)
                        _Override = _opt_override.CurrentValue;

                    if (index == _opt_UpdateAll)
                        _UpdateAll = _opt_all.CurrentValue;

                    // The dialog's filter follows the current format; closing it without a file
                    // ends the command with Cancel.
                    if (index == _opt_File)
                    {
                        Eto.Forms.Window window = Rhino.UI.RhinoEtoApp.MainWindow;
                        Eto.Forms.FileDialog dialog = new Eto.Forms.OpenFileDialog();
                        if (_DataFormat == 0)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("TSV file", ".tsv"));
                        if (_DataFormat == 1)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("CSV file", ".csv"));
                        if (_DataFormat == 2)
                            dialog.Filters.Add(new Eto.Forms.FileFilter("GeoJSON file", ".geojson"));
                        if (dialog.ShowDialog(window) == Eto.Forms.DialogResult.Ok)
                        {
                            _Path = dialog.FileName;
                            RhinoApp.WriteLine(_Path);
                        }
                        else return Result.Cancel;
                    }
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
            // Choices are saved as soon as the prompt ends, before the file is checked, so they
            // persist even when reading fails below.
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.MergeData_DataFormat", _DataFormat);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.MergeData_Path", _Path);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.MergeData_FileName", _FileName);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.MergeData_Override", _Override);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.MergeData_UpdateAll", _UpdateAll);

            if (_Path.Length == 0)
            {
                RhinoApp.WriteLine("There is no file to import");
                return Result.Success;
            }

            // A null result from ReadText ends the command without any message.
            string s = LANMEREN.Core.Utilities.IO.ReadText(_Path);
            if (s == null) return Result.Success;

            char splitter = '\t';
            Dictionary<Guid, Dictionary<string, string>> map = new Dictionary<Guid, Dictionary<string, string>>();
            if (_DataFormat == 0 || _DataFormat == 1)
            {
                if (_DataFormat == 0)
                    splitter = '\t';
                if (_DataFormat == 1)
                    splitter = ',';

               // A false result from StringToGUIDMap stops the command before any object is
               // changed.
               if(!LANMEREN.Core.Utilities.IO.StringToGUIDMap(s,ref map, splitter))
                {
                    RhinoApp.WriteLine("File is not readable");
                    return Result.Success;
                }
                    

            }
            if (_DataFormat == 2)
            {
                RhinoApp.WriteLine("JSON format is not supported");
            }



            // The text is split on '\n' here, with the header as row 0.
            string[] lines = s.Split(new char[] { '\n' });
            if (lines.Length == 0)
            {
                RhinoApp.WriteLine("There is no data in this file");
                return Result.Success;
            }

            // Read the first line 
            // Trim off any training '\r', '\n' , '\t' or ' ' characters
            lines[0] = lines[0].TrimEnd('\r', '\n', '\t',' ');
            string[] columns = lines[0].Split(splitter);
            ColumnHead[] heads = new ColumnHead[columns.Length];

            int guid_col_id = -1;
            
            // Columns are classified in this order: __GUID first, since it also starts with '_'
            // and would otherwise land in the underscore branch and never be found; then empty
            // names, other underscore names, and finally names TryWeightName accepts or rejects.
            // If __GUID appears more than once, the last one wins.
            for (int i = 0; i < columns.Length; i++)
            {
                if(columns[i]== "__GUID")
                {
                    guid_col_id = i;
                    heads[i].Ignore = true;
                    heads[i].Name = columns[i];
                }
                else if (columns[i].Length == 0)
                {
                    heads[i].Ignore = true;
                    heads[i].Name = "";
                    RhinoApp.WriteLine("Columns without name are ignored");
                }
                else if (columns[i].Substring(0, 1) == "_")
                {
                    heads[i].Ignore = true;
                    heads[i].Name = columns[i];
                }
                else
                {
                    heads[i].Ignore = false;
                    
                    string name = columns[i], _name;
                    // Only an accepted column is written, and it is written under TryWeightName's
                    // converted name.
                    if (LANMEREN.Core.Utilities.IO.TryWeightName(name, out _name))
                    {
                        heads[i].Name = _name;
                    }
                    else
                    {
                        RhinoApp.WriteLine("Column {0} is ignored", name);
                        heads[i].Ignore = true;
                        heads[i].Name = "";
                    }
                    
                }
                    
            }

            // Without a GUID column no row can be matched, so the command stops here.
            if (guid_col_id == -1)
            {
                RhinoApp.WriteLine("Can not find GUID column. GUID column needs to be named __GUID");
                return Result.Success;
            }

            int rows_matched = 0;
            int rows_readed = 0;
            // Nets_RepaintWeight marks whether the current row changed any value;
            // Navs_RepaintWeight marks, across all rows, whether the network's active weight was
            // touched.
            bool Nets_RepaintWeight = false;
            bool Navs_RepaintWeight = false;

            HashSet<Guid> selectedGuids = new HashSet<Guid>();
            // In Selected mode the set of selected ids filters the rows. With nothing selected,
            // the warning is printed, but the loop still runs and skips every row.
            if(!_UpdateAll)
            {
                foreach (var rhobj in doc.Objects.GetSelectedObjects(false, false))
                {
                    selectedGuids.Add(rhobj.Id);
                }
                if(selectedGuids.Count==0)
                {
                    RhinoApp.WriteLine("There is no selected objects. Please select object before running command");
                }
            }


            for (int i = 1; i < lines.Length; i++)
            {
                // rows_readed counts every row after the header, including malformed, unmatched
                // and trailing empty rows.
                ++rows_readed;
                lines[i] = lines[i].TrimEnd('\r', '\n');
                columns = lines[i].Split(splitter);
                // Only the line ending is trimmed from rows, so empty cells at the end keep their
                // separators and the field count.
                if(columns.Length != heads.Length)
                {
                    RhinoApp.WriteLine("Columns do not match with first row!");
                    continue;
                }


                // Rows whose GUID cell does not parse are skipped without a message.
                if (Guid.TryParse(columns[guid_col_id],out Guid _id))
                {
                    if (!_UpdateAll)
                    {
                        if (!selectedGuids.Contains(_id))
                            continue;
                    }

                    Rhino.DocObjects.RhinoObject rhobj;
                    // A lookup that throws is treated like a missing object, and the row is
                    // skipped.
                    try
                    {
                        rhobj = doc.Objects.Find(_id);
                    }
                    catch
                    {
                        continue;
                    }

                    if(rhobj != null)
                    {
                        // Reset for each object, so only rows that wrote at least one value are
                        // saved and counted.
                        Nets_RepaintWeight = false;
                        // Values are set on a copy, which is written back to the object below.
                        var atts = rhobj.Attributes.Duplicate();
                        for (int j = 0; j < heads.Length; j++)
                        {
                            if (heads[j].Ignore)
                                continue;
                            // Blank cells never change anything, in either mode.
                            if (columns[j].Trim().Length == 0)
                                continue;
                            // With Override on, a cell replaces any existing value. A number
                            // accepted by TryWeightValue is stored as the parsed double's
                            // ToString() text rather than the cell text. 'true' in any letter case
                            // is stored as 'True'. 'false' in any case writes nothing and leaves
                            // an existing value in place. Any other text is stored exactly as it
                            // appears in the cell.
                            if (_Override)
                            {
                                double value = 0;
                                if (LANMEREN.Core.Utilities.IO.TryWeightValue(columns[j],out value))
                                {
                                    atts.SetUserString(heads[j].Name, value.ToString());
                                    Nets_RepaintWeight = true;
                                }
                                else
                                {
                                    if(columns[j].ToLower()== "true")
                                    {
                                        atts.SetUserString(heads[j].Name, true.ToString());
                                        Nets_RepaintWeight = true;
                                    }
                                    else if (columns[j].ToLower()== "false")
                                    {
                                        continue;
                                    }
                                    else
                                    {
                                        atts.SetUserString(heads[j].Name, columns[j].ToString());
                                        Nets_RepaintWeight = true;
                                    }
                                    
                                }
                                

                            } else
                            {
                                // With Override off, a value is written only if the object has no
                                // user string under that name yet, using the same conversion as
                                // above.
                                if (atts.GetUserString(heads[j].Name) == null)
                                {
                                    double value = 0;
                                    if (columns[j].Trim().Length == 0)
                                        continue;
                                    if (LANMEREN.Core.Utilities.IO.TryWeightValue(columns[j], out value))
                                    {
                                        atts.SetUserString(heads[j].Name, value.ToString());
                                        Nets_RepaintWeight = true;
                                    }
                                    else
                                    {
                                        if (columns[j].ToLower() == "true")
                                        {
                                            atts.SetUserString(heads[j].Name, true.ToString());
                                            Nets_RepaintWeight = true;
                                        }
                                        else if (columns[j].ToLower() == "false")
                                        {
                                            continue;
                                        }
                                        else
                                        {
                                            atts.SetUserString(heads[j].Name, columns[j].ToString());
                                            Nets_RepaintWeight = true;
                                        }
                                    }
                                        
                                }

                                    
                            }
                            
                        }
                        // ModifyAttributes runs once per row with all of that row's values; the
                        // final true argument makes the change quiet.
                        if (Nets_RepaintWeight)
                        {
                            doc.Objects.ModifyAttributes(_id, atts, true);
                            // For an object that is an access point of the network, ParseWeights
                            // supplies its weight names. Each name is registered and added to
                            // WeightPointMembers, whose set for a weight is created on first use.
                            if (NetworkAnalyst.net.AccessPoints.ContainsKey(_id))
                            {
                                if(NetworkAnalyst.net.AccessPoints[_id].ParseWeights(out List<string> weights))
                                {
                                    foreach(var w in weights)
                                    {
                                        NetworkAnalyst.net.AddWeightName(w);
                                        if (!NetworkAnalyst.net.WeightPointMembers.ContainsKey(w))
                                            NetworkAnalyst.net.WeightPointMembers[w] = new HashSet<Guid>();
                                        NetworkAnalyst.net.WeightPointMembers[w].Add(_id);
                                        // If any of these is the active weight, the display is
                                        // rebuilt once after all rows rather than once per row.
                                        if (w == NetworkAnalyst.net.ActiveWeightName)
                                            Navs_RepaintWeight = true;
                                    }
                                }
                            }
                            // rows_matched counts only rows that wrote at least one value, not
                            // every row whose GUID found an object.
                            ++rows_matched;
                        }
                    }
                }
            }
            // The gradient rebuild and redraw happen once, after every row has been processed.
            if (Navs_RepaintWeight)
            {
                NetworkAnalyst.net.BuildActiveWeightGradient(NetworkAnalyst.net.ActiveWeightName, true, true, true, false);
                doc.Views.Redraw();
            }
            
            RhinoApp.WriteLine("File had {0} rows. {1} rows were matched with objects.", rows_readed, rows_matched);
            License.Tick("IO.MergeData");
            return Result.Success;
        }
    }
}
