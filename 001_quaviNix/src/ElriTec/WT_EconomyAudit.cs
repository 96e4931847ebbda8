/*
 * Records gold, item and enhancement changes as audit rows and reads them back per character or
 * item. When AttachDatabase has been given a SQLite connection, each Record method inserts into
 * the matching wt_* table. With no connection, or when an insert throws, the row goes to a static
 * in-memory list instead. The history queries read the tables in id order and use those lists only
 * when no database is attached or the query throws. A shared suppression counter lets
 * WTPlayerGold.ApplyDelta change gold without RecordUnscopedPlayerGold also writing a row, so each
 * change is recorded once with its real reason.
 */
using System;
using System.Collections.Generic;
using SQLite;
using quaviNix;
namespace ElriTec { public class wt_gold_audit { [PrimaryKey][AutoIncrement] public long id {get;set;} [Indexed] public string character {get;set;} [Indexed] public string account {get;set;} [Indexed] public long timestampUnixMs {get;set;} public long delta {get;set;} public long goldBefore {get;set;} public long goldAfter {get;set;} public string reason {get;set;} public string context {get;set;} public string correlationId {get;set;} }
/// <summary>
/// Owner and quantity are stored both before and after each change. Split and merge rows carry the
/// other stack's instance id in context.
/// </summary>
public class wt_item_audit { [PrimaryKey][AutoIncrement] public long id {get;set;} [Indexed] public long timestampUnixMs {get;set;} [Indexed] public string itemInstanceId {get;set;} [Indexed] public string ownerAfter {get;set;} public int templateHash {get;set;} public string templateName {get;set;} public string ownerBefore {get;set;} public int quantityBefore {get;set;} public int quantityAfter {get;set;} public string source {get;set;} public string destination {get;set;} public string reason {get;set;} public string context {get;set;} public string correlationId {get;set;} public bool epic {get;set;} }
/// <summary>
/// One row per recorded enhancement, holding the level before and after, the outcome text, the gold
/// cost and the materials string.
/// </summary>
public class wt_enhancement_audit { [PrimaryKey][AutoIncrement] public long id {get;set;} [Indexed] public long timestampUnixMs {get;set;} [Indexed] public string character {get;set;} [Indexed] public string itemInstanceId {get;set;} public string account {get;set;} public int templateHash {get;set;} public string templateName {get;set;} public int enhancementBefore {get;set;} public int enhancementAfter {get;set;} public string outcome {get;set;} public long goldCost {get;set;} public string materials {get;set;} public int ruleTier {get;set;} public bool epic {get;set;} public string correlationId {get;set;} }
public static class WTEconomyAudit {
 /// <summary>
 /// Null means memory-only mode: every Record call appends to the lists below and every history
 /// query scans them.
 /// </summary>
 static SQLiteConnection database;
 /// <summary>
 /// Besides memory-only mode, these lists also take rows whose database insert threw, so a failed
 /// write still leaves the row here. They grow until ResetForTests clears them.
 /// </summary>
 static readonly List<WTGoldAuditEvent> memoryGold=new List<WTGoldAuditEvent>(); static readonly List<WTItemAuditEvent> memoryItems=new List<WTItemAuditEvent>(); static readonly List<WTEnhancementAuditEvent> memoryEnhancements=new List<WTEnhancementAuditEvent>(); static int goldSuppression;
 /// <summary>
 /// goldSuppression is a nesting counter. Two Begin calls need two End calls before
 /// IsDirectGoldSuppressed turns false, and an extra End stays at zero rather than going negative.
 /// NewCorrelation gives a 32-character hex id for tying related rows together.
 /// </summary>
 public static bool IsDirectGoldSuppressed => goldSuppression>0; public static void BeginDirectGoldSuppression()=>goldSuppression++; public static void EndDirectGoldSuppression(){if(goldSuppression>0)goldSuppression--;} public static string NewCorrelation()=>Guid.NewGuid().ToString("N");
 /// <summary>
 /// The connection is stored before the tables are created. If CreateTable or CreateIndex throws,
 /// the error is only logged, later inserts still target this connection, and a failing insert then
 /// falls back to memory. Passing null works like DetachDatabase.
 /// </summary>
 public static void AttachDatabase(SQLiteConnection connection){database=connection; if(connection==null)return; try{connection.CreateTable<wt_gold_audit>();connection.CreateTable<wt_item_audit>();connection.CreateTable<wt_enhancement_audit>();connection.CreateIndex("wt_gold_audit","character",false);connection.CreateIndex("wt_gold_audit","account",false);connection.CreateIndex("wt_gold_audit","timestampUnixMs",false);connection.CreateIndex("wt_item_audit","itemInstanceId",false);connection.CreateIndex("wt_item_audit","ownerAfter",false);connection.CreateIndex("wt_enhancement_audit","itemInstanceId",false);connection.CreateIndex("wt_enhancement_audit","character",false);}catch(Exception exception){UnityEngine.Debug.LogError("WT economy audit tables could not be created. "+exception.Message);}}
 /// <summary>
 /// ResetForTests also zeroes the suppression counter, so an unmatched Begin left from an earlier
 /// test cannot hide unscoped gold rows.
 /// </summary>
 public static void DetachDatabase(){database=null;} public static SQLiteConnection AttachedDatabase=>database; public static void ResetForTests(){memoryGold.Clear();memoryItems.Clear();memoryEnhancements.Clear();database=null;goldSuppression=0;}
 /// <summary>
 /// Inside ApplyDelta the counter is raised, so this returns early and that change is written once
 /// with its real reason instead of as Other with context unscoped. Equal before and after values
 /// write nothing.
 /// </summary>
 public static void RecordUnscopedPlayerGold(string character,string account,long goldBefore,long goldAfter){ if(IsDirectGoldSuppressed||goldAfter==goldBefore)return; RecordGold(character,account,goldBefore,goldAfter,goldAfter-goldBefore,WTGoldReason.Other,"unscoped",null);}
 /// <summary>
 /// The stored delta is always goldAfter minus goldBefore. With before 100, after 150 and delta 40,
 /// the mismatch is logged and 50 is recorded. A zero result writes no row.
 /// </summary>
 public static void RecordGold(string character,string account,long goldBefore,long goldAfter,long delta,WTGoldReason reason,string context,string correlationId){ long actual=goldAfter-goldBefore; if(actual!=delta){UnityEngine.Debug.LogError("WT gold audit invariant failed for "+character+". before="+goldBefore+" after="+goldAfter+" delta="+delta+"."); delta=actual;} if(delta==0)return;
  // Null text fields become empty strings, so stored gold rows never hold null.
  var row=new WTGoldAuditEvent{timestampUnixMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),character=character??"",account=account??"",delta=delta,goldBefore=goldBefore,goldAfter=goldAfter,reason=reason,context=context??"",correlationId=correlationId??""}; if(database==null){memoryGold.Add(row);return;}
  // The reason enum is stored by name, and ParseGoldReason turns it back when reading.
  try{database.Insert(new wt_gold_audit{timestampUnixMs=row.timestampUnixMs,character=row.character,account=row.account,delta=row.delta,goldBefore=row.goldBefore,goldAfter=row.goldAfter,reason=row.reason.ToString(),context=row.context,correlationId=row.correlationId});}catch(Exception exception){UnityEngine.Debug.LogError("WT gold audit write failed for "+row.character+". "+exception.Message);memoryGold.Add(row);} }
 /// <summary>
 /// Rows without an instance id are logged and discarded, because every item history lookup is
 /// keyed on that id. A zero timestamp is treated as unset and replaced with the current time. Null
 /// strings are normalised before either store is chosen.
 /// </summary>
 public static void RecordItem(WTItemAuditEvent row){ if(string.IsNullOrEmpty(row.itemInstanceId)){UnityEngine.Debug.LogError("WT item audit rejected an empty ItemInstanceId. reason="+row.reason);return;} if(row.timestampUnixMs==0)row.timestampUnixMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); row.templateName=row.templateName??"";row.ownerBefore=row.ownerBefore??"";row.ownerAfter=row.ownerAfter??"";row.source=row.source??"";row.destination=row.destination??"";row.context=row.context??"";row.correlationId=row.correlationId??""; if(database==null){memoryItems.Add(row);return;} try{database.Insert(new wt_item_audit{timestampUnixMs=row.timestampUnixMs,itemInstanceId=row.itemInstanceId,templateHash=row.templateHash,templateName=row.templateName,ownerBefore=row.ownerBefore,ownerAfter=row.ownerAfter,quantityBefore=row.quantityBefore,quantityAfter=row.quantityAfter,source=row.source,destination=row.destination,reason=row.reason.ToString(),context=row.context,correlationId=row.correlationId,epic=row.epic});}catch(Exception exception){UnityEngine.Debug.LogError("WT item audit write failed for "+row.itemInstanceId+". "+exception.Message);memoryItems.Add(row);} }
 /// <summary>
 /// Unlike in RecordItem, null strings are replaced only in the database copy, so enhancement rows
 /// kept in memory can still hold nulls.
 /// </summary>
 public static void RecordEnhancement(WTEnhancementAuditEvent row){ if(string.IsNullOrEmpty(row.itemInstanceId)){UnityEngine.Debug.LogError("WT enhancement audit rejected an empty ItemInstanceId.");return;} if(row.timestampUnixMs==0)row.timestampUnixMs=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); if(database==null){memoryEnhancements.Add(row);return;} try{database.Insert(new wt_enhancement_audit{timestampUnixMs=row.timestampUnixMs,character=row.character??"",account=row.account??"",itemInstanceId=row.itemInstanceId,templateHash=row.templateHash,templateName=row.templateName??"",enhancementBefore=row.enhancementBefore,enhancementAfter=row.enhancementAfter,outcome=row.outcome??"",goldCost=row.goldCost,materials=row.materials??"",ruleTier=row.ruleTier,epic=row.epic,correlationId=row.correlationId??""});}catch(Exception exception){UnityEngine.Debug.LogError("WT enhancement audit write failed for "+row.itemInstanceId+". "+exception.Message);memoryEnhancements.Add(row);} }
 /// <summary>
 /// ORDER BY id returns rows in insert order. A successful query returns at once, so rows kept in
 /// memory after failed inserts are not merged in. The memory list is scanned only when there is no
 /// database or the query throws.
 /// </summary>
 public static List<WTGoldAuditEvent> GetGoldHistory(string character){var result=new List<WTGoldAuditEvent>(); if(database!=null){try{foreach(var row in database.Query<wt_gold_audit>("SELECT * FROM wt_gold_audit WHERE character=? ORDER BY id",character??"")) result.Add(new WTGoldAuditEvent{id=row.id,timestampUnixMs=row.timestampUnixMs,character=row.character,account=row.account,delta=row.delta,goldBefore=row.goldBefore,goldAfter=row.goldAfter,reason=ParseGoldReason(row.reason),context=row.context,correlationId=row.correlationId}); return result;}catch(Exception exception){UnityEngine.Debug.LogError("WT gold history query failed. "+exception.Message);}} foreach(var row in memoryGold)if(row.character==character)result.Add(row); return result;}
 /// <summary>
 /// Same pattern as GetGoldHistory, keyed on the item instance id. Split and merge rows are filed
 /// under the resulting stack's id.
 /// </summary>
 public static List<WTItemAuditEvent> GetItemHistory(string itemInstanceId){var result=new List<WTItemAuditEvent>(); if(database!=null){try{foreach(var row in database.Query<wt_item_audit>("SELECT * FROM wt_item_audit WHERE itemInstanceId=? ORDER BY id",itemInstanceId??"")) result.Add(new WTItemAuditEvent{id=row.id,timestampUnixMs=row.timestampUnixMs,itemInstanceId=row.itemInstanceId,templateHash=row.templateHash,templateName=row.templateName,ownerBefore=row.ownerBefore,ownerAfter=row.ownerAfter,quantityBefore=row.quantityBefore,quantityAfter=row.quantityAfter,source=row.source,destination=row.destination,reason=ParseItemReason(row.reason),context=row.context,correlationId=row.correlationId,epic=row.epic}); return result;}catch(Exception exception){UnityEngine.Debug.LogError("WT item history query failed. "+exception.Message);}} foreach(var row in memoryItems)if(row.itemInstanceId==itemInstanceId)result.Add(row); return result;}
 public static List<WTEnhancementAuditEvent> GetEnhancementHistory(string itemInstanceId){var result=new List<WTEnhancementAuditEvent>(); if(database!=null){try{foreach(var row in database.Query<wt_enhancement_audit>("SELECT * FROM wt_enhancement_audit WHERE itemInstanceId=? ORDER BY id",itemInstanceId??"")) result.Add(new WTEnhancementAuditEvent{id=row.id,timestampUnixMs=row.timestampUnixMs,character=row.character,account=row.account,itemInstanceId=row.itemInstanceId,templateHash=row.templateHash,templateName=row.templateName,enhancementBefore=row.enhancementBefore,enhancementAfter=row.enhancementAfter,outcome=row.outcome,goldCost=row.goldCost,materials=row.materials,ruleTier=row.ruleTier,epic=row.epic,correlationId=row.correlationId}); return result;}catch(Exception exception){UnityEngine.Debug.LogError("WT enhancement history query failed. "+exception.Message);}} foreach(var row in memoryEnhancements)if(row.itemInstanceId==itemInstanceId)result.Add(row); return result;}
 /// <summary>
 /// Stored names that do not parse, including null, read back as Other rather than throwing.
 /// </summary>
 static WTGoldReason ParseGoldReason(string value){WTGoldReason reason;return Enum.TryParse(value,out reason)?reason:WTGoldReason.Other;}
 /// <summary>
 /// Names that do not parse read back as Created.
 /// </summary>
 static WTItemAuditReason ParseItemReason(string value){WTItemAuditReason reason;return Enum.TryParse(value,out reason)?reason:WTItemAuditReason.Created;}
}
/// <summary>
/// Gold is changed while suppression is held, and the finally drops the counter even if the
/// assignment throws, so it cannot stay raised. The recorded delta is measured from player.gold
/// after the write, which keeps RecordGold's check passing even if the stored value differs from
/// before plus delta. A null player or a zero delta does nothing.
/// </summary>
public static class WTPlayerGold { public static void ApplyDelta(this Player player,long delta,WTGoldReason reason,string context=null,string correlationId=null){if(player==null||delta==0)return;var before=player.gold;WTEconomyAudit.BeginDirectGoldSuppression();try{player.gold=before+delta;}finally{WTEconomyAudit.EndDirectGoldSuppression();}WTEconomyAudit.RecordGold(player.name,player.account,before,player.gold,player.gold-before,reason,context,correlationId);} }
}
