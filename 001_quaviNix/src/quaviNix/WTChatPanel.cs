using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Mirror;

namespace quaviNix {
public sealed class WTChatLog {
    readonly System.Collections.Generic.List<ChatMessage> entries = new System.Collections.Generic.List<ChatMessage>();
    public int limit = 100;
    public WTChatTab tab;
    public int unreadWhispers;
    public System.Collections.Generic.IReadOnlyList<ChatMessage> Entries { get { return entries; } }
    public void Add(ChatMessage message){
        entries.Add(message);
        while (limit>0 && entries.Count>limit) entries.RemoveAt(0);
        // Whispers count as unread only while the visible tab would not show them; General and
        // Whispers both display whispers.
        if (message.category==WTChatCategory.Whisper && tab!=WTChatTab.All && tab!=WTChatTab.Whispers) unreadWhispers++;
    }
    public bool TryAdd(string owner,System.Collections.Generic.IReadOnlyList<string> ignored,ChatMessage message){
        if(WTChatIgnore.Hides(owner,message.sender,message.category,message.identifier,ignored))return false;
        Add(message);return true;
    }
    public void DropSender(string owner,string sender){
        int removedUnreadWhispers=0;
        for(var i=entries.Count-1;i>=0;i--){var message=entries[i];
            // The single name is passed as a one-item ignore list so removal follows exactly the
            // same rules as hiding new messages.
            if(WTChatIgnore.Hides(owner,message.sender,message.category,message.identifier,new[]{sender})){
                // Only whispers that were counted as unread when added can be taken back off, so
                // the same tab test as Add is used; outgoing whispers never come from an ignored
                // name but are excluded for clarity of the count.
                if(message.category==WTChatCategory.Whisper&&!WTChatIgnore.IsOutgoingWhisper(message.identifier)&&tab!=WTChatTab.All&&tab!=WTChatTab.Whispers)removedUnreadWhispers++;
                entries.RemoveAt(i);}}
        // Clamped because the tab may have changed since the whispers arrived, so more can match
        // than are still counted.
        unreadWhispers=Mathf.Max(0,unreadWhispers-removedUnreadWhispers);
    }
    public void Select(WTChatTab next){tab=next;if(next==WTChatTab.All||next==WTChatTab.Whispers)unreadWhispers=0;}
    public System.Collections.Generic.List<ChatMessage> Visible(){
        var view=new System.Collections.Generic.List<ChatMessage>();
        for(var i=0;i<entries.Count;i++) if(WTChatRouting.Shows(tab,entries[i].category)) view.Add(entries[i]);
        return view;
    }
}

// Bottom-follow rule for chat scrolling. Pinned only while unscrolled or already at the bottom, so new
// chat never yanks someone who is reading scrollback; measured from the viewport height so it keeps
// working when the window is resized between messages. Values follow Unity's ScrollRect: at the
// bottom the normalized position is 0, at the top it is 1.
public static class WTChatScrollState {
    public const float BottomThreshold = 0.02f;

    public static bool ShouldFollowBottom(float verticalNormalizedPosition, float contentHeight, float viewportHeight){
        // Half-pixel slack treats content that barely exceeds the viewport as fitting, where the
        // normalized position is not meaningful.
        if(contentHeight<=viewportHeight+0.5f)return true;
        return verticalNormalizedPosition<=BottomThreshold;
    }
}

// Chat scale. One value scales the whole panel plus the message font, stored in PlayerPrefs.
public static class WTChatScale {
    public const string PrefKey="WT.ChatScale";
    public const float Min=0.8f,Max=1.5f;
    public static float Clamp(float scale){return scale<Min?Min:(scale>Max?Max:scale);}
    public static float Load(){return Clamp(PlayerPrefs.GetFloat(PrefKey,1f));}
    public static void Save(float scale){PlayerPrefs.SetFloat(PrefKey,Clamp(scale));PlayerPrefs.Save();}

    // Slider <-> scale. Clamped so a slider value can never leave [Min,Max].
    public static float FromSlider(float unit){if(unit<0f)unit=0f;if(unit>1f)unit=1f;return Clamp(Min+(Max-Min)*unit);}
    /// <summary>
    /// Inverse of FromSlider: scale 1.0 maps to (1.0-0.8)/0.7, about 0.286.
    /// </summary>
    public static float ToSlider(float scale){return (Clamp(scale)-Min)/(Max-Min);}

