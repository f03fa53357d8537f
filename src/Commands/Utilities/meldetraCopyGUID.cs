/*
 * Prompts for any number of document objects, joins their object IDs into one comma-separated
 * string, puts that string on the clipboard through Eto and confirms in the command line. The
 * constructor keeps the latest instance in a static field, and Instance returns it.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System.Runtime.InteropServices;

namespace LANMEREN.Commands.Utilities
{
    [Guid("dfc98ed1-c07d-4abd-915c-e13a863904b3")]
    public class meldetraCopyGUID : Command
    {
        private static int dataFormat = 0;
        private static string path = "";
        private static string fileName = "";
        private static int exportType = 0;

        private static meldetraCopyGUID _instance;
        public meldetraCopyGUID()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraCopyGUID command.</summary>
        public static meldetraCopyGUID Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraCopyGUID"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetString gGetString = new GetString();
            doc.Views.Redraw();

            ObjRef[] objs = new ObjRef[0];
            System.Collections.Generic.List<RhinoObject> obs = new System.Collections.Generic.List<RhinoObject>();
            Result res = RhinoGet.GetMultipleObjects("Select object", true, ObjectType.AnyObject, out objs);
            // Only a null array ends the command early. With one object the text is just its ID.
            // With three it reads "a, b, c", because no separator follows the last ID.
            if (objs == null)
            {
                return Result.Success;
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < objs.Length; i++)
            {
                sb.Append(objs[i].ObjectId.ToString());
                if (i != objs.Length - 1)
                {
                    sb.Append(", ");
                }
            }
            // The new text replaces whatever was on the clipboard.
            Eto.Forms.Clipboard _Clipboard = new Eto.Forms.Clipboard();
            _Clipboard.Text = sb.ToString();
            RhinoApp.WriteLine("List of object GUIDs are in clipboard");

            return Result.Success;
        }
    }
}
