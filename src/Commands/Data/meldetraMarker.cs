/*
 * Places a text label at each selected point object. It keeps only point objects from the current
 * selection, asks once for the label text with a FontSize option, then adds one text object per
 * point. The text and font size are static, so the font size persists between runs; with no points
 * selected, the command returns Success without prompting.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace LANMEREN.Commands.Data
{
    [System.Runtime.InteropServices.Guid("4b0ef749-19a5-4fe4-9835-592965550996")]
    public class meldetraMarker : Command
    {
        static meldetraMarker _instance; private static double _FontSize = 12.0;
        static string _Text;
        public meldetraMarker()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraMarker command.</summary>
        public static meldetraMarker Instance
        {
            get { return _instance; }
        }

        // You must implement the EnglishName property.
        public override string EnglishName
        {
            get { return "meldetraMarker"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            List<RhinoObject> rh_textns = new List<RhinoObject>();
            List<Guid> rh_textns_guids  = new List<Guid>();
            // Lights and grips are left out of the returned objects.
            IEnumerable<RhinoObject> objs = doc.Objects.GetSelectedObjects(false, false);
            foreach(RhinoObject r_item in objs)
            {
                if (r_item.ObjectType == ObjectType.Point) 
                {
                    rh_textns.Add(r_item);
                    rh_textns_guids.Add(r_item.Id);
                }
            }
            if (rh_textns.Count > 0)
            {
            
                GetString getWin = new GetString();
                getWin.AcceptNothing(true);
                // The option has a lower limit of 1, so the prompt refuses smaller font sizes.
                OptionDouble od = new OptionDouble(_FontSize, true,1);
                int admixpref = getWin.AddOptionDouble("FontSize", ref od);
                // Changing FontSize stores the value and prompts again; only typed text leaves the
                // loop, while Cancel or an empty Enter stops without adding labels.
                while (true)
                {
                    GetResult rc = getWin.Get();
                    if (rc == GetResult.String)
                    {
                        _Text = getWin.StringResult();
                        break;
                    }
                    if (rc == GetResult.Cancel)
                        return Result.Success;

                    if (rc == GetResult.Nothing)
                        return Result.Success;
                    if (rc == GetResult.Option)
                    {
                        int ix = getWin.OptionIndex();
                        if (ix == admixpref)
                        {
                            _FontSize = od.CurrentValue;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                        continue;
                }

                
                // World Z normal, so each label lies in a plane parallel to XY through its point.
                Vector3d ddir = new Vector3d(0, 0, 1);
                foreach (Guid gg in rh_textns_guids)
                {
                    // The point is looked up again by Id to read its location.
                    ObjRef ro = new ObjRef(gg);
                    
                    Plane p = new Plane(ro.Point().Location, ddir);
                    // Every label uses the same text and height, in Arial, neither bold nor
                    // italic.
                    doc.Objects.AddText(_Text, p, _FontSize, "Arial", false, false);
                }
                
            }
            return Result.Success;
        }
    }
}
