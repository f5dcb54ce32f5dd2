using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.MountAndBlade;
using TaleWorlds.Library;
using TaleWorlds.Core;

namespace DontStopMeNow
{
    /// <summary>
    /// Submodule entry point. It loads the settings and applies the Harmony patches below, and
    /// every patch reads the static Settings.
    /// </summary>
    public class DontStopMeNow : MBSubModuleBase
    {
        /// <summary>
        /// Only HandleError with continueExecution false clears this. Once cleared, the load
        /// message and the per-mission watcher are both skipped.
        /// </summary>
        private static bool _continueExecution = true;
        private static string _errorMessage;

        internal static SettingsManager.Settings Settings { get; set; }
        internal static Dictionary<Agent, float> HorseCooldowns { get; set; }


        /// <summary>
        /// Appends an entry to Errors.txt, a path relative to the working directory. customMessage
        /// may be null, but exception is dereferenced and must not be.
        /// </summary>
        internal static void HandleError(string customMessage, Exception exception, bool continueExecution)
        {
            _errorMessage = customMessage;
            _continueExecution = continueExecution;

            // The true argument opens the file in append mode, so earlier entries are kept.
            using (StreamWriter w = new StreamWriter(@"../../Modules/DontStopMeNow/Errors.txt", true))
            {
                w.WriteLine("[" + DateTime.Now.ToString() + "]");
                if (customMessage != null)
                {
                    w.WriteLine(customMessage);
                }
                w.WriteLine(exception.Message);
                if (exception.InnerException != null)
                {
                    w.WriteLine(exception.InnerException.Message);
                }
                w.WriteLine("");
            }
        }


        protected override void OnSubModuleLoad()
        {
            // Turns on Harmony's debug log for every patch applied by this module.
            Harmony.DEBUG = true;
            try
            {
                // Settings load before PatchAll. If loading throws, PatchAll is skipped, so no
                // patch ever runs with Settings still null.
                Settings = SettingsManager.LoadSettings();
                (new Harmony("com.melnovan.bannerlord.dontstopmenow")).PatchAll();
            }
            catch (Exception exception)
            {
                HandleError("Failed to load Don't Stop Me Now.", exception, false);
            }
        }

        /// <summary>
        /// Shows the version on success or the stored error otherwise. A failure recorded with a
        /// null message shows nothing.
        /// </summary>
        protected override void OnBeforeInitialModuleScreenSetAsRoot()
        {
            if (_continueExecution)
            {
                ModuleInfo moduleInfo = new ModuleInfo();
                moduleInfo.Load("DontStopMeNow");
                InformationManager.DisplayMessage(new InformationMessage("Loaded Don't Stop Me Now " + moduleInfo.Version.ToString() + "."));
            }
            else if (_errorMessage != null)
            {
                InformationManager.DisplayMessage(new InformationMessage(_errorMessage));
            }
        }

        /// <summary>
        /// The watcher is only added when loading succeeded, so HorseCooldowns only exists in that
        /// case.
        /// </summary>
        public override void OnMissionBehaviourInitialize(Mission mission)
        {
            if (_continueExecution)
            {
                mission.AddMissionBehaviour(new MissionWatcher());
            }
        }

        /// <summary>
        /// Owns HorseCooldowns for one mission. It creates the dictionary on creation, clears it at
        /// the end, and drops each agent as it leaves the mission. Remove on an absent key does
        /// nothing.
        /// </summary>
        private class MissionWatcher : MissionBehaviour
        {
            public override MissionBehaviourType BehaviourType { get; } = MissionBehaviourType.Other;

            public override void OnCreated()
            {
                HorseCooldowns = new Dictionary<Agent, float>();
            }

            protected override void OnEndMission()
            {
                HorseCooldowns.Clear();
            }

            public override void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
            {
                HorseCooldowns.Remove(affectedAgent);
            }
        }

        /// <summary>
        /// Runs after the vanilla computation and scales the charge magnitude it produced. A
        /// multiplier of 1 keeps vanilla, and 0 removes it.
        /// </summary>
        [HarmonyPatch(typeof(Mission), "ComputeBlowMagnitudeFromHorseCharge")]
        private static class ComputeBlowMagnitudeFromHorseChargePatch
        {
            [HarmonyPostfix]
            private static void ComputeBlowMagnitudeFromHorseChargePostfix(ref float specialMagnitude)
            {
                specialMagnitude *= Settings.Charge.Charge_Damage_Multiplier;
            }
        }

