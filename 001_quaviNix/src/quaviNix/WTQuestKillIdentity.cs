using System;
using Mirror;

namespace quaviNix
{
    /// <summary>
    /// Which monster a kill counts as. A monster is identified by its prefab's network asset id;
    /// where either side has no id, the prefab name decides. Spawned copies carry the prefab's
    /// asset id, and their "(Clone)" suffix is ignored.
    /// </summary>
    public static class WTQuestKillIdentity
    {
        const string CloneSuffix = "(Clone)";

        public static void Read(Monster monster, out uint assetId, out string objectName)
        {
            assetId = 0u;
            objectName = "";
            if (monster == null) return;
            NetworkIdentity identity = monster.GetComponent<NetworkIdentity>();
            if (identity != null) assetId = identity.assetId;
            objectName = monster.name ?? "";
            if (objectName.EndsWith(CloneSuffix, StringComparison.Ordinal))
                objectName = objectName.Substring(0, objectName.Length - CloneSuffix.Length).TrimEnd();
        }

        public static bool Matches(uint leftId, string leftName, uint rightId, string rightName)
        {
            if (leftId != 0u && rightId != 0u) return leftId == rightId;
            return !string.IsNullOrEmpty(leftName) && string.Equals(leftName, rightName, StringComparison.Ordinal);
        }
    }
}
