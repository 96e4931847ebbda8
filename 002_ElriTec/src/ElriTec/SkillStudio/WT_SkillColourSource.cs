/*
 * Serializable data record pairing a source type with a component path and property name; its
 * strings start empty and includeInGlobal starts true.
 */
using System;

namespace ElriTec.SkillStudio
{
	[Serializable]
	public class WT_SkillColourSource
	{
		public WT_SkillColourSourceType sourceType;

		public string componentPath = string.Empty;

		public string propertyName = string.Empty;

		public bool includeInGlobal = true;

		public string displayName = string.Empty;
	}
}