        [HarmonyPatch(typeof(Mission), "ChargeDamageCallback")]
        private static class ChargeDamageCallbackPatch
        {
            /// <summary>
            /// Here the charging horse is the attacker. The prefix returns void, so the vanilla
            /// callback still runs afterwards. The prefix only adds a second blow aimed at the
            /// horse itself.
            /// </summary>
            [HarmonyPrefix]
            private static void ChargeDamageCallbackPrefix(ref AttackCollisionData collisionData, Blow b, Agent attacker, Agent victim)
            {
                //If Received_Damage == 0 or the attacker isn't an enemy or the horse isn't valid, do nothing.
                if (Settings.Charge.Received_Damage == 0 || !attacker.IsEnemyOf(victim) || !IsValidHorse(attacker))
                {
                    return;
                }

                //This pulls up the most up to date formulae used in calculating charge damages.
                StrikeMagnitudeCalculationModel strikeMagnitudeModel = Game.Current.BasicModels.StrikeMagnitudeModel;

                //These just calculate how hard this horse collided with the other agent.
                Vec3 attackerDir = attacker.GetMovementDirection();
                // dot is the cosine between the horse's heading and the direction from the
                // collision point to the victim.
                Vec2 collisionToVictim = victim.Position.AsVec2 - collisionData.CollisionGlobalPosition.AsVec2;
                collisionToVictim.Normalize();
                float dot = Vec2.DotProduct(collisionToVictim, attackerDir.AsVec2);
                // The victim's velocity is projected onto the horse's heading before being
                // subtracted, so only the closing speed along that heading counts.
                float relativeVelocityMagnitude = (attacker.Velocity - victim.Velocity.ProjectOnUnitVector(attackerDir)).Length * dot;

                //Here the collision energy is calculated then multiplied by the given values. It's stored in magnitude.
                float magnitude = relativeVelocityMagnitude * relativeVelocityMagnitude * dot
                    * Settings.Charge.Received_Damage * Settings.Charge.Charge_Damage_Multiplier
                    * RetrieveModelMountChargeDamageModifier(attacker);

                //This is fed into the strike magnitude calculation model to get the inflicted and absorbed damage.
                int inflictedDamage = (int)strikeMagnitudeModel.ComputeRawDamage(DamageTypes.Blunt, magnitude, attacker.GetBaseArmorEffectivenessForBodyPart(BoneBodyPartType.None), 1f);
                // The same blow computed against zero armor, minus the armored result. For
                // example, 40 unarmored and 28 armored gives 12 absorbed.
                int absorbedDamage = (int)strikeMagnitudeModel.ComputeRawDamage(DamageTypes.Blunt, magnitude, 0f, 1f) - inflictedDamage;

                // The blow is only registered when it deals positive damage.
                if(inflictedDamage > 0)
                {
                    //This updates the blow before registering it
                    //Missing information here:
                    //BoneIndex, StrikeType, IsFalternativeAttack, SwingDirection, Direction, Position, VictimBodyPart, DamageCalculated (true), AttackType, GetRealBlowSide, VictimBodyPart, InflictedDamage, SelfInflictedDamage and AbsorbedByArmor
                    //The AttackCollisionData was maybe a bit aggressive when filling in the variables.
                    //But it works so whatever.
                    b.BaseMagnitude = magnitude;
                    b.MovementSpeedDamageModifier = collisionData.MovementSpeedDamageModifier;
                    b.InflictedDamage = inflictedDamage;
                    b.SelfInflictedDamage = collisionData.SelfInflictedDamage;
                    b.AbsorbedByArmor = absorbedDamage;
                    b.DamageCalculated = true;
                    // Registers the blow on the horse, so the charge damages the charger.
                    attacker.RegisterBlow(b);

                    //This will print the damage received in the in game chat box.
                    if (Settings.Charge.Print_Received_Damage && (attacker.RiderAgent?.IsPlayerControlled ?? false))
                    {
                        InformationManager.DisplayMessage(new InformationMessage("Horse received " + inflictedDamage.ToString() + " charge damage (absorbed " + absorbedDamage.ToString() + ")"));
                    }
                }
            }

