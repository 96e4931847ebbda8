/*
 * Drives the NPC quest window for three kinds of NPC, picked in Refresh by which component the NPC
 * carries: a guild board, a guild reception, or any other quest giver. The board path sorts the
 * visible quests by catalogue level and then id. It groups them into collapsible five-level bands
 * and renders one flat list of header and contract rows, reusing pooled WTNpcQuestEntry instances.
 * The reception path counts the player's unfinished guild contracts and switches between home,
 * status and report pages; the report page lists only contracts that can be completed. Button and
 * row handlers only change page, selection or band expansion, so the window shows the change at
 * the next Refresh call.
 */
using System;
using System.Collections.Generic;
using ElriTec;
using UnityEngine;
using UnityEngine.UI;

namespace quaviNix
{
    public sealed class WTNpcQuestEntry : MonoBehaviour
    {
        public Button button;
        public Text title;
        public Text state;

        /// <summary>
        /// Rows are pooled and rebound on every rebuild. If selected is null, a click does nothing.
        /// </summary>
        public void Bind(string entryTitle, string entryState, Action selected){
            title.text = entryTitle;
            state.text = entryState;
            button.onClick.SetListener(() => selected?.Invoke());
        }
    }

    /// <summary>
    /// Guild board and guild reception presentation for the NPC quests window.
    /// </summary>
    public sealed class WTNpcQuestPresentation : MonoBehaviour, INpcQuestPresentationOverride
    {
        /// <summary>
        /// These sizes are written to the root RectTransform's sizeDelta by SetWindow. The board
        /// and a report with several contracts use BoardWindow, and a single ready contract uses
        /// OneContractWindow. Reception home and the empty report message use TalkWindow, and the
        /// status page uses StatusWindow.
        /// </summary>
        static readonly Vector2 BoardWindow = new Vector2(760f, 470f);
        static readonly Vector2 TalkWindow = new Vector2(580f, 280f);
        static readonly Vector2 StatusWindow = new Vector2(580f, 320f);
        static readonly Vector2 OneContractWindow = new Vector2(580f, 430f);
        /// <summary>
        /// These are the bottom offsets set on boardMain's offsetMin.y. The reception report uses
        /// the larger value while its back navigation is shown.
        /// </summary>
        const float BoardMainBottom = 20f;
        const float ReceptionMainBottom = 72f;
        enum ReceptionPage { Home, Report, Status }

        /// <summary>Returns the first level of their five-level Adventurer Guild band.</summary>
        public static int BandStartForLevel(int level){
            level = Mathf.Max(1, level);
            return ((level - 1) / 5) * 5 + 1;
        }

        /// <summary>
        /// Holds one band, FirstLevel to FirstLevel+4, and its contracts. Callers read Contracts as
        /// read-only, while GroupContracts fills the band through MutableContracts. Band objects
        /// held in an output list survive across calls and are refilled.
        /// </summary>
        public sealed class ContractLevelBand {
            public int FirstLevel { get; private set; }
            public int LastLevel => FirstLevel + 4;
            public IReadOnlyList<ScriptableQuest> Contracts => contracts;
            internal List<ScriptableQuest> MutableContracts => contracts;
            readonly List<ScriptableQuest> contracts = new List<ScriptableQuest>();
            internal ContractLevelBand(int firstLevel){ FirstLevel = firstLevel; }
            internal void Clear(){ contracts.Clear(); }
        }

        /// <summary>
        /// First clears the contracts of every band already in output, so those band objects are
        /// reused rather than reallocated. A null quests list leaves output empty, and null entries
        /// are skipped. When it returns, no band is empty, each band is sorted by CompareCatalogue,
        /// and bands are in ascending FirstLevel order. Example: catalogue levels 3, 7 and 12 give
        /// bands starting at 1, 6 and 11.
        /// </summary>
        public static void GroupContracts(IList<ScriptableQuest> quests, List<ContractLevelBand> output){
            if (output == null) throw new ArgumentNullException(nameof(output));
            for (int i = 0; i < output.Count; ++i) output[i].Clear();
            if (quests != null) {
                for (int i = 0; i < quests.Count; ++i) {
                    ScriptableQuest quest = quests[i];
                    if (quest == null) continue;
                    int first = BandStartForLevel(quest.GuildCatalogueLevel);
                    ContractLevelBand band = null;
                    // This linear search finds an existing band with this start. A new band is
                    // appended, and the final sort fixes the order.
                    for (int j = 0; j < output.Count; ++j)
                        if (output[j].FirstLevel == first) { band = output[j]; break; }
                    if (band == null) {
                        band = new ContractLevelBand(first);
                        output.Add(band);
                    }
                    band.MutableContracts.Add(quest);
                }
            }
            // The loop runs backwards so RemoveAt does not shift entries it has not visited yet.
            // Bands left over from an earlier call that got no quests this time are dropped here.
            for (int i = output.Count - 1; i >= 0; --i) {
                if (output[i].Contracts.Count == 0) output.RemoveAt(i);
                else output[i].MutableContracts.Sort(CompareCatalogue);
            }
            output.Sort(CompareBands);
        }