    // Base layout metrics are authored at scale 1.0; applying a scale is always base*scale so the stock
    // look at 1.0 is untouched and reloading never compounds.
    public static Vector2 ScaledSize(Vector2 baseSize,float scale){return baseSize*Clamp(scale);}
    /// <summary>
    /// Fonts never go below 10 points, e.g. base 12 at 0.8 gives 9.6, rounds to 10.
    /// </summary>
    public static int ScaledFont(int baseSize,float scale){int scaled=Mathf.RoundToInt(baseSize*Clamp(scale));return scaled<10?10:scaled;}
}

// Channel semantics for the chat panel, kept free of engine types so every branch can be tested.
public static class WTChatRouting {
    public const int MaxLength=70;

    // Minimum spacing between /global broadcasts.
    public const double GlobalSeconds=1.0;

    // Predicted-target text for the input row, so a pending whisper is always visible even before
    // anything is typed. Plain channels stay the bare word the bar already shows.
    public static string Label(WTChatOutgoing channel,string whisperTarget){
        switch(channel){
            case WTChatOutgoing.Party:return "Party";
            case WTChatOutgoing.Clan:return "Clan";
            case WTChatOutgoing.Global:return "Global";
            case WTChatOutgoing.Whisper:return string.IsNullOrEmpty(whisperTarget)?"Whisper":"To "+whisperTarget;
            default:return "Local";
        }
    }

    // Resulting state of one input submission. Action says what the panel must do on top of that:
    //   None       leave the panel alone (blank input or unknown command)
    //   Switch     a bare channel command: routing already changed to what this returns
    //   Send       take channel/whisperTarget/message and send it
    //   ClientInfo put info on the local feed; nothing was sent
    public static WTChatPlan Plan(string text,WTChatOutgoing channel,string whisperTarget,string lastIncoming){
        // Null names become empty strings so later checks only need IsNullOrEmpty.
        var plan=new WTChatPlan {action=WTChatAction.None,channel=channel,whisperTarget=whisperTarget??"",lastIncomingWhisper=lastIncoming??"",message="",info="",input=""};
        if(string.IsNullOrWhiteSpace(text))return plan;
        var trimmed=text.Trim();
        // Plain text goes to the current channel and keeps any pending whisper target.
        if(!trimmed.StartsWith("/"))return Send(plan,channel,plan.whisperTarget,trimmed);
        string verb,rest;
        SplitVerb(trimmed,out verb,out rest);
        switch(verb){
            case "/l":return Send(plan,WTChatOutgoing.Local,plan.whisperTarget,rest);
            case "/p":return Send(plan,WTChatOutgoing.Party,plan.whisperTarget,rest);
            case "/clan":
            // "/g" means clan, not global; global is "/global" or "/gl".
            case "/g":return Send(plan,WTChatOutgoing.Clan,plan.whisperTarget,rest);
            case "/global":
            case "/gl":return Send(plan,WTChatOutgoing.Global,plan.whisperTarget,rest);
            case "/w":return PlanWhisper(plan,rest);
            case "/r":return PlanReply(plan,rest);
            default:return plan; // unknown verbs do nothing
        }
    }

    public static bool Shows(WTChatTab tab,WTChatCategory category){
        if(tab==WTChatTab.All)return true;
        switch(tab){
            case WTChatTab.Local:return category==WTChatCategory.Local;
            // Global excludes Info and Loot; only messages another player broadcast belong here.
            case WTChatTab.Global:return category==WTChatCategory.Global;
            case WTChatTab.Party:return category==WTChatCategory.Party;
            case WTChatTab.Clan:return category==WTChatCategory.Clan;
            case WTChatTab.Whispers:return category==WTChatCategory.Whisper;
            case WTChatTab.Loot:return category==WTChatCategory.Loot;
            default:return false;
        }
    }

    // Client-side empty/length gate.
    public static bool MessageOk(string message,int maxLength){
        return !string.IsNullOrWhiteSpace(message)&&message.Length<=maxLength;
    }

    // Local rate gate for /global. Stamps `now` and returns true only when at least GlobalSeconds
    // have passed; otherwise leaves the stamp alone so a spammer cannot slide the window along.
    public static bool TryConsumeGlobal(double now,double lastSent,out double stored){
        // A negative lastSent means nothing was sent yet, so the first broadcast always passes.
        if(lastSent>=0&&now-lastSent<GlobalSeconds){stored=lastSent;return false;}
        stored=now;
        return true;
    }