            //Check whether a horse is valid to self-damage when charging.
            private static bool IsValidHorse(Agent horse)
            {
                // A horse with no rider falls to the else branch and counts as an AI horse.
                if (horse.RiderAgent?.IsPlayerControlled ?? false)
                {
                    if (!Settings.Charge.Damage_Player_Horse)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!Settings.Charge.Damage_Ai_Horses)
                    {
                        return false;
                    }
                }
                return true;
            }

            //This duplicate a formula found in Mission to retrieve the multiplication factor for the horse charge energy.
            //Albeit a shortened one since my implementation deals with horse armor.
            private static float RetrieveModelMountChargeDamageModifier(Agent mount)
            {
                // Divides the mount's driven charge damage by its base charge from horse plus
                // harness. For example, 24 / 20 = 1.2.
                Equipment spawnEquipment = mount.SpawnEquipment;
                EquipmentElement horse = spawnEquipment[EquipmentIndex.Horse];
                EquipmentElement harness = spawnEquipment[EquipmentIndex.HorseHarness];

                float baseHorseCharge = horse.GetBaseHorseCharge(harness);
                return mount.GetAgentDrivenPropertyValue(DrivenProperty.MountChargeDamage) / baseHorseCharge;
            }
        }

        /// <summary>
        /// Decides MakesRear on every blow to a rear-capable victim. Every failed check clears the
        /// flag and the flag is set only when all pass, so vanilla's own choice is replaced either
        /// way.
        /// </summary>
        [HarmonyPatch(typeof(Mission), "RegisterBlow")]
        private static class RegisterBlowPatch
        {
            [HarmonyPrefix]
            private static void RegisterBlowPrefix(Agent attacker, Agent victim, ref Blow b, ref AttackCollisionData collisionData)
            {
                //If the victim somehow doesn't exist or can't rear up then do nothing.
                if(!(victim?.GetAgentFlags().HasFlag(AgentFlag.CanRear) ?? false))
                {
                    return;
                }

                //The flag indicates whether the horse rears up.
                //It's taken away as soon as one of the conditions isn't met, and set only if all of them are.
                if (!IsValidVictim(victim))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                if (!IsValidDamageType(b.DamageType) || !IsValidStrikeType(b.StrikeType))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                if (!IsValidWeaponType(collisionData, b.WeaponRecord))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                // Missiles bypass this check, so Allow_Mounted_Attacks only restricts melee from a
                // mounted attacker.
                if(!collisionData.IsMissile && attacker.MountAgent != null && !Settings.RearUp.Allow_Mounted_Attacks)
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                // The y component of the victim's MovementVelocity is the value compared against
                // the speed limits.
                if(!IsValidSpeed(victim.MovementVelocity.y) || !IsValidDamage(collisionData.InflictedDamage))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                if (!IsValidAngle(collisionData.WeaponBlowDir, victim.Frame.rotation.f))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                // This check stays last because InCooldown records a timestamp when it passes.
                // Running it earlier would start cooldowns for blows that fail a later check.
                if(InCooldown(victim))
                {
                    b.BlowFlag &= ~BlowFlags.MakesRear;
                    return;
                }

                b.BlowFlag |= BlowFlags.MakesRear;
            }

            private static bool IsValidVictim(Agent victim)
            {
                // ?? binds tighter than ?:, so this reads as (IsPlayerControlled ?? false) ?
                // Affect_Player : Affect_Ai. A riderless horse uses Affect_Ai.
                return victim.RiderAgent?.IsPlayerControlled ?? false ? Settings.RearUp.Affect_Player : Settings.RearUp.Affect_Ai;
            }

            private static bool IsValidDamageType(DamageTypes damageType)
            {
                switch (damageType)
                {
                    case DamageTypes.Cut:
                        return Settings.RearUp.Allow_Cut_Damage;
                    case DamageTypes.Pierce:
                        return Settings.RearUp.Allow_Pierce_Damage;
                    case DamageTypes.Blunt:
                        return Settings.RearUp.Allow_Blunt_Damage;
                    // Any damage type other than cut, pierce or blunt never makes a horse rear.
                    default:
                        return false;
                }
            }