        /// <summary>
        /// Convenience overload that groups into a new list.
        /// </summary>
        public static List<ContractLevelBand> GroupContracts(IList<ScriptableQuest> quests){
            var bands = new List<ContractLevelBand>();
            GroupContracts(quests, bands);
            return bands;
        }

        /// <summary>
        /// Expects bands in ascending order, as GroupContracts leaves them. It returns the band
        /// that contains the player's level. Otherwise it returns the first band when the level is
        /// below all bands, the last band when it is above all, and for a level in a gap the band
        /// with the smallest distance. Ties go to the lower band because the comparison is strict.
        /// Example: with bands 1 and 11, level 7 is 2 from band 1 (7-5) and 4 from band 11, so band
        /// 1 wins. Level 8 is 3 from each, so band 1 also wins. An empty list gives 1.
        /// </summary>
        public static int DefaultExpandedBandStart(IList<ContractLevelBand> bands, int playerLevel){
            if (bands == null || bands.Count == 0) return 1;
            int level = Mathf.Max(1, playerLevel);
            for (int i = 0; i < bands.Count; ++i) {
                ContractLevelBand band = bands[i];
                if (level >= band.FirstLevel && level <= band.LastLevel) return band.FirstLevel;
            }
            if (level < bands[0].FirstLevel) return bands[0].FirstLevel;
            if (level > bands[bands.Count - 1].LastLevel) return bands[bands.Count - 1].FirstLevel;
            int nearest = bands[0].FirstLevel;
            int nearestDistance = int.MaxValue;
            for (int i = 0; i < bands.Count; ++i) {
                ContractLevelBand band = bands[i];
                int distance = level < band.FirstLevel ? band.FirstLevel - level : level - band.LastLevel;
                if (distance < nearestDistance) { nearestDistance = distance; nearest = band.FirstLevel; }
            }
            return nearest;
        }

        /// <summary>
        /// Stores the set of expanded band starts. InitializeIfNeeded seeds exactly one default
        /// band the first time it sees a non-empty band list. After that, user toggles are kept
        /// until Reset clears both the set and the flag.
        /// </summary>
        public sealed class ContractBandExpansionState {
            readonly HashSet<int> expandedFirstLevels = new HashSet<int>();
            bool initialized;
            public bool IsExpanded(int firstLevel){ return expandedFirstLevels.Contains(firstLevel); }
            public bool InitializeIfNeeded(IList<ContractLevelBand> bands, int playerLevel){
                if (initialized || bands == null || bands.Count == 0) return false;
                expandedFirstLevels.Clear();
                expandedFirstLevels.Add(DefaultExpandedBandStart(bands, playerLevel));
                initialized = true;
                return true;
            }
            /// <summary>
            /// Returns the new state: true when the band is now expanded, false when it was
            /// collapsed.
            /// </summary>
            public bool Toggle(int firstLevel){
                if (expandedFirstLevels.Remove(firstLevel)) return false;
                expandedFirstLevels.Add(firstLevel);
                return true;
            }
            public void Reset(){ expandedFirstLevels.Clear(); initialized = false; }
        }

        /// <summary>
        /// Each value is one line of the list. A header has QuestIndex -1, and its FirstLevel
        /// identifies its band. A contract row's QuestIndex indexes visible, and in the ungrouped
        /// list FirstLevel is 0.
        /// </summary>
        struct RenderedContractRow {
            public readonly bool IsHeader;
            public readonly int QuestIndex;
            public readonly int FirstLevel;
            public RenderedContractRow(bool isHeader, int questIndex, int firstLevel){
                IsHeader = isHeader;
                QuestIndex = questIndex;
                FirstLevel = firstLevel;
            }
        }

