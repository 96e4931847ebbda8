using System;
using UnityEngine;
using quaviNix;

namespace ElriTec
{
    /// <summary>
    /// Macro definition.
    /// </summary>
    [Serializable]
    public sealed class WTMacroDefinition
    {
        public string id;
        public string name;
        public string body;

        /// <summary>Manual icon choice from the WTMacroIconCatalog (optional).</summary>
        public string iconId;
    }

    /// <summary>
    /// Save wrapper for the macro list; version lets older saves be told apart when loading.
    /// </summary>
    [Serializable]
    internal sealed class WTMacroSave
    {
        public int version = 1;
        public WTMacroDefinition[] macros;
    }
}