    // One delivery per distinct, non-empty online name.
    public static System.Collections.Generic.List<string> GlobalRecipients(System.Collections.Generic.IEnumerable<string> onlineNames){
        var recipients=new System.Collections.Generic.List<string>();
        if(onlineNames==null)return recipients;
        var seen=new System.Collections.Generic.HashSet<string>();
        foreach(var name in onlineNames){
            if(string.IsNullOrEmpty(name))continue;
            if(seen.Add(name))recipients.Add(name);
        }
        return recipients;
    }

    // Resolves a typed name against the online names: an exact match wins, otherwise a single
    // case-insensitive match; anything else fills error.
    public static string ResolveOnlineName(string typed,System.Collections.Generic.IEnumerable<string> onlineNames,out string error){
        error="";
        if(string.IsNullOrWhiteSpace(typed)){error="Usage: /w Name";return null;}
        typed=typed.Trim();
        string exact=null,match=null;
        int matches=0;
        foreach(var name in onlineNames??new string[0]){
            if(string.IsNullOrEmpty(name))continue;
            // An exact name wins even when other names differ only by case, so "Ann" still
            // resolves when "ANN" is also online.
            if(name==typed){exact=name;continue;}
            if(string.Equals(name,typed,System.StringComparison.OrdinalIgnoreCase)){matches++;match=name;}
        }
        if(exact!=null)return exact;
        if(matches==1)return match;
        if(matches>1){error="More than one player matches that name.";return null;}
        error=typed+" is not online.";return null;
    }

    // Send gates. When closed the banner says why and nothing leaves; an open gate carries no text
    // because accepted sends show up as the chat entry itself.
    public static bool AllowPartySend(bool inParty,out string info){
        if(inParty){info="";return true;}
        info="You are not in a party.";return false;
    }

    public static bool AllowClanSend(bool inClan,int onlineRecipients,out string info){
        if(!inClan){info="You are not in a clan.";return false;}
        if(onlineRecipients<=0){info="No clan members are online.";return false;}
        info="";return true;
    }

    // One loot row per grant, amount last; a zero count produces no line.
    public static string ItemLine(string itemName,int count){
        if(count<=0)return "";
        if(string.IsNullOrEmpty(itemName))itemName="Item";
        return "Obtained: "+itemName+" ×"+count;
    }

    public static string MoneyLine(long bronze){
        if(bronze<=0)return "";
        return "Obtained: "+CurrencyFormatter.FormatPickup(bronze);
    }

    // Clicked item plus swept units: the whole pickup counts like any other pickup.
    public static int TotalGranted(int clicked,int swept){
        if(clicked<0)clicked=0;
        if(swept<0)swept=0;
        return clicked+swept;
    }

    // Nothing granted is not a summary: true only for a positive count.
    public static bool ShouldAnnounce(int granted){return granted>0;}

    // Equal split; the picker also keeps the division remainder so the shares always sum to the total.
    // Non-positive totals or member counts give nothing.
    public static long AwardedShare(long total,int members,bool isPicker){
        if(total<=0||members<=0)return 0;
        long floor=total/members;
        long remainder=total%members;
        // e.g. 10 among 3 members: everyone gets 3 and the picker 4, summing to 10.
        return isPicker? floor+remainder : floor;
    }

    static WTChatPlan PlanWhisper(WTChatPlan plan,string rest){
        if(string.IsNullOrWhiteSpace(rest)){
            plan.action=WTChatAction.ClientInfo;
            plan.info="Usage: /w Name";
            return plan;
        }
        int space=rest.IndexOf(' ');
        // The target is the first word only; names with spaces cannot be whispered this way.
        string target=space<0?rest:rest.Substring(0,space);
        string message=space<0?"":rest.Substring(space+1).Trim();
        plan.whisperTarget=target;
        plan.channel=WTChatOutgoing.Whisper;
        // "/w Name" with no text switches to whispering Name without sending.
        if(message.Length==0){plan.action=WTChatAction.Switch;return plan;}
        return Send(plan,WTChatOutgoing.Whisper,target,message);
    }

    static WTChatPlan PlanReply(WTChatPlan plan,string rest){
        if(string.IsNullOrEmpty(plan.lastIncomingWhisper)){
            plan.action=WTChatAction.ClientInfo;
            plan.info="Nobody has whispered you.";
            return plan;
        }
        plan.channel=WTChatOutgoing.Whisper;
        plan.whisperTarget=plan.lastIncomingWhisper;
        if(string.IsNullOrWhiteSpace(rest)){plan.action=WTChatAction.Switch;return plan;}
        // /r always targets the last incoming whisperer, replacing any target set by /w.
        return Send(plan,WTChatOutgoing.Whisper,plan.whisperTarget,rest.Trim());
    }

