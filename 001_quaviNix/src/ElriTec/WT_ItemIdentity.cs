/*
 * Gives items a persistent instance id and writes audit rows when stacks are noted, split or
 * merged. WTItemIdentity creates, keeps or replaces ids, including backfilling a saved slot's row.
 * WTItemLifecycle builds WTItemAuditEvent rows, fills the template name and epic flag from
 * ScriptableItem.All, and hands them to WTEconomyAudit.RecordItem.
 */
using System;
using System.Collections.Generic;
using SQLite;
using UnityEngine;
using quaviNix;
namespace ElriTec {
public static class WTItemIdentity {
 /// <summary>
 /// Ids are fresh GUIDs in 32-digit form without hyphens. Null and empty both count as absent.
 /// </summary>
 public static string NewId()=>Guid.NewGuid().ToString("N"); public static bool IsPresent(string itemInstanceId)=>!string.IsNullOrEmpty(itemInstanceId);
 /// <summary>
 /// An existing id is kept, so calling this again on the same item gives the same id.
 /// </summary>
 public static void Ensure(ref Item item){ if(!IsPresent(item.itemInstanceId)) item.itemInstanceId=NewId(); }
 /// <summary>
 /// assigned tells the caller whether a new id was made, so it can decide whether to save it with
 /// PersistBackfill.
 /// </summary>
 public static string Backfill(string existingId,out bool assigned){ if(IsPresent(existingId)){assigned=false;return existingId;} assigned=true;return NewId(); }
 /// <summary>
 /// A missing id or one already in use gets a fresh id, and only the in-use case logs. For example,
 /// incoming "abc" with idAlreadyPresent true returns a new id and logs. Incoming "abc" with false
 /// is returned as is.
 /// </summary>
 public static string ResolvePlacementId(string incomingId,bool idAlreadyPresent){ if(!IsPresent(incomingId)||idAlreadyPresent){ if(idAlreadyPresent) Debug.LogError("WT ItemInstanceId "+incomingId+" was already in use. The new stack received a different id."); return NewId(); } return incomingId; }
 /// <summary>
 /// The table name is wrapped in double quotes with any inner quotes doubled. The id is written to
 /// every row matching character and slot. A null connection or empty table name does nothing.
 /// </summary>
 public static void PersistBackfill(SQLiteConnection connection,string table,string character,int slot,string itemInstanceId){if(connection==null||string.IsNullOrEmpty(table))return;connection.Execute("UPDATE \""+table.Replace("\"","\"\"")+"\" SET itemInstanceId=? WHERE character=? AND slot=?",itemInstanceId,character,slot);}
}
public static class WTItemLifecycle {
 public static bool IsEpic(Item item)=>IsEpicTemplate(item.hash);
 /// <summary>
 /// The hash lookup wins. The name is tried through its stable hash only when the hash is 0 or
 /// misses. Templates that are not EquipmentItem count as not epic, as does a null
 /// ScriptableItem.All.
 /// </summary>
 public static bool IsEpicTemplate(int templateHash,string templateName=null){var all=ScriptableItem.All; if(all==null)return false; if(templateHash!=0&&all.TryGetValue(templateHash,out var byHash)&&byHash is EquipmentItem equipmentByHash){return equipmentByHash.grade==EquipmentGrade.Epic;} if(!string.IsNullOrEmpty(templateName)&&all.TryGetValue(templateName.GetStableHashCode(),out var byName)&&byName is EquipmentItem equipmentByName){return equipmentByName.grade==EquipmentGrade.Epic;} return false;}
 /// <summary>
 /// Returns an empty string when the hash is 0 or has no template.
 /// </summary>
 public static string TemplateName(Item item)=>item.hash!=0&&ScriptableItem.All.TryGetValue(item.hash,out var template)&&template!=null?template.name:"";
 public static void Note(Item item,WTItemAuditReason reason,string ownerBefore,string ownerAfter,int quantityBefore,int quantityAfter,string source,string destination,string context=null,string correlationId=null){WTEconomyAudit.RecordItem(new WTItemAuditEvent{itemInstanceId=item.itemInstanceId,templateHash=item.hash,templateName=TemplateName(item),ownerBefore=ownerBefore,ownerAfter=ownerAfter,quantityBefore=quantityBefore,quantityAfter=quantityAfter,source=source,destination=destination,reason=reason,context=context,correlationId=correlationId,epic=IsEpic(item)});}
 /// <summary>Split a stack. The new container receives a new id and original provenance.</summary>
 public static void SplitHalf(ref ItemSlot from,ref ItemSlot to,string owner){to=from;to.amount=from.amount/2;from.amount-=to.amount;WTItemIdentity.Ensure(ref from.item);var item=to.item;var original=from.item.itemInstanceId;item.itemInstanceId=WTItemIdentity.NewId();to.item=item;WTEconomyAudit.RecordItem(new WTItemAuditEvent{itemInstanceId=item.itemInstanceId,templateHash=item.hash,templateName=TemplateName(item),ownerBefore=owner,ownerAfter=owner,quantityBefore=0,quantityAfter=to.amount,source="Inventory",destination="Inventory",reason=WTItemAuditReason.StackSplit,context=original,epic=IsEpic(item)});}
 /// <summary>Merge one stackable into another. The target stack keeps its id.</summary>
 public static void MergeInto(ref ItemSlot from,ref ItemSlot to,string owner,string location){string source=from.item.itemInstanceId;string survivor=to.item.itemInstanceId;int before=to.amount;int moved=to.IncreaseAmount(from.amount);from.DecreaseAmount(moved); if(moved<=0)return;if(WTItemIdentity.IsPresent(source)&&source!=survivor)WTEconomyAudit.RecordItem(new WTItemAuditEvent{itemInstanceId=survivor,templateHash=to.item.hash,templateName=TemplateName(to.item),ownerBefore=owner,ownerAfter=owner,quantityBefore=before,quantityAfter=to.amount,source=location,destination=location,reason=WTItemAuditReason.StackMerged,context=source,epic=IsEpic(to.item)});}
 /// <summary>
 /// Slots with amount 0 are skipped, so an id left in an emptied slot does not count. An empty id
 /// never matches.
 /// </summary>
 public static bool ContainerHasInstance(IList<ItemSlot> slots,string itemInstanceId){if(!WTItemIdentity.IsPresent(itemInstanceId))return false;for(int i=0;i<slots.Count;++i)if(slots[i].amount>0&&slots[i].item.itemInstanceId==itemInstanceId)return true;return false;}
}
}
