/*
 * Rhino plug-in class whose constructor stores the object Rhino creates in the static Instance
 * property.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;
using Rhino.UI;
using MELDETRA.Core;

namespace MELDETRA
{
    public class MELDETRA : PlugIn
    {
        public MELDETRA()
        {
            Instance = this;
        }
        public static MELDETRA Instance { get; private set; }
    }
}
