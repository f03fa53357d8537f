 /*
  * Imports geometry from a GeoJSON file into the current layer. It first runs an option prompt
  * where the user can pick a file and set the Attributes and Flat toggles. The last path and both
  * toggles are read from and written back to document settings, so a new run starts from the
  * previous choices. When the prompt ends, the file text is handed to GeoJson.Parse together with
  * the current layer index and the two flags, and a license tick is recorded afterwards.
  */
 using System;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Eto.Forms;
using Rhino.Input;
using System.IO;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Data
{
    /// <summary>
    /// meldetraImportGeometry command.
    /// </summary>
    public class meldetraImportGeometry : Rhino.Commands.Command
    {
        private static meldetraImportGeometry _instance;
        public meldetraImportGeometry()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraImportGeometry command.</summary>
        public static meldetraImportGeometry Instance => _instance; 

        public override string EnglishName => "meldetraImportGeometry"; 

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The path defaults to an empty string, and both toggles default to On.
            string lPath = Settings.GetString(doc, "MELDETRA.ImportGeometry_Path", "");
            bool lLoadAttributes = Settings.GetBool(doc, "MELDETRA.ImportGeometry_Attribures", true);
            bool lFlatten = Settings.GetBool(doc, "MELDETRA.ImportGeometry_Flat", true);

            doc.Views.Redraw();

            #region User input

            // The prompt accepts an empty answer, so pressing Enter finishes input with whatever
            // path is already known.
            GetString gWeightName = new GetString();
            gWeightName.SetCommandPrompt("Load data from file (Press Enter to load)");
            gWeightName.AcceptNothing(true);

            int iFile = gWeightName.AddOption("File");
            OptionToggle oLoadAttributes = new OptionToggle(lLoadAttributes, "Off", "On");
            int iLoadAttributes = gWeightName.AddOptionToggle("Attributes", ref oLoadAttributes);

            OptionToggle oFlatten = new OptionToggle(lFlatten, "Off", "On");
            int iFlaten = gWeightName.AddOptionToggle("Flat", ref oFlatten);

            // The loop repeats until the user presses Enter, types any text or cancels. Choosing
            // an option always goes back to the prompt.
            for (;;)
            {
                GetResult res = gWeightName.Get();
                // Escape at the prompt ends the command as Success without saving any settings.
                if (res == GetResult.Cancel) return Result.Success;
                else if (res == GetResult.Option)
                {
                    var lIndex = gWeightName.OptionIndex();
                    if (lIndex == iFile)
                    {
                        var parentWindow = Rhino.UI.RhinoEtoApp.MainWindow;
                        var openFileDialog = new OpenFileDialog();
                        openFileDialog.Filters.Add(new FileFilter("Text Files", ".geojson"));
                        openFileDialog.Title = "Open GeoJSON file";
                        // Closing the file dialog without a file ends the whole command as Cancel,
                        // rather than returning to the prompt.
                        if (openFileDialog.ShowDialog(parentWindow) == DialogResult.Ok)
                        {
                            RhinoApp.WriteLine(openFileDialog.FileName);
                            lPath = openFileDialog.FileName;
                        }
                        else return Result.Cancel;
                    }
                    // A toggle change takes effect in the local flag at once, and is saved only
                    // once the loop ends.
                    if (lIndex == iLoadAttributes) lLoadAttributes = oLoadAttributes.CurrentValue;
                    if (lIndex == iFlaten) lFlatten = oFlatten.CurrentValue;
                    continue;
                }
                else if (res == GetResult.Nothing)
                {
                    // Enter accepts the current path and flags.
                    break;
                }
                else if (res == GetResult.String)
                {
                    // Typed text also ends the prompt, but it is not used as the path; only a file
                    // picked in the dialog changes lPath.
                    break;
                }
            }
            // The chosen path is stored, so a later run reads it when no file is chosen.
            Settings.SetString(doc, "MELDETRA.ImportGeometry_Path", lPath);
            // The toggles are saved before the empty-path check, so they persist even when nothing
            // is imported.
            Settings.SetBool(doc, "MELDETRA.ImportGeometry_Attribures", lLoadAttributes);
            Settings.SetBool(doc, "MELDETRA.ImportGeometry_Flat", lFlatten);


            // Only an empty path stops the import here. A stored path is read as it stands.
            if (lPath.Length == 0) { RhinoApp.WriteLine("There is no file to import"); return Rhino.Commands.Result.Success; }

            #endregion User input

            // The whole file is read into memory as one string.
            string cADGEOJson = File.ReadAllText(lPath);
            // The attributes toggle is inverted into this flag: with Attributes Off, true is
            // passed to the parser, and with Attributes On, false is passed.
            bool Expoded = !lLoadAttributes;
            GeoJson.Parse(cADGEOJson, doc, doc.Layers.CurrentLayerIndex, Expoded, lFlatten);
            License.Tick("IO.ImportGeometry");

            return Result.Success;
        }
    }
}
