/*
 * Each frame this counts the allies that WTPartyTargetResolver names for the local player's party
 * and keeps one slot per ally under memberContent. A slot is filled from the ally's Player when
 * TryResolveObserved returns one. Slots it cannot resolve show empty bars at UnseenAlpha. The
 * whole panel hides while the local player is missing, has no party component or is not in a
 * party.
 */
using ElriTec;
using UnityEngine;

namespace quaviNix
{
    /// <summary>
    /// The allies of the local player's party, at most four, with health and mana. Allies far
    /// away, or not seen here at all, fade out along alphaCurve (distance over 90 units, 0..1).
    /// </summary>
    public class UIPartyHUD : MonoBehaviour
    {
        public GameObject panel;
        public UIPartyHUDMemberSlot slotPrefab;
        public Transform memberContent;
        public AnimationCurve alphaCurve = new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0.4f));

        const float FadeDistance = 90f;
        const float UnseenAlpha = 0.38f;

        void Update()
        {
            Player player = Player.localPlayer;
            if (player == null || player.party == null || !player.party.InParty())
            {
                panel.SetActive(false);
                return;
            }
            panel.SetActive(true);

            int count = 0;
            // Names are counted from slot 0 upward until MemberNameAt returns null or the cap is
            // reached, so count is the number of leading named slots.
            while (count < WTPartyTargetResolver.MaximumAllyFrames &&
                   WTPartyTargetResolver.MemberNameAt(player.party.party, player.name, count) != null)
                ++count;

            // The loop below reads children 0 to count-1, so it relies on BalancePrefabs leaving
            // at least count slot children under memberContent.
            UIUtils.BalancePrefabs(slotPrefab.gameObject, count, memberContent);
            for (int i = 0; i < count; ++i)
            {
                UIPartyHUDMemberSlot slot = memberContent.GetChild(i).GetComponent<UIPartyHUDMemberSlot>();
                slot.nameText.text = WTPartyTargetResolver.MemberNameAt(player.party.party, player.name, i);
                float alpha = UnseenAlpha;
                if (WTPartyTargetResolver.TryResolveObserved(player, i, out Player member))
                {
                    if (slot.levelText != null) slot.levelText.text = member.level.current.ToString();
                    slot.healthSlider.value = member.health.Percent();
                    slot.manaSlider.value = member.mana.Percent();
                    // Distance is scaled to 0..1 over FadeDistance. An ally 45 units away gives
                    // 0.5, which the default curve (zero tangents) maps to 0.7. At 90 units or
                    // more the value is 1, which maps to 0.4.
                    float distance = Mathf.Clamp01(Vector3.Distance(player.transform.position, member.transform.position) / FadeDistance);
                    alpha = Mathf.Clamp01(alphaCurve.Evaluate(distance));
                }
                else
                {
                    if (slot.levelText != null) slot.levelText.text = "";
                    slot.healthSlider.value = 0f;
                    slot.manaSlider.value = 0f;
                }
                if (slot.group != null) slot.group.alpha = alpha;
            }
        }
    }
}