    static WTChatPlan Send(WTChatPlan plan,WTChatOutgoing channel,string target,string message){
        plan.channel=channel;
        if(channel==WTChatOutgoing.Whisper)plan.whisperTarget=target??"";
        if(string.IsNullOrWhiteSpace(message)){
            // Bare channel command: just switch the predicted channel.
            plan.action=WTChatAction.Switch;plan.message="";return plan;
        }
        if(message.Length>MaxLength){
            plan.action=WTChatAction.ClientInfo;
            plan.info="Message is too long.";
            plan.message="";return plan;
        }
        if(channel==WTChatOutgoing.Whisper && string.IsNullOrWhiteSpace(plan.whisperTarget)){
            plan.action=WTChatAction.ClientInfo;
            plan.info="Usage: /w Name";
            plan.message="";return plan;
        }
        plan.action=WTChatAction.Send;
        plan.message=message;
        return plan;
    }

    // Left-click on a speaker's name whispers them; right-click is reserved for the ignore menu.
    public static bool NameClickWhispers(bool rightButton){return !rightButton;}

    // Right-click offers ignore/unignore for normal named speakers. Left click stays a whisper.
    public static bool NameClickOpensIgnore(bool rightButton,string sender,WTChatCategory category,string owner){
        return rightButton && WTChatIgnore.OffersMenu(sender,category,owner);
    }

    static void SplitVerb(string text,out string verb,out string rest){
        int space=text.IndexOf(' ');
        if(space<0){verb=text.ToLowerInvariant();rest="";return;}
        verb=text.Substring(0,space).ToLowerInvariant();
        rest=text.Substring(space+1).Trim();
    }
}

// Per-character ignore lists, stored as JSON in PlayerPrefs.
[System.Serializable] class WTIgnoreCharacter{public string name;public System.Collections.Generic.List<string> ignored=new System.Collections.Generic.List<string>();}
[System.Serializable] class WTIgnoreRoster{public System.Collections.Generic.List<WTIgnoreCharacter> characters=new System.Collections.Generic.List<WTIgnoreCharacter>();}

// Pure ignore rules.
public static class WTChatIgnore {
    public const string PrefKey="WT.IgnoredPlayers";

    // Right-click speaker menu: named speakers only. Loot/Info carry no speaker; your own name gets no menu.
    public static bool OffersMenu(string sender,WTChatCategory category,string owner){
        if(string.IsNullOrWhiteSpace(sender))return false;
        if(category==WTChatCategory.Info||category==WTChatCategory.Loot)return false;
        // Compared ignoring case, so the owner's own name in any case never gets a menu.
        if(!string.IsNullOrEmpty(owner)&&string.Equals(sender,owner,System.StringComparison.OrdinalIgnoreCase))return false;
        return true;
    }
    public static string MenuLabel(bool ignored){return ignored?"Stop Ignoring":"Ignore Player";}

    // Outgoing whispers are always ours and carry "TO" in their identifier. Info/Loot are never ignored.
    public static bool IsOutgoingWhisper(string identifier){return identifier!=null&&identifier.IndexOf("TO",System.StringComparison.OrdinalIgnoreCase)>=0;}
    public static bool Hides(string owner,string sender,WTChatCategory category,string identifier,System.Collections.Generic.IReadOnlyList<string> ignored){
        if(string.IsNullOrEmpty(sender))return false;
        if(!string.IsNullOrEmpty(owner)&&string.Equals(sender,owner,System.StringComparison.OrdinalIgnoreCase))return false;
        if(category==WTChatCategory.Info||category==WTChatCategory.Loot)return false;
        if(category==WTChatCategory.Whisper&&IsOutgoingWhisper(identifier))return false;
        // Categories outside the five spoken channels are never hidden, including ones added
        // later.
        if(category!=WTChatCategory.Local&&category!=WTChatCategory.Global&&category!=WTChatCategory.Party&&category!=WTChatCategory.Clan&&category!=WTChatCategory.Whisper)return false;
        return Contains(ignored,sender);
    }