        static int CompareBands(ContractLevelBand left, ContractLevelBand right){
            return left.FirstLevel.CompareTo(right.FirstLevel);
        }

        public Text contextTitle, rank, reputation, tokens, refreshTimer;
        public GameObject refreshGroup;
        public Transform listContent;
        public WTNpcQuestEntry entryTemplate;
        public Text contractTitle, description, status, actionLabel;
        public Button actionButton, closeButton;
        public GameObject boardStatusBar, boardMain, contractList;
        public RectTransform contractDetails;
        public GameObject receptionPanel;
        public Text receptionBody;
        public GameObject receptionHome, receptionStatusPanel;
        public Button reportButton, statusButton, goodbyeButton, backButton;
        public Text statusRank, statusReputation, statusTokens, statusActive, statusReady;
        /// <summary>
        /// This pool of row instances only grows; rows beyond the current count are deactivated.
        /// </summary>
        readonly List<WTNpcQuestEntry> rows = new List<WTNpcQuestEntry>();
        /// <summary>
        /// Refilled by CollectGuildContracts on every reception refresh. On the report page,
        /// visible refers to this same list object.
        /// </summary>
        readonly List<ScriptableQuest> ready = new List<ScriptableQuest>();
        readonly List<ContractLevelBand> contractBands = new List<ContractLevelBand>();
        readonly List<RenderedContractRow> renderedContractRows = new List<RenderedContractRow>();
        readonly ContractBandExpansionState contractBandExpansion = new ContractBandExpansionState();
        /// <summary>
        /// The list that selected and each row's QuestIndex point into. It is replaced or
        /// re-pointed on every Refresh.
        /// </summary>
        List<ScriptableQuest> visible = new List<ScriptableQuest>();
        /// <summary>
        /// An index into visible, or -1 when nothing is selected.
        /// </summary>
        int selected = -1;
        ReceptionPage page = ReceptionPage.Home;
        /// <summary>
        /// These are the authored layout values captured in Awake. SetDetailsExpanded(false) and
        /// SetMainBottom restore from them after other code changes the layout.
        /// </summary>
        Vector2 detailAnchorMin, detailAnchorMax, detailOffsetMin, detailOffsetMax, boardMainOffsetMin;

        /// <summary>
        /// Throws before anything else runs if any of the listed references is missing. The later
        /// code uses them without null checks.
        /// </summary>
        void Awake(){
            if (entryTemplate == null || listContent == null || actionButton == null || closeButton == null ||
                receptionPanel == null || receptionBody == null || receptionHome == null || receptionStatusPanel == null ||
                reportButton == null || statusButton == null || goodbyeButton == null || backButton == null ||
                boardMain == null || boardStatusBar == null || contractList == null || contractDetails == null ||
                statusRank == null || statusReputation == null || statusTokens == null || statusActive == null || statusReady == null)
                throw new InvalidOperationException("WT Guild Contracts UI is missing a required serialized presentation reference. Rebuild the City A guild window before entering Play Mode.");
            // These must be read before any layout change, or the captured values would not be the
            // authored ones.
            detailAnchorMin = contractDetails.anchorMin;
            detailAnchorMax = contractDetails.anchorMax;
            detailOffsetMin = contractDetails.offsetMin;
            detailOffsetMax = contractDetails.offsetMax;
            boardMainOffsetMin = boardMain.GetComponent<RectTransform>().offsetMin;
            closeButton.onClick.SetListener(CloseAnimated);
            goodbyeButton.onClick.SetListener(CloseAnimated);
            // Report and back also clear the selection, because the list that selected points into
            // changes with the page.
            reportButton.onClick.SetListener(() => { page = ReceptionPage.Report; selected = -1; });
            statusButton.onClick.SetListener(() => { page = ReceptionPage.Status; });
            backButton.onClick.SetListener(() => { page = ReceptionPage.Home; selected = -1; });
        }

        void CloseAnimated(){
            if (UINpcQuests.singleton != null) UINpcQuests.singleton.HideAnimated();
            else gameObject.SetActive(false);
        }

        /// <summary>
        /// Reopening the window always starts at reception home with nothing selected.
        /// </summary>
        void OnEnable(){ page = ReceptionPage.Home; selected = -1; }

