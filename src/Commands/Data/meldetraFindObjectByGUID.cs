/*
 * Selects document objects by GUID text. An input that parses as a whole Guid selects that one
 * object. Any other text is matched as a fragment against every object's Id, and all matches are
 * printed and selected. The OnlyStart toggle chooses between prefix matching and matching
 * anywhere; like the last input, it is static and keeps its value between runs in the session.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANMEREN.Commands.Data
{
    [System.Runtime.InteropServices.Guid("41065e46-66bc-4781-a988-3d8782394631")]
    public class meldetraFindObjectByGUID : Command
    {

        /// <summary>
        /// Static, so the last entered text stays stored after the command ends.
        /// </summary>
        static meldetraFindObjectByGUID _instance; static string GUID_raw = "";
        static bool OnlyStart = true;
        public meldetraFindObjectByGUID()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraFindObjectByGUID command.</summary>
        public static meldetraFindObjectByGUID Instance
        {
            get { return _instance; }
        }

        // You must implement the EnglishName property.
        public override string EnglishName
        {
            get { return "meldetraFindObjectByGUID"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            GetString getWin = new GetString();
            getWin.AcceptNothing(true);
            // The toggle starts from the stored OnlyStart value, so the prompt shows the previous
            // choice.
            OptionToggle ot = new OptionToggle(OnlyStart, "Off", "On");
            int tdix = getWin.AddOptionToggle("OnlyStart", ref ot);
            // Loops until text is typed: toggling the option prompts again, while Cancel or an
            // empty Enter ends the command with Success and leaves the selection unchanged.
            while (true)
            {
                GetResult rc = getWin.Get();
                if (rc == GetResult.String)
                {
                    GUID_raw = getWin.StringResult();
                    break;
                }
                if (rc == GetResult.Cancel)
                {
                    return Result.Success;
                }
                if (rc == GetResult.Option)
                {
                    int ix = getWin.OptionIndex();
                    if (ix == tdix)
                    {
                        OnlyStart = ot.CurrentValue;
                    }
                    continue;
                }
                if (rc == GetResult.Nothing)
                {
                    return Result.Success;
                }
            }
            Guid ret_id;
            // Guid.TryParse accepts complete forms with or without hyphens or braces; a fragment
            // like 41065e46 fails here and goes to the search branch.
            if (Guid.TryParse(GUID_raw, out ret_id))
            {
                // Clearing first leaves only the found object selected.
                doc.Objects.UnselectAll();
                try
                {
                    if (!doc.Objects.Select(ret_id))
                    {
                        RhinoApp.WriteLine("There is no object with GUID = {0} in this document", GUID_raw);
                    }
                }
                catch
                {
                    // A thrown exception gets the same message as a lookup that returns false.
                    RhinoApp.WriteLine("There is no object with GUID = {0} in this document", GUID_raw);
                }
            }
            else
            {
                // Guid.ToString() yields lowercase hexadecimal, so lowering the input lets ABC
                // match ids beginning abc.
                string guid_lower = GUID_raw.ToLower();
                // A set, so each matching Id is printed and selected once.
                HashSet<Guid> ret_lst = new HashSet<Guid>();
                foreach (RhinoObject ro in doc.Objects)
                {
                    if (OnlyStart)
                    {
                        // Every Id string is 36 characters, so a longer input makes this true on
                        // the first object and stops the whole scan with nothing found.
                        if (ro.Id.ToString().Length < guid_lower.Length)
                        {
                            break;
                        }
                        // With input 41065e, an Id beginning 41065e46- has equal first six
                        // characters and is kept.
                        if (ro.Id.ToString().Substring(0, guid_lower.Length) == guid_lower)
                        {
                            ret_lst.Add(ro.Id);
                        }
                    }
                    else
                    {
                        if   (ro.Id.ToString().ToLower().Contains(guid_lower))
                        {
                            ret_lst.Add(ro.Id);
                        }
                    }

                }
                doc.Objects.UnselectAll();
                foreach (Guid g in ret_lst)
                {
                    RhinoApp.WriteLine(g.ToString());
                    doc.Objects.Select(g);
                }
            }
            return Result.Success;
        }

    }
}
