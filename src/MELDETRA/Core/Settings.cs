using System.Data;
using Rhino;
using Rhino.Geometry;
using System.Linq;

namespace MELDETRA.Core
{
    /// <summary>
    /// Thin wrappers over the document's string table. Every value is kept as text under its key,
    /// so settings travel with the file.
    /// </summary>
    static class Settings
    {
        // !=============================================
        //! Retrieves the persistent string for the specified key. (Persistent)
        public static string GetString(RhinoDoc doc, string key)
        {
            // A missing key yields an empty string, never null.
            string val = "";
            string tempVal = doc.Strings.GetValue(key);
            if (tempVal != null)
            {
                val = tempVal;
            }
            return val;
        }
        
        // !=============================================
        //! Retrieves the persistent string for the specified key. (Persistent)
        public static string GetString(RhinoDoc doc, string key, string defaultval = "")
        {
            // A missing key yields defaultval; a stored empty string is returned as it is.
            string val = defaultval;
            string tempVal = doc.Strings.GetValue(key);
            if (tempVal != null)
            {
                val = tempVal;
            }
            return val;
        }

        // !=============================================
        //! Gets the 'true'/'false' value from file
        public static bool GetBool(RhinoDoc doc, string key, bool defaultval = false)
        {
            // A missing key yields defaultval.
            bool val = defaultval;
            string tempVal = doc.Strings.GetValue(key);
            if (tempVal != null)
            {
                if (bool.TryParse(tempVal, out val))
                {
                    return val;
                }
            }
            return val;
        }
        
        // !=============================================
        //! Gets the integer value from file
        public static int GetInteger(RhinoDoc doc, string key, int defaultval = 0)
        {
            int val = defaultval;
            string tempVal = doc.Strings.GetValue(key);
            if (tempVal != null)
            {
                if (int.TryParse(tempVal, out val))
                {
                    return val;
                }
            }
            return val;
        }
        
        // !=============================================
        //! Retrieves the double for the specified key
        public static double GetDouble(RhinoDoc doc, string key, double defaultval = 0.0)
        {
            double val = defaultval;
            string tempVal = doc.Strings.GetValue(key);
            if (tempVal != null)
            {
                // Read as written by SetDouble; a value saved in the machine's own format is read
                // that way.
                if (double.TryParse(tempVal, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out val) || double.TryParse(tempVal, out val))
                {
                    return val;
                }
            }
            return val;
        }

        // !=============================================
        //! Sets the integer value in file
        public static void SetInteger(RhinoDoc doc, string key, int value)
        {
            // Written with ToString so GetInteger can read it back; e.g. -3 is stored as "-3".
            doc.Strings.SetString(key, value.ToString());
        }
        
        // !=============================================
        //! Sets the double value in file
        public static void SetDouble(RhinoDoc doc, string key, double value)
        {
            // Written the same on every machine, e.g. 1.5 and never 1,5.
            doc.Strings.SetString(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
            
        // !=============================================
        //! Sets the bool value in file
        public static void SetBool(RhinoDoc doc, string key, bool value)
        {
            // bool.ToString writes "True" or "False", which GetBool reads back because
            // bool.TryParse ignores case.
            doc.Strings.SetString(key, value.ToString());
        }
        
        // !=============================================
        //! Sets the string value in file
        public static void SetString(RhinoDoc doc, string key, string value)
        {
            // An existing entry under the same key is replaced.
            doc.Strings.SetString(key, value);
        }
    }
}