        /// <summary>
        /// Does nothing when the player, the NPC or its quest list is null. A board component takes
        /// precedence over a reception component, and any other NPC gets the plain quest list.
        /// </summary>
        public void Refresh(Player player, Npc npc){
            if (player == null || npc == null || npc.quests == null) return;
            var board = npc.GetComponent<NpcAdventurerGuildBoard>();
            if (board != null) { ShowBoard(player, npc, board); return; }
            if (npc.GetComponent<NpcAdventurerGuildReception>() != null) { ShowReception(player); return; }
            ShowQuestList(player, npc, false);
        }

        /// <summary>
        /// Fills the status bar from the player's rank, reputation and tokens. It sorts visible by
        /// catalogue level and StableId before rows are built, so QuestIndex and selected refer to
        /// that order.
        /// </summary>
        void ShowBoard(Player player, Npc npc, NpcAdventurerGuildBoard board){
            ShowBoardChrome();
            contextTitle.text = "Adventurer Guild Contracts";
            rank.text = "Rank: " + player.associationRank;
            reputation.text = "Reputation: " + player.associationReputation;
            tokens.text = WTAdventurerTokens.FormatBalance(player.adventurerTokens);
            refreshGroup.SetActive(false);
            visible = npc.quests.QuestsVisibleFor(player);
            visible.Sort(CompareCatalogue);
            ShowContractRows(player, false, true);
        }

        /// <summary>
        /// Keeps visible in the order QuestsVisibleFor returns it, with no band grouping.
        /// </summary>
        void ShowQuestList(Player player, Npc npc, bool receptionTurnIn){
            ShowBoardChrome();
            contextTitle.text = "Quests";
            refreshGroup.SetActive(false);
            visible = npc.quests.QuestsVisibleFor(player);
            ShowContractRows(player, receptionTurnIn, false);
        }

        /// <summary>
        /// Resets the window to the board layout, hides all reception elements, and restores the
        /// details pane to its authored anchors.
        /// </summary>
        void ShowBoardChrome(){
            SetWindow(BoardWindow);
            SetMainBottom(BoardMainBottom);
            receptionPanel.SetActive(false);
            ShowReceptionNav(false, false);
            boardStatusBar.SetActive(true);
            boardMain.SetActive(true);
            contractList.SetActive(true);
            SetDetailsExpanded(false);
        }

        /// <summary>
        /// CollectGuildContracts runs on every page, so the status counts and the ready list are
        /// current. On the report page, no ready contract shows a message. One ready contract is
        /// auto-selected, the list is hidden, and the details fill the main area. Several ready
        /// contracts show the list beside the details.
        /// </summary>
        void ShowReception(Player player){
            contextTitle.text = "Guild Reception";
            refreshGroup.SetActive(false);
            boardStatusBar.SetActive(false);
            int active = CollectGuildContracts(player);
            if (page == ReceptionPage.Home) {
                ShowConversation(TalkWindow, true, false, false, false);
                receptionBody.text = "Welcome back. What can I help you with?";
                return;
            }
            if (page == ReceptionPage.Status) {
                ShowConversation(StatusWindow, false, true, false, true);
                statusRank.text = "Rank: " + player.associationRank;
                statusReputation.text = "Reputation: " + player.associationReputation;
                statusTokens.text = WTAdventurerTokens.FormatBalance(player.adventurerTokens);
                statusActive.text = "Active contracts: " + active;
                statusReady.text = "Ready to report: " + ready.Count;
                return;
            }
            if (ready.Count == 0) {
                ShowConversation(TalkWindow, false, false, false, true);
                receptionBody.text = "You don't have a completed contract ready to report.";
                return;
            }
            // With several contracts, a selection outside the range, for example after a turn-in
            // shrinks the list, is cleared.
            if (ready.Count == 1) selected = 0;
            else if (selected < 0 || selected >= ready.Count) selected = -1;
            // visible now refers to the same list object as ready, so the next
            // CollectGuildContracts call, which clears ready, also empties visible.
            visible = ready;
            SetWindow(ready.Count == 1 ? OneContractWindow : BoardWindow);
            SetMainBottom(ReceptionMainBottom);
            receptionPanel.SetActive(false);
            boardMain.SetActive(true);
            contractList.SetActive(ready.Count > 1);
            SetDetailsExpanded(ready.Count == 1);
            ShowReceptionNav(true, false);
            ShowContractRows(player, true, false);
        }

