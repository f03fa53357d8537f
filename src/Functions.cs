/*
 * License has only empty methods, and HasLicense returns true on every call; NetworkAnalyst keeps
 * one shared Network and one Events object in public static fields.
 */
namespace LANMEREN
{
    static class License
    {
        public static void Ping() { }
        public static void Ping3() { }
        public static void PingShort() { }
        public static void CheckLong() { }
        public static void Ping2() { }
        public static void UpdateLicence() { }

        public static void Tick(string flag = "")
        {
        }

        public static bool HasLicense()
        {
            return true;
        }
    }

    public static class NetworkAnalyst
    {

        /// <summary>
        /// Static and writable, so every caller reads and can replace the same object.
        /// </summary>
        public static Network net = new Network();
        public static LANMEREN.Core.Events e = new Core.Events();

    }
}
