using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ElriTec.WorldBuilder;
#if UNITY_EDITOR

using Den.Tools.Matrices;
using MapMagic.Nodes;
using MapMagic.Nodes.GUI;
using MapMagic.Products;
using Debug = UnityEngine.Debug;
#if MM_MAPMAGIC3
using MapMagic.Core;
#else
using MapMagic.Terrains;
#endif
#endif

namespace ElriTec.WorldBuilder
{
    public static class WTWorldBuilderInputGate
    {
        public static bool BuilderActive { get; private set; }
        public static bool BrowserOpen { get; private set; }
        public static bool SearchFocused { get; private set; }
        public static bool SuppressHotkeys => BuilderActive;
        public static bool AllowMovement => BuilderActive && !BrowserOpen && !SearchFocused;
        public static bool BlockWorldClicks => BuilderActive;

        public static void Publish(bool builderActive, bool browserOpen, bool searchFocused)
        {
            BuilderActive = builderActive;
            BrowserOpen = browserOpen;
            SearchFocused = searchFocused;
        }

        public static void Clear()
        {
            BuilderActive = false;
            BrowserOpen = false;
            SearchFocused = false;
        }
    }
}

#if UNITY_EDITOR

namespace MapMagic.Nodes.MatrixGenerators
{
    #region RTP 2.0

    /// <summary>
    /// MapMagic texture output node for RTP terrains.
    /// </summary>
    [Serializable]
    [GeneratorMenu(menu = "Map/Output", name = "RTP", section = 2, drawButtons = false, colorType = typeof(MatrixWorld), iconName = "GeneratorIcons/TexturesOut", helpLink = "https://gitlab.com/denispahunov/mapmagic/wikis/output_generators/Textures")]
    public class RTPOutput200 : BaseTexturesOutput<RTPOutput200.RTPLayer>
    {
        public static FinalizeAction finalizeAction = new FinalizeAction(Finalize);
        public override FinalizeAction FinalizeAction => finalizeAction;

        public class RTPLayer : BaseTextureLayer { }

        public override void Generate(TileData data, StopToken stop)
        {
            MatrixWorld[] inputs = BaseGenerate(data, stop);
            if (stop != null && stop.stop) return;

            if (enabled)
            {
                for (int i = 0; i < layers.Length; i++)
                    data.StoreOutput(layers[i], typeof(RTPOutput200), layers[i], inputs[i]);

                data.MarkFinalize(new FinalizeAction(Finalize), stop);
            }
            else data.RemoveFinalize(finalizeAction);
        }

        public static void Finalize(TileData data, StopToken stop)
        {
            if (data.OutputsCount(typeof(RTPOutput200), true) == 0)
            {
                if (stop != null && stop.stop) return;
                data.MarkApply(CustomShaderOutput200.ApplyData.Empty);
                return;
            }

            Color[][] texturesColors = null;
            if (stop != null && stop.stop) return;

            var apply = new CustomShaderOutput200.ApplyData
            {
                textureColors = texturesColors,
                textureFormat = TextureFormat.RGBA32,
                textureBaseMapDistance = 10000000,
                textureNames = new string[texturesColors != null ? texturesColors.Length : 0]
            };

            for (int i = 0; i < apply.textureNames.Length; i++)
                apply.textureNames[i] = "_Control" + (i + 1);

            Graph.OnOutputFinalized?.Invoke(typeof(RTPOutput200), data, apply, stop);
            data.MarkApply(apply);
        }

        public override void ClearApplied(TileData data, Terrain terrain) { }
    }
    #endregion
}
#endif