        /// <summary>
        /// home shows the home buttons and the body text, and statusPage shows the status panel.
        /// The body is also shown on plain message pages. Back appears when navigation is set off
        /// the home page, and goodbye on home or with navigation. Example: the status page passes
        /// (false, true, false, true), so back and goodbye appear and the body is hidden.
        /// </summary>
        void ShowConversation(Vector2 size, bool home, bool statusPage, bool reportList, bool navigation){
            SetWindow(size);
            receptionPanel.SetActive(!reportList);
            receptionHome.SetActive(home);
            receptionStatusPanel.SetActive(statusPage);
            receptionBody.gameObject.SetActive(home || (!statusPage && !reportList));
            boardMain.SetActive(false);
            ShowReceptionNav(navigation && !home, home || navigation);
        }

        /// <summary>
        /// Goodbye alone is centred across 0.18–0.82 of the bar. Next to back it sits in the right
        /// part, 0.66–0.98. The shared parent is hidden when neither button shows.
        /// </summary>
        void ShowReceptionNav(bool showBack, bool showGoodbye){
            backButton.transform.parent.gameObject.SetActive(showBack || showGoodbye);
            backButton.gameObject.SetActive(showBack);
            goodbyeButton.gameObject.SetActive(showGoodbye);
            RectTransform rt = goodbyeButton.GetComponent<RectTransform>();
            if (showGoodbye && !showBack) { rt.anchorMin = new Vector2(.18f, .08f); rt.anchorMax = new Vector2(.82f, .92f); }
            else { rt.anchorMin = new Vector2(.66f, .08f); rt.anchorMax = new Vector2(.98f, .92f); }
        }

        /// <summary>
        /// Counts unfinished quests whose name resolves to an association contract, and adds those
        /// that CanComplete accepts to ready. The returned active count includes the ready ones.
        /// Quests that do not resolve are skipped.
        /// </summary>
        int CollectGuildContracts(Player player){
            ready.Clear();
            int active = 0;
            for (int i = 0; i < player.quests.quests.Count; ++i) {
                Quest q = player.quests.quests[i];
                if (q.completed) continue;
                ScriptableQuest data = WTAdventurerGuildContractBoard.ResolveQuest(q.name);
                if (data == null || !data.IsAssociationContract) continue;
                ++active;
                if (player.quests.CanComplete(q.name)) ready.Add(data);
            }
            return active;
        }

        /// <summary>
        /// When the selection is out of range after the rebuild, placeholder text is shown. The
        /// action button is hidden, disabled and stripped of listeners, so no handler from an
        /// earlier contract can fire.
        /// </summary>
        void ShowContractRows(Player player, bool readyOnly, bool groupedCatalogue){
            BuildRows(player, readyOnly, groupedCatalogue);
            if (selected < 0 || selected >= visible.Count) {
                contractTitle.text = visible.Count == 0 ? "No contracts available" : "Select a contract";
                description.text = visible.Count == 0
                    ? "No relevant contracts are currently available here."
                    : "Select a contract to view objectives and rewards.";
                status.text = string.Empty;
                actionLabel.text = string.Empty;
                actionButton.gameObject.SetActive(false);
                actionButton.interactable = false;
                actionButton.onClick.RemoveAllListeners();
                return;
            }
            ShowContractDetails(player, visible[selected], readyOnly);
        }

