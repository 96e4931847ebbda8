using UnityEngine;
using Mirror;

namespace quaviNix
{
    public class MonsterInventory : Inventory
    {
    }
}