    public static bool Contains(System.Collections.Generic.IReadOnlyList<string> names,string candidate){
        string error;
        return Match(candidate,names,out error)!=null;
    }
    public static WTIgnoreResult Apply(string text,string owner,System.Collections.Generic.IEnumerable<string> onlineNames,System.Collections.Generic.IReadOnlyList<string> current){
        WTIgnoreResult result=CopyResult(current);
        string verb,rest;
        if(!TryVerb(text,out verb,out rest))return result;
        if(verb!="/ignore"&&verb!="/unignore")return result;
        result.handled=true;
        if(string.IsNullOrWhiteSpace(rest)){result.info=verb=="/ignore"?"Usage: /ignore Name":"Usage: /unignore Name";return result;}
        if(verb=="/unignore")return Remove(owner,rest.Trim(),current);
        // Ignoring needs the target online so the stored name takes its exact spelling; unignoring
        // works on offline names.
        string error,online=WTChatRouting.ResolveOnlineName(rest,onlineNames,out error);
        if(online==null){result.info=string.IsNullOrEmpty(error)?rest.Trim()+" is not online.":error;return result;}
        return Add(owner,online,current);
    }
    public static WTIgnoreResult Add(string owner,string candidate,System.Collections.Generic.IReadOnlyList<string> current){
        WTIgnoreResult result=CopyResult(current);result.handled=true;
        if(string.IsNullOrWhiteSpace(candidate)){result.info="Usage: /ignore Name";return result;}
        candidate=candidate.Trim();
        if(!string.IsNullOrEmpty(owner)&&string.Equals(candidate,owner,System.StringComparison.OrdinalIgnoreCase)){result.info="You cannot ignore yourself.";return result;}
        // Match is case-insensitive, so "bob" counts as already ignored when "Bob" is stored.
        string error,existing=Match(candidate,result.names,out error);
        if(existing!=null){result.info=existing+" is already ignored.";return result;}
        result.names.Add(candidate);result.changed=true;result.added=true;result.canonical=candidate;result.info=candidate+" is ignored.";
        return result;
    }
    public static WTIgnoreResult Remove(string owner,string candidate,System.Collections.Generic.IReadOnlyList<string> current){
        WTIgnoreResult result=CopyResult(current);result.handled=true;
        if(string.IsNullOrWhiteSpace(candidate)){result.info="Usage: /unignore Name";return result;}
        candidate=candidate.Trim();
        string error,existing=Match(candidate,result.names,out error);
        // An ambiguous name, with several case variants stored, reports that rather than removing
        // one at random.
        if(existing==null){result.info=string.IsNullOrEmpty(error)?candidate+" is not ignored.":error;return result;}
        result.names.Remove(existing);result.changed=true;result.canonical=existing;result.info=existing+" is no longer ignored.";
        return result;
    }

    public static System.Collections.Generic.List<string> Load(string owner){
        var result=new System.Collections.Generic.List<string>();if(string.IsNullOrEmpty(owner))return result;
        var roster=ReadRoster();var entry=Find(roster,owner);if(entry==null||entry.ignored==null)return result;
        for(int i=0;i<entry.ignored.Count;i++) if(!string.IsNullOrEmpty(entry.ignored[i])) result.Add(entry.ignored[i]);
        return result;
    }
    public static void Save(string owner,System.Collections.Generic.IReadOnlyList<string> ignored){
        if(string.IsNullOrEmpty(owner))return;
        var roster=ReadRoster();var entry=Find(roster,owner);
        if(entry==null){entry=new WTIgnoreCharacter{name=owner};roster.characters.Add(entry);}
        // The stored list is rebuilt on each save, dropping empty and case-duplicate names.
        entry.name=owner;entry.ignored=new System.Collections.Generic.List<string>();
        if(ignored!=null)for(int i=0;i<ignored.Count;i++) if(!string.IsNullOrEmpty(ignored[i])&&!Contains(entry.ignored,ignored[i])) entry.ignored.Add(ignored[i]);
        PlayerPrefs.SetString(PrefKey,JsonUtility.ToJson(roster));PlayerPrefs.Save();
    }