            private static bool IsValidWeaponType(AttackCollisionData attackCollisionData, BlowWeaponRecord blowWeaponRecord)
            {
                // A missile only needs Allow_Ranged_Weapons. A melee weapon with WideGrip always
                // passes, and any other melee weapon needs Allow_All_Melee_Weapons.
                return attackCollisionData.IsMissile ?
                    Settings.RearUp.Allow_Ranged_Weapons :
                    blowWeaponRecord.WeaponFlags.HasFlag(WeaponFlags.WideGrip) || Settings.RearUp.Allow_All_Melee_Weapons;
            }

            private static bool IsValidStrikeType(StrikeType strikeType)
            {
                switch (strikeType)
                {
                    case StrikeType.Swing:
                        return Settings.RearUp.Allow_Swing_Attacks;
                    case StrikeType.Thrust:
                        return Settings.RearUp.Allow_Thrust_Attacks;
                    // Missiles are also checked here. This is why ranged rear-ups need
                    // Allow_Thrust_Attacks, as the config file says.
                    default:
                        return false;
                }
            }

            /// <summary>
            /// Both bounds are inclusive, and a null bound is open. A minimum greater than the
            /// maximum rejects every speed.
            /// </summary>
            private static bool IsValidSpeed(double speed)
            {
                //If Minimal_Speed == null or the horse's speed is higher than the limit
                if(Settings.RearUp.Minimal_Speed == null || speed >= Settings.RearUp.Minimal_Speed)
                {
                    //If Maximal_Speed == null or the horse's speed is lower than the limit
                    if(Settings.RearUp.Maximal_Speed == null || speed <= Settings.RearUp.Maximal_Speed)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Both bounds are inclusive, and a null bound is open. A minimum greater than the
            /// maximum rejects every damage.
            /// </summary>
            private static bool IsValidDamage(int damage)
            {
                //If Minimal_Damage == null or the damage is higher than the limit
                if (Settings.RearUp.Minimal_Damage == null || damage >= Settings.RearUp.Minimal_Damage)
                {
                    //If Maximal_Damage == null or the damage is lower than the limit
                    if (Settings.RearUp.Maximal_Damage == null || damage <= Settings.RearUp.Maximal_Damage)
                    {
                        return true;
                    }
                }
                return false;
            }

            //The original vanilla formula to check the attack direction was this (where 0 <= Frontal_Angle <= 180):
            //Vec3.DotProduct(blow.BlowDirection, mountFrame.rotation.f) < Math.Cos((180 - Frontal_Angle/2) * Math.PI / 180)
            //With this parameter set to vanilla's 120° value:
            //Vec3.DotProduct(blow.BlowDirection, mountFrame.rotation.f) < -0.5
            //With this parameter set to 180°, rear-ups happen no matter the direction they come from.
            //With this parameter set to 0°, rear-ups will never happen.
            //Maybe I broke this into too many pieces.
            private static bool IsValidAngle(Vec3 blowDir, Vec3 agentDir)
            {
                // Frontal_Angle 90 gives cos(135°) ≈ -0.707, so the blow must be more directly
                // opposed to the horse's facing than the 120° setting requires.
                return Vec3.DotProduct(blowDir, agentDir) < Math.Cos((180 - (Settings.RearUp.Frontal_Angle / 2)) * Math.PI / 180);
            }

            //This forces a horse to wait a bit before being able to rear up again.
            private static bool InCooldown(Agent victim)
            {
                //If Cooldown == null then don't bother
                if(Settings.RearUp.Cooldown == null)
                {
                    return false;
                }

                //Otherwise save the current time
                float time = MBCommon.GetTime(MBCommon.TimeType.Mission);

                //If this horse never has received a rear-up then add him to the list with the current time as the entry
                if (!HorseCooldowns.ContainsKey(victim))
                {
                    HorseCooldowns.Add(victim, time);
                    return false;
                }
                //Else if the time that has passed since last time is higher than the cooldown
                else if (time - HorseCooldowns[victim] > Settings.RearUp.Cooldown)
                {
                    //Update this horse's entry with current time and let him rear up
                    HorseCooldowns[victim] = time;
                    return false;
                }

                return true;
            }
        }
    }
}