        /// <summary>
        /// In grouped mode it regroups visible into the reused contractBands. It sets the default
        /// expansion once from the player's level, or from 1 when there is no level component. It
        /// then emits one header per band and contract rows only for expanded bands. Ungrouped mode
        /// emits one row per visible quest.
        /// </summary>
        void BuildRows(Player player, bool readyOnly, bool groupedCatalogue){
            renderedContractRows.Clear();
            if (groupedCatalogue) {
                GroupContracts(visible, contractBands);
                int playerLevel = player.level != null ? player.level.current : 1;
                contractBandExpansion.InitializeIfNeeded(contractBands, playerLevel);
                for (int b = 0; b < contractBands.Count; ++b) {
                    ContractLevelBand band = contractBands[b];
                    renderedContractRows.Add(new RenderedContractRow(true, -1, band.FirstLevel));
                    if (!contractBandExpansion.IsExpanded(band.FirstLevel)) continue;
                    for (int c = 0; c < band.Contracts.Count; ++c) {
                        // Rows store an index into visible rather than the quest, so a row click
                        // can set selected directly.
                        int questIndex = visible.IndexOf(band.Contracts[c]);
                        if (questIndex >= 0) renderedContractRows.Add(new RenderedContractRow(false, questIndex, band.FirstLevel));
                    }
                }
            } else {
                for (int i = 0; i < visible.Count; ++i) renderedContractRows.Add(new RenderedContractRow(false, i, 0));
            }
            // The pool grows to the needed count. Leftover rows are deactivated in the loop below,
            // not destroyed.
            while (rows.Count < renderedContractRows.Count) {
                var entry = Instantiate(entryTemplate, listContent);
                entry.gameObject.SetActive(true);
                rows.Add(entry);
            }
            for (int i = 0; i < rows.Count; ++i) {
                bool visibleRow = i < renderedContractRows.Count;
                rows[i].gameObject.SetActive(visibleRow);
                if (!visibleRow) continue;
                RenderedContractRow row = renderedContractRows[i];
                if (row.IsHeader) {
                    ContractLevelBand band = null;
                    for (int b = 0; b < contractBands.Count; ++b)
                        if (contractBands[b].FirstLevel == row.FirstLevel) { band = contractBands[b]; break; }
                    if (band == null) { rows[i].gameObject.SetActive(false); continue; }
                    bool expanded = contractBandExpansion.IsExpanded(band.FirstLevel);
                    // The localized label gets the band's first and last level; for example band 6
                    // passes 6 and 10.
                    string label = WTLocalization.Get("ui.contract_level_range", band.FirstLevel, band.LastLevel);
                    string prefix = expanded ? "▼ " : "▶ ";
                    int firstLevel = band.FirstLevel;
                    // firstLevel is copied to a local so that each header's lambda captures its
                    // own band start.
                    rows[i].Bind(prefix + label, string.Empty, () => ToggleContractBand(firstLevel));
                    rows[i].title.fontStyle = FontStyle.Bold;
                    rows[i].state.fontStyle = FontStyle.Normal;
                    var header = rows[i].GetComponent<Image>();
                    if (header != null) header.color = expanded ? new Color(.22f,.27f,.33f,1f) : new Color(.15f,.18f,.22f,1f);
                    continue;
                }
                ScriptableQuest data = visible[row.QuestIndex];
                int existing = player.quests.GetIndexByName(data.StableId);
                bool active = existing >= 0 && !player.quests.quests[existing].completed;
                WTGuildContractLockReason reason = data.IsAssociationContract
                    ? WTGuildContractRules.Classify(player, data)
                    : WTGuildContractLockReason.None;
                // Ready rows always read as complete. Guild contracts take their text from the
                // rule classification, and other quests show in progress, available or
                // unavailable.
                string rowStatus = readyOnly ? "Contract complete"
                    : (data.IsAssociationContract ? WTGuildContractRules.StatusText(reason) : (active ? "In Progress" : player.quests.CanAccept(data) ? "Available" : "Unavailable"));
                string levelPrefix = data.IsAssociationContract && data.GuildCatalogueLevel > 0
                    ? "Lv " + data.GuildCatalogueLevel + " · " : string.Empty;
                // The click only sets selected, and the highlight and details follow at the next
                // Refresh.
                int copy = row.QuestIndex;
                rows[i].Bind(levelPrefix + data.DisplayName,
                    rowStatus,
                    () => selected = copy);
                rows[i].title.fontStyle = FontStyle.Normal;
                rows[i].state.fontStyle = FontStyle.Normal;
                var image = rows[i].GetComponent<Image>();
                // Contracts locked for any reason other than AboveLevel are greyed, so above-level
                // contracts keep the normal colour. The selected row gets the amber highlight
                // whatever its lock state.
                bool lockedAudit = data.IsAssociationContract && reason != WTGuildContractLockReason.None
                    && reason != WTGuildContractLockReason.AboveLevel;
                if (image != null) image.color = copy == selected ? new Color(.34f,.24f,.11f,1f)
                    : (lockedAudit ? new Color(.18f,.18f,.18f,.55f) : new Color(.13f,.14f,.16f,1f));
            }
        }

