using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;
using Xunit;
using Mod = global::DontStopMeNow.DontStopMeNow;

namespace DontStopMeNow.Tests
{
    //The mod's patches at work in a mission, with the settings of a user's Config.yaml.
    //Horses have a charge of 30 and a harness of 25 armour, footmen 25 armour: armour takes a fifth of a magnitude.
    public class MissionTests : GameFolderTest
    {
        /// <summary>
        /// Set by Start; _horse is the target of every Hit, and the watcher test replaces it with a
        /// second horse.
        /// </summary>
        private Mission _mission;
        private Agent _footman;
        private Agent _horse;

        //Loads the mod with these settings, and opens a mission with a footman of team 1 and an AI horse of team 2 at 6 m/s.
        private void Start(string config)
        {
            WriteConfig("Config_Version: 3\n" + config + "\n");
            _mission = LoadModule().OpenMission();
            // Drops the load message from the chat, so the tests that check the chat see only what
            // the mission printed.
            Chat.GetStringBuilder().Clear();
            _footman = Footman(1);
            _horse = Horse(2, 6f);
        }

        private static Agent Footman(int team)
        {
            Equipment equipment = new Equipment();
            equipment[EquipmentIndex.Body] = new EquipmentElement { Armor = 25f };
            return new Agent(team, equipment) { Position = new Vec3(0f, 1f) };
        }

        private static Agent Horse(int team, float speed)
        {
            Equipment equipment = new Equipment();
            equipment[EquipmentIndex.Horse] = new EquipmentElement { Charge = 30f };
            equipment[EquipmentIndex.HorseHarness] = new EquipmentElement { Armor = 25f };
            Agent horse = new Agent(team, equipment, AgentFlag.CanRear) { Velocity = new Vec3(0f, speed) };
            horse.Frame.rotation.f = new Vec3(0f, 1f);
            // The rider gives the horse its team through Mount, and it stays AI-controlled until a
            // change sets IsPlayerControlled on RiderAgent.
            new Agent(team, new Equipment()).Mount(horse);
            return horse;
        }

        //The footman's polearm thrust at the front of the horse, of 60 magnitude (48 damage), as the changes named make it.
        private void Hit(string changes = "")
        {
            Blow b = new Blow { BaseMagnitude = 60f, DamageType = DamageTypes.Pierce, StrikeType = StrikeType.Thrust, WeaponRecord = new BlowWeaponRecord { WeaponFlags = WeaponFlags.WideGrip } };
            AttackCollisionData collisionData = new AttackCollisionData { WeaponBlowDir = new Vec3(0f, -1f) };
            Agent attacker = _footman;
            // With no changes, Split gives one empty word, which matches no case and leaves the
            // default thrust.
            foreach (string change in changes.Split(' '))
            {
                switch (change)
                {
                    case "player": _horse.RiderAgent.IsPlayerControlled = true; break;
                    case "cut": b.DamageType = DamageTypes.Cut; break;
                    case "swing": b.StrikeType = StrikeType.Swing; break;
                    case "sword": b.WeaponRecord.WeaponFlags = WeaponFlags.None; break;
                    case "arrow": collisionData.IsMissile = true; break;
                    // The attacker becomes the rider of a standing team-1 horse, still an enemy of
                    // the team-2 horse that is hit.
                    case "mounted": attacker = Horse(1, 0f).RiderAgent; break;
                    case "slow": _horse.Velocity = new Vec3(0f, 3f); break;
                    case "weak": b.BaseMagnitude = 30f; break;
                    // The blow direction then matches the horse's facing of (0, 1), a hit from
                    // behind; the default (0, -1) meets the horse head-on.
                    case "behind": collisionData.WeaponBlowDir = new Vec3(0f, 1f); break;
                }
            }
            _mission.Hit(attacker, _horse, b, collisionData);
        }

        [Fact]
        public void HorseRearsWhenEveryRulePasses()
        {
            Start("RearUp: {Affect_Ai: true}");

            Hit();

            Assert.Equal(1, _horse.TimesReared);
            // 60 magnitude against the harness's 25 armour gives 60 × 100 / 125 = 48 damage, so
            // the horse keeps 100 − 48 = 52.
            Assert.Equal(52f, _horse.Health);
        }