    static WTIgnoreResult CopyResult(System.Collections.Generic.IReadOnlyList<string> current){
        var result=new WTIgnoreResult{names=new System.Collections.Generic.List<string>()};if(current==null)return result;
        for(int i=0;i<current.Count;i++) if(!string.IsNullOrEmpty(current[i])) result.names.Add(current[i]);
        return result;
    }
    static string Match(string typed,System.Collections.Generic.IReadOnlyList<string> names,out string error){
        error="";if(string.IsNullOrWhiteSpace(typed)){error=typed+" is not ignored.";return null;}typed=typed.Trim();
        string exact=null,match=null;int matches=0;
        if(names!=null)for(int i=0;i<names.Count;i++){string name=names[i];if(string.IsNullOrEmpty(name))continue;if(name==typed){exact=name;continue;}if(string.Equals(name,typed,System.StringComparison.OrdinalIgnoreCase)){matches++;match=name;}}
        if(exact!=null)return exact;if(matches==1)return match;
        if(matches>1){error="More than one player matches that name.";return null;}error=typed+" is not ignored.";return null;
    }
    static bool TryVerb(string text,out string verb,out string rest){
        verb="";rest="";if(string.IsNullOrWhiteSpace(text))return false;string trimmed=text.Trim();if(!trimmed.StartsWith("/"))return false;
        int space=trimmed.IndexOf(' ');if(space<0){verb=trimmed.ToLowerInvariant();return true;}
        verb=trimmed.Substring(0,space).ToLowerInvariant();rest=trimmed.Substring(space+1).Trim();return true;
    }
    static WTIgnoreRoster ReadRoster(){
        string data=PlayerPrefs.GetString(PrefKey,"");
        if(string.IsNullOrEmpty(data))return new WTIgnoreRoster();
        // Malformed JSON or missing fields fall back to an empty roster rather than failing the
        // load.
        WTIgnoreRoster result;
        try{result=JsonUtility.FromJson<WTIgnoreRoster>(data);}catch(System.Exception){result=null;}
        if(result==null)return new WTIgnoreRoster();
        if(result.characters==null)result.characters=new System.Collections.Generic.List<WTIgnoreCharacter>();
        return result;
    }
    static WTIgnoreCharacter Find(WTIgnoreRoster roster,string owner){
        if(roster==null||roster.characters==null)return null;
        // Owners are matched ignoring case, so one character's list is shared across casings of
        // its name.
        for(int i=0;i<roster.characters.Count;i++){var entry=roster.characters[i];if(entry!=null&&string.Equals(entry.name,owner,System.StringComparison.OrdinalIgnoreCase))return entry;}
        return null;
    }
}

// Hooks for presentation effects (sound, particles) on gameplay moments.
public static class WTGameplayPresentationEvents {
    public static event System.Action<Player> PlayerRespawned;
    public static event System.Action<Player> QuestCompleted;
    public static event System.Action<Player,Vector3> ObeliskAttuned;
    public static event System.Action<Player,Vector3> ObeliskTravelDeparted;
    public static event System.Action<Player,Vector3> ObeliskTravelArrived;
    public static void RaisePlayerRespawned(Player player){PlayerRespawned?.Invoke(player);}
    public static void RaiseQuestCompleted(Player player){QuestCompleted?.Invoke(player);}
    public static void RaiseObeliskAttuned(Player player,Vector3 position){ObeliskAttuned?.Invoke(player,position);}
    public static void RaiseObeliskTravelDeparted(Player player,Vector3 position){ObeliskTravelDeparted?.Invoke(player,position);}
    public static void RaiseObeliskTravelArrived(Player player,Vector3 position){ObeliskTravelArrived?.Invoke(player,position);}
}

// Flat (yaw-only) facing checks for hostile skills.
public static class WTHostileFacing {
    public const float MinimumDot=0f;
    public const float BoundaryEpsilon=0.001f;
    public const float OverlapAllowanceMeters=0.75f;

    // Missing caster/target or overlapping bodies always count as facing.
    public static bool IsFacing(Entity caster,Entity target){
        if(caster==null||target==null)return true;
        Vector3 offset=target.transform.position-caster.transform.position;
        offset.y=0f;
        // Within 0.75 m in the plane, e.g. a horizontal offset of (0.5, 0.5) with square length
        // 0.5, bodies overlap and direction is unreliable, so facing passes.
        if(offset.sqrMagnitude<=OverlapAllowanceMeters*OverlapAllowanceMeters)return true;
        return Faces(caster.transform.forward,offset,MinimumDot);
    }

    public static bool Faces(Vector3 forward,Vector3 flatOffset,float minimumDot){
        forward.y=0f;flatOffset.y=0f;
        if(forward.sqrMagnitude<=0.0001f||flatOffset.sqrMagnitude<=0.0001f)return true;
        // With MinimumDot 0 the front half counts, and the epsilon admits a target exactly to the
        // side despite rounding.
        return Vector3.Dot(forward.normalized,flatOffset.normalized)>=minimumDot-BoundaryEpsilon;
    }

