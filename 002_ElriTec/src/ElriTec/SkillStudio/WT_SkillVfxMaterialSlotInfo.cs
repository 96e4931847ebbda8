/*
 * Serializable plain data for one material slot, identified by material index and renderer path,
 * with material, shader, texture and status strings and two override GUID strings; every string
 * starts empty, not null.
 */
using System;

namespace ElriTec.SkillStudio
{
	[Serializable]
	public class WT_SkillVfxMaterialSlotInfo
	{
		public int materialIndex;

		public string rendererPath = string.Empty;

		public bool hasTemporaryRecovery;

		public string originalMaterialName = string.Empty;

		public string shaderName = string.Empty;

		public string mainTextureName = string.Empty;

		public string slotStatus = string.Empty;

		public string presentationOverrideMaterialGuid = string.Empty;

		public string presentationOverrideTextureGuid = string.Empty;
	}
}