        /// <summary>
        /// The first row keeps the default settings, under which the AI horse does not rear; each
        /// other blocking row turns on Affect_Ai and changes one thing. A Maximal_Speed of 5 is
        /// below the horse's 6 m/s, a Maximal_Damage of 40 is below the 48 damage, a weak hit does
        /// 24, and a slow horse runs at 3 m/s. The arrow row among the allowing cases also has a
        /// mounted shooter, and it still rears with only Allow_Ranged_Weapons set.
        /// </summary>
        [Theory]
        //Each family of rules stops the rear-up of the hit above, changed as named.
        [InlineData("{}", "", 0)]
        [InlineData("{Affect_Ai: true}", "player", 0)]
        [InlineData("{Affect_Ai: true}", "cut", 0)]
        [InlineData("{Affect_Ai: true}", "swing", 0)]
        [InlineData("{Affect_Ai: true}", "sword", 0)]
        [InlineData("{Affect_Ai: true}", "arrow", 0)]
        [InlineData("{Affect_Ai: true}", "mounted", 0)]
        [InlineData("{Affect_Ai: true}", "slow", 0)]
        [InlineData("{Affect_Ai: true, Maximal_Speed: 5}", "", 0)]
        [InlineData("{Affect_Ai: true}", "weak", 0)]
        [InlineData("{Affect_Ai: true, Maximal_Damage: 40}", "", 0)]
        [InlineData("{Affect_Ai: true}", "behind", 0)]
        //The settings allow what the game does not.
        [InlineData("{Affect_Player: true}", "player", 1)]
        [InlineData("{Affect_Ai: true, Allow_Cut_Damage: true, Allow_Swing_Attacks: true, Allow_All_Melee_Weapons: true}", "cut swing sword", 1)]
        [InlineData("{Affect_Ai: true, Allow_Ranged_Weapons: true}", "arrow mounted", 1)]
        [InlineData("{Affect_Ai: true, Allow_Mounted_Attacks: true}", "mounted", 1)]
        [InlineData("{Affect_Ai: true, Minimal_Speed: ~, Minimal_Damage: ~}", "slow weak", 1)]
        public void RearUpRules(string rearUp, string changes, int timesReared)
        {
            Start("RearUp: " + rearUp);

            Hit(changes);

            Assert.Equal(timesReared, _horse.TimesReared);
        }

        [Fact]
        public void HorseDoesNotRearAgainWithinTheCooldown()
        {
            Start("RearUp: {Affect_Ai: true, Cooldown: 2}");

            // The hits come at 0, 1, 2.5 and 3.5 seconds. The hit at 0 rears, 1 falls inside the
            // 2-second cooldown, 2.5 rears again, and 3.5 is only one second after that second
            // rear.
            Hit();
            _mission.Tick(1f);
            Hit();
            Assert.Equal(1, _horse.TimesReared);
            _mission.Tick(1.5f);
            Hit();
            Assert.Equal(2, _horse.TimesReared);
            _mission.Tick(1f);
            Hit();
            Assert.Equal(2, _horse.TimesReared);
        }

        [Fact]
        public void MissionWatcherForgetsRemovedHorsesAndEmptiesAtTheEnd()
        {
            Start("RearUp: {Affect_Ai: true, Cooldown: 2}");
            Hit();
            Agent removed = _horse;
            _horse = Horse(2, 6f);
            Hit();

            _mission.RemoveAgent(removed);
            Assert.Equal(new[] { _horse }, Mod.HorseCooldowns.Keys);
            _mission.EndMission();
            Assert.Empty(Mod.HorseCooldowns);
        }

        [Fact]
        public void ChargeDamageIsMultiplied()
        {
            Start("Charge: {Charge_Damage_Multiplier: 2}");

            //8 m/s on a charge of 30: 19.2 magnitude, doubled, less a fifth for the armour.
            _mission.HorseCharge(Horse(2, 8f), _footman);

            // 19.2 × 2 = 38.4, and four fifths of that is 30.72. The blow carries whole damage, so
            // 30 is taken.
            Assert.Equal(70f, _footman.Health);
        }

        [Fact]
        public void PlayersHorseHurtsItselfChargingAndTheChatSaysSo()
        {
            Start("Charge: {Damage_Player_Horse: true}");
            Agent horse = Horse(2, 8f);
            // Only the rider's flag makes this the player's horse; it is on team 2, an enemy of
            // the team-1 footman.
            horse.RiderAgent.IsPlayerControlled = true;

            _mission.HorseCharge(horse, _footman);

            //8 m/s, a Received_Damage of 10 and a charge modifier of 0.01: 6.4 magnitude, less a fifth for the harness.
            Assert.Equal(95f, horse.Health);
            // The chat shows whole numbers: 5 of the 5.12 taken, and 1 of the 1.28 the harness
            // absorbed.
            Assert.Equal("Horse received 5 charge damage (absorbed 1)\n", Chat.ToString());
        }

        /// <summary>
        /// An enemy AI horse loses 5, as in the test above. A friend of the footman, a
        /// Received_Damage of 0, or a switch meant for the other kind of rider leaves it at 100.
        /// The chat stays empty in every row: the AI horse's damage prints nothing here, and the
        /// player's row turns Print_Received_Damage off.
        /// </summary>
        [Theory]
        [InlineData("{Damage_Ai_Horses: true}", false, false, 95f)]
        [InlineData("{Damage_Ai_Horses: true}", false, true, 100f)]
        [InlineData("{Damage_Ai_Horses: true, Received_Damage: 0}", false, false, 100f)]
        [InlineData("{Damage_Ai_Horses: true}", true, false, 100f)]
        [InlineData("{Damage_Player_Horse: true}", false, false, 100f)]
        [InlineData("{Damage_Player_Horse: true, Print_Received_Damage: false}", true, false, 95f)]
        public void SelfDamageFollowsTheSwitchesAndSparesFriends(string charge, bool player, bool friend, float health)
        {
            Start("Charge: " + charge);
            // Team 1 is the footman's own team, so in that row the charge hits a friend.
            Agent horse = Horse(friend ? 1 : 2, 8f);
            horse.RiderAgent.IsPlayerControlled = player;

            _mission.HorseCharge(horse, _footman);

            Assert.Equal(health, horse.Health);
            Assert.Equal("", Chat.ToString());
        }
    }
}