    // Yaw toward the target, only when the target is already in the front half.
    public static bool TryFlatSnapYaw(Vector3 origin,Vector3 forward,Vector3 target,out Quaternion yaw){
        yaw=Quaternion.identity;
        Vector3 offset=target-origin;
        offset.y=0f;
        if(offset.sqrMagnitude<=0.0001f)return false;
        if(!Faces(forward,offset,MinimumDot))return false;
        yaw=Quaternion.LookRotation(offset.normalized,Vector3.up);
        return true;
    }

    // Turns the player to the target while the child camera keeps its world rotation.
    public static void SnapYawToTarget(Player player){
        if(player==null||player.target==null)return;
        Quaternion yaw;
        if(!TryFlatSnapYaw(player.transform.position,player.transform.forward,player.target.transform.position,out yaw))return;
        Camera camera=player.GetComponentInChildren<Camera>();
        // The camera's world rotation is saved before turning the parent and restored after, so
        // the view does not swing with the snap.
        Quaternion cameraRotation=camera!=null?camera.transform.rotation:Quaternion.identity;
        player.transform.rotation=yaw;
        if(camera!=null)camera.transform.rotation=cameraRotation;
    }

    public static bool IsArcherChargedShot(Player player,Skill skill){
        // Skill is a struct here, so only its data is null-checked.
        if(player==null||skill.data==null)return false;
        if(player.specialization!=SpecializationId.Archer)return false;
        if(player.equipment==null||player.equipment.GetEquippedWeaponCategory()!="WeaponScoutBow")return false;
        string skillName=skill.data.name;
        return skillName=="Titan Arrow"||skillName=="Aimed Shot";
    }
}

// Timer rules for invasion markers on the map. Phase 0 runs, 1 is paused, 2 has a grace period.
public static class WTInvasionMapRules {
    public const int MaxEntries=16;

    public static double BaseRemaining(in WTInvasionMapEntry entry,double now){
        double remaining=entry.baseRemaining;
        // Time already spent in grace is not charged: a paused-then-grace entry loses base time
        // only past graceEndsAt, e.g. base 120, grace ends at 50, now 80 gives 90 left.
        if(entry.phase==0)remaining-=System.Math.Max(0d,now-entry.stateTime);
        else if(entry.phase==2&&now>entry.graceEndsAt)remaining-=now-entry.graceEndsAt;
        return System.Math.Max(0d,remaining);
    }
    public static double HardRemaining(in WTInvasionMapEntry entry,double now){return System.Math.Max(0d,entry.hardDeadlineAt-now);}
    public static double EffectiveRemaining(in WTInvasionMapEntry entry,double now){return System.Math.Min(BaseRemaining(in entry,now),HardRemaining(in entry,now));}
    public static bool IsGraceActive(in WTInvasionMapEntry entry,double now){return entry.phase==2&&now<entry.graceEndsAt;}
    public static bool IsExpired(in WTInvasionMapEntry entry,double now){return EffectiveRemaining(in entry,now)<=0d;}

    public static string FormatClock(double seconds){
        // Ceiling so a clock never reads 00:00 while time remains, e.g. 0.2 s shows 00:01 and 61.5
        // s shows 01:02. Minutes are not capped at 99, so 6000 s shows 100:00.
        int total=(int)System.Math.Ceiling(System.Math.Max(0d,seconds));
        return (total/60).ToString("00")+":"+(total%60).ToString("00");
    }

    public static void BuildLabel(in WTInvasionMapEntry entry,double now,out string line1,out string line2){
        double baseLeft=BaseRemaining(in entry,now);
        double hardLeft=HardRemaining(in entry,now);
        double left=System.Math.Min(baseLeft,hardLeft);
        // "LIMIT" marks that the hard deadline, not the phase timer, decides what is shown; a tie
        // counts as not limited.
        bool limited=hardLeft<baseLeft;
        line2=string.Empty;
        if(entry.phase==1){line1=(limited?"LIMIT · ":"PAUSED · ")+FormatClock(left);return;}
        if(IsGraceActive(in entry,now)){
            // The grace line counts down to graceEndsAt itself, while line2 shows the overall
            // clock that resumes afterwards; during grace both move, since HardRemaining keeps
            // running.
            line1="GRACE · "+FormatClock(entry.graceEndsAt-now);
            line2=(limited?"LIMIT ":"")+FormatClock(left)+(limited?"":" left");
            return;
        }
        line1=(limited?"LIMIT · ":"")+FormatClock(left);
    }

