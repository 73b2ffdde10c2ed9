/*
 * Holds a schema number, a 0–100 worthiness range and the BepInEx config file.
 */
using UnityEngine;
using BepInEx.Configuration;

namespace ValheimMjolnir.Configuration
{
    public sealed partial class MjolnirConfig
    {
        public const int CurrentSchema = 91;
        public const float MinimumWorthiness = 0.00f;
        public const float MaximumWorthiness = 100.00f;
        
        /// <summary>
        /// Readonly, so it can be assigned only during construction.
        /// </summary>
        private readonly ConfigFile configFile;
    }
}
