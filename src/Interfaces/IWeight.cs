/*
 * Contract for objects holding named numeric weights and named boolean flags, plus an active
 * weight and its name. It has methods to parse, query, set, save, remove and clear entries; most
 * setters and removers take a save argument.
 */
using System.Collections.Generic;

namespace LANMEREN.Interfaces
{
    interface IWeight
    {
        #region Active_configuration
        double ActiveWeight { get; set; }
        string ActiveWeightName { get; set; }
        #endregion

        #region Weight_handler
        bool ParseWeights(out List<string> weight_names);

        bool ParseWeight(string weight_name);

        bool HasWeight(string weight_name);

        /// <summary>
        /// The fallback defaults to 0 here and to true in Flag.
        /// </summary>
        double Weight(string weight_name, double default_weight = 0);

        void SetWeight(string weight_name, double weight, bool save = true);

        void AddWeight(string weight_name, double weight, bool save = true);

        bool SaveWeight(string weight_name);

        bool SaveWeights();

        bool RemoveWeight(string weight_name, bool save = true);

        void CleanWeights();

        Dictionary<string, double> Weights { get; }
        #endregion

        #region Flag_handler
        bool ParseFlags(out List<string> flag_names);

        bool ParseFlag(string flag_name);

        bool HasFlag(string flag_name);

        bool Flag(string flag_name, bool default_flag = true);

        void SetFlag(string flag_name, bool flag, bool save = true);

        bool SaveFlag(string flag_name);

        bool SaveFlags();

        /// <summary>
        /// Unlike RemoveWeight, whose save defaults to true, RemoveFlag defaults save to false.
        /// </summary>
        bool RemoveFlag(string flag_name, bool save = false);

        void CleanFlgas();

        Dictionary<string, bool> Flags { get; }
        #endregion
    }
}