    // Copies valid entries, later duplicates of an event id replacing earlier ones, up to MaxEntries.
    public static void Normalize(WTInvasionMapEntry[] source,System.Collections.Generic.List<WTInvasionMapEntry> destination){
        destination.Clear();
        if(source==null)return;
        // The cap counts distinct event ids kept so far, so once MaxEntries are held, later
        // entries are dropped even if they would only replace an existing id.
        for(int i=0;i<source.Length&&destination.Count<MaxEntries;i++){
            var entry=source[i];
            // Event id 0 is never published by the server, so it is treated as empty; NaN
            // coordinates cannot be placed on the map.
            if(entry.eventId==0||float.IsNaN(entry.x)||float.IsNaN(entry.z))continue;
            bool replaced=false;
            for(int j=0;j<destination.Count;j++){
                if(destination[j].eventId==entry.eventId){destination[j]=entry;replaced=true;break;}
            }
            if(!replaced)destination.Add(entry);
        }
    }
}

// Server-side registry of active invasions, pushed to every online player on change.
public static class WTInvasionMapServer {
    static readonly System.Collections.Generic.Dictionary<int,WTInvasionMapEntry> active=new System.Collections.Generic.Dictionary<int,WTInvasionMapEntry>();
    static int lastEventId;

    public static int ActiveCount{get{return active.Count;}}
    /// <summary>
    /// Ids start at 1 and only grow within the process, so 0 stays free as the invalid id that
    /// Publish rejects.
    /// </summary>
    public static int AllocateEventId(){return ++lastEventId;}
    public static bool TryGet(int eventId,out WTInvasionMapEntry entry){return active.TryGetValue(eventId,out entry);}

    public static WTInvasionMapEntry[] Snapshot(){
        var snapshot=new WTInvasionMapEntry[active.Count];
        int i=0;
        foreach(var pair in active)snapshot[i++]=pair.Value;
        return snapshot;
    }
    public static void Publish(WTInvasionMapEntry entry){
        if(entry.eventId==0)return;
        // Replaces any entry with the same id, so republishing an event updates its timers rather
        // than duplicating it.
        active[entry.eventId]=entry;
        Broadcast();
    }
    public static void Remove(int eventId){if(active.Remove(eventId))Broadcast();}
    /// <summary>
    /// Unlike Remove and Publish, clients are not told; a later Broadcast or SendTo is needed for
    /// them to see the empty list.
    /// </summary>
    public static void ClearSilently(){active.Clear();}

    public static void Broadcast(){
        // Called outside a running server it does nothing, which keeps the registry usable offline
        // while targeted sends require the network.
        if(!NetworkServer.active)return;
        var snapshot=Snapshot();
        foreach(Player player in Player.onlinePlayers.Values)
            if(player!=null&&player.connectionToClient!=null)player.TargetInvasionMapSync(snapshot);
    }
    public static void SendTo(Player player){
        if(NetworkServer.active&&player!=null&&player.connectionToClient!=null)player.TargetInvasionMapSync(Snapshot());
    }
}

// Client-side copy of the active invasions; raises InvasionEnded for events that left the list.
public static class WTInvasionMapClient {
    static readonly System.Collections.Generic.List<WTInvasionMapEntry> entries=new System.Collections.Generic.List<WTInvasionMapEntry>(WTInvasionMapRules.MaxEntries);

    public static System.Collections.Generic.IReadOnlyList<WTInvasionMapEntry> Entries{get{return entries;}}
    public static int Version{get;private set;}
    public static event System.Action<WTInvasionMapEntry> InvasionEnded;

    public static void Apply(WTInvasionMapEntry[] snapshot){
        // Copied before Normalize overwrites the list so ended events can be found afterwards; on
        // the first snapshot nothing can have ended, so no events are raised.
        var previous=entries.Count>0?new System.Collections.Generic.List<WTInvasionMapEntry>(entries):null;
        WTInvasionMapRules.Normalize(snapshot,entries);
        // Version rises on every snapshot, even an identical one, so readers redraw on any sync
        // rather than on real change only.
        Version++;
        if(previous==null)return;
        foreach(var old in previous){
            bool stillActive=false;
            for(int i=0;i<entries.Count;i++){if(entries[i].eventId==old.eventId){stillActive=true;break;}}
            if(!stillActive)InvasionEnded?.Invoke(old);
        }
    }
    public static void Clear(){
        // Clearing an already empty list keeps Version, and Clear raises no InvasionEnded for the
        // dropped entries.
        if(entries.Count==0)return;
        entries.Clear();
        Version++;
    }
}
}
