using System.Linq;
using ElriTec;
using quaviNix;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Game.Tests
{
    // The combat presentation the prefabs hold, read where the screen cannot show it: damage
    // numbers, the animator's parameters, the music, name plates and health bars, effects and
    // weapon models.
    [Collection("Engine")]
    public class PresentationTests
    {
        [Fact]
        public void AFightWithTheWolfIsShownNamedAndScored()
        {
            using (Frontend frontend = Adventure.Enter())
            {
                Player hero = Player.localPlayer;
                Monster wolf = Adventure.Wolf;
                Animator animator = hero.GetComponent<Animator>();
                frontend.Do("wait 1");
                Assert.True(Music("Wanderer's Trail").volume > 0);
                // the name plate's readability scale falls on its group, not on the hero
                Assert.Equal(Vector3.one, hero.transform.localScale);

                // walking: the animation bridge hands the controller the move direction
                frontend.Do("hold W");
                frontend.Do("wait 0.5");
                Assert.True(animator.GetFloat("WT_MoveZ") > 0.5f);
                frontend.Do("release W");

                int dealt = 0;
                wolf.combat.onServerReceivedDamage.AddListener((attacker, amount) => dealt = amount);
                Adventure.Approach(frontend, hero, wolf);
                frontend.Do("click Wolf");
                frontend.RunUntil(() => dealt > 0);
                // the hit's number over the wolf; the swing's cast speed on the animator
                Assert.Contains(dealt.ToString(), Object.FindObjectsByType<TextMeshFadeAlpha>(FindObjectsInactive.Exclude).Select(p => p.textMesh.text));
                Assert.Equal(1.15f, animator.GetFloat("WT_AA_SPEED"));
                frontend.Do("wait 0.5");
                Assert.True(Music("Marauders").volume > 0);
                // a weapon skill's hit plays the built catalog's steel impact on the wolf
                Adventure.CastFromSkillBook(frontend, "Sweeping Guard");
                frontend.Do("wait 0.5");
                WTSkillVfxPlayback impact = Object.FindAnyObjectByType<WTSkillVfxPlayback>(FindObjectsInactive.Exclude);
                Assert.Equal("WT_Alpha_SteelImpact(Clone)", impact.name);
                Assert.Equal(WTSkillVfx.BodyCenter(wolf), impact.transform.position);

                // the wolf's plate and bar; a Champion's name carries its tier's prefix
                Assert.Equal("Lv. 1  Wolf", Overlay(wolf, "NameOverlay").text);
                Assert.Equal(wolf.health.Percent(), wolf.transform.Find("WT_HealthBar/Segment_1/Fill").GetComponent<Image>().fillAmount);
                wolf.GetComponent<MonsterThreatController>().ConfigureSpawnTier(MonsterSpawnRewardTier.Champion);
                frontend.Do("wait 0.1");
                Assert.Equal("Lv. 1  Demon-Marked Wolf", Overlay(wolf, "NameOverlay").text);
                Assert.Contains("\"Demon-Marked Wolf - Lv. 1\"", frontend.Show());

                // the Npcs' plates: the name, and the guild's line just below it
                Component receptionist = GameObject.Find("Guild Receptionist").transform;
                Assert.Equal("Guild Receptionist", Overlay(receptionist, "NameOverlay").text);
                Assert.Equal("<Adventurers' Guild>", Overlay(receptionist, "WT Secondary Nameplate").text);
                Assert.InRange(Overlay(receptionist, "WT Secondary Nameplate").rectTransform.anchoredPosition.y, -5f, 0f);

                // the falchion in hand, mirrored into the off hand
                Assert.NotNull(hero.transform.Find("WeaponSocket_L/Warrior D1 Falchion_OffHand"));
            }
        }

        // An Acolyte's Mend on itself plays the standard heal impact (Prayer's Blessing), which
        // follows the healed and leaves its networked playback to the server.
        [Fact]
        public void AMendPlaysTheHealImpact()
        {
            using (Frontend frontend = Adventure.Enter(4))
            {
                Player hero = Player.localPlayer;
                hero.health.current = 100;
                Adventure.CastFromSkillBook(frontend, "Mend");
                frontend.Do("wait 0.5");
                OneTimeTargetSkillEffect impact = Object.FindAnyObjectByType<OneTimeTargetSkillEffect>(FindObjectsInactive.Exclude);
                Assert.Equal("Blessing(Clone)", impact.name);
                Assert.False(impact.enabled);
                Assert.Equal(hero.collider.bounds.center, impact.transform.position);
            }
        }

        // A Frenzy Claws Rogue equips its claws from the bag: a claw for each hand, which the
        // holster draws into both hands for the attack.
        [Fact]
        public void ARoguesClawsAreAPairInBothHands()
        {
            using (Frontend frontend = Adventure.Enter(1, spec: "B"))
            {
                Player hero = Player.localPlayer;
                frontend.Do("key I");
                frontend.Do("click InventorySlot(Clone)/" + InWorld.SlotOf(hero, "Warrior D1 Claws"));
                frontend.Do("wait 0.5");
                PairedClawPresentation claws = hero.GetComponentInChildren<PairedClawPresentation>();
                Assert.True(claws.HasBoth);
                Assert.Equal(claws.LeftClaw.gameObject, hero.GetComponent<WTWeaponHolsterPresentation>().OffHandVisualObject);

                Monster wolf = Adventure.Wolf;
                Adventure.Approach(frontend, hero, wolf);
                frontend.Do("click Wolf");
                frontend.Do("wait 1.5");
                Assert.Equal("WeaponSocket_R", claws.RightClaw.parent.name);
                Assert.Equal("WeaponSocket_L", claws.LeftClaw.parent.name);
            }
        }

        // The background music's source of this track.
        internal static AudioSource Music(string track)
        {
            return GameObject.Find("WT_AlphaBackgroundMusic").GetComponents<AudioSource>().Single(source => source.clip != null && source.clip.name == track);
        }

        static TMP_Text Overlay(Component entity, string name)
        {
            return entity.GetComponentsInChildren<TMP_Text>(true).Single(text => text.name == name);
        }
    }
}