        /// <summary>
        /// Toggle returns true when the band is now expanded. So the selection is cleared only when
        /// the band holding the selected contract is collapsed, keeping the details from showing a
        /// hidden row.
        /// </summary>
        void ToggleContractBand(int firstLevel){
            bool wasExpanded = contractBandExpansion.Toggle(firstLevel);
            if (!wasExpanded && selected >= 0 && selected < visible.Count &&
                BandStartForLevel(visible[selected].GuildCatalogueLevel) == firstLevel)
                selected = -1;
        }

        /// <summary>
        /// The tooltip comes from the player's active quest when there is one, so it includes
        /// current progress. Otherwise a new Quest built from the data is used. The three branches
        /// are turn-in, accept and in progress.
        /// </summary>
        void ShowContractDetails(Player player, ScriptableQuest data, bool readyOnly){
            int index = player.quests.GetIndexByName(data.StableId);
            bool active = index >= 0 && !player.quests.quests[index].completed;
            contractTitle.text = data.DisplayName;
            Quest detailQuest = active ? player.quests.quests[index] : new Quest(data);
            description.text = "CONTRACT DETAILS\n\n" + detailQuest.ToolTip(player);
            actionButton.gameObject.SetActive(true);
            if (readyOnly) {
                bool canTurnIn = player.quests.CanComplete(data.StableId);
                status.text = "Contract complete";
                actionLabel.text = "TURN IN";
                actionButton.gameObject.SetActive(canTurnIn);
                actionButton.interactable = canTurnIn;
                string questId = data.StableId;
                // canTurnIn is worked out now and captured. The handler checks it again and sends
                // the completion by StableId.
                actionButton.onClick.SetListener(() => { if (canTurnIn) player.quests.CmdCompleteByIdentity(questId); });
            } else if (!active) {
                WTGuildContractLockReason reason = data.IsAssociationContract
                    ? WTGuildContractRules.Classify(player, data)
                    : WTGuildContractLockReason.None;
                // Accepting needs no lock reason and CanAccept to pass; non-guild quests always
                // have reason None. When the contract cannot be accepted, the button stays visible
                // but cannot be clicked.
                bool canAccept = reason == WTGuildContractLockReason.None && player.quests.CanAccept(data);
                status.text = data.IsAssociationContract
                    ? WTGuildContractRules.StatusText(reason)
                    : (canAccept ? "Available contract" : "Requirements not met");
                actionLabel.text = "ACCEPT CONTRACT";
                actionButton.interactable = canAccept;
                string identity = data.StableId;
                actionButton.onClick.SetListener(() => player.quests.CmdAcceptByIdentity(identity));
            } else {
                status.text = "Contract in progress — turn in at the Guild Receptionist.";
                actionLabel.text = "IN PROGRESS";
                actionButton.gameObject.SetActive(false);
                actionButton.interactable = false;
                actionButton.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// StableId breaks ties between equal levels with an ordinal compare, so the order is the
        /// same on every call. Example: two level 3 contracts "b" and "c" come in that order, both
        /// after every level 2 contract.
        /// </summary>
        static int CompareCatalogue(ScriptableQuest left, ScriptableQuest right){
            int byLevel = left.GuildCatalogueLevel.CompareTo(right.GuildCatalogueLevel);
            return byLevel != 0 ? byLevel : string.CompareOrdinal(left.StableId, right.StableId);
        }

        void SetWindow(Vector2 size){ ((RectTransform)transform).sizeDelta = size; }
        /// <summary>
        /// Only the y of the captured offsetMin is replaced, so the authored horizontal offset
        /// stays.
        /// </summary>
        void SetMainBottom(float bottom){ RectTransform main = boardMain.GetComponent<RectTransform>(); Vector2 min = boardMainOffsetMin; min.y = bottom; main.offsetMin = min; }
        /// <summary>
        /// Expanding stretches the details over their whole parent with zero offsets. Collapsing
        /// restores the anchors and offsets captured in Awake.
        /// </summary>
        void SetDetailsExpanded(bool expanded){
            if (expanded) {
                contractDetails.anchorMin = Vector2.zero;
                contractDetails.anchorMax = Vector2.one;
                contractDetails.offsetMin = Vector2.zero;
                contractDetails.offsetMax = Vector2.zero;
            } else {
                contractDetails.anchorMin = detailAnchorMin;
                contractDetails.anchorMax = detailAnchorMax;
                contractDetails.offsetMin = detailOffsetMin;
                contractDetails.offsetMax = detailOffsetMax;
            }
        }
    }
}
