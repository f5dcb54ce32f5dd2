// Plain stand-in for the game's TaleWorlds.MountAndBlade assembly: only the members that Don't Stop Me Now uses,
// and a Mission that plays hits and horse charges through the methods that the mod patches.
// It lets the mod run without Mount & Blade II: Bannerlord; it is not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TaleWorlds.Core;
using TaleWorlds.Library;

namespace TaleWorlds.MountAndBlade
{
    [Flags]
    public enum AgentFlag
    {
        None = 0,
        CanRear = 1
    }

    public enum DrivenProperty
    {
        MountChargeDamage
    }

    public enum AgentState
    {
        Active,
        Killed,
        Deleted
    }

    public enum MissionBehaviourType
    {
        Other
    }

    public struct KillingBlow
    {
    }

    public struct AttackCollisionData
    {
        public Vec3 CollisionGlobalPosition;
        public Vec3 WeaponBlowDir;
        public float MovementSpeedDamageModifier;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public bool IsMissile;
    }

    public class Agent
    {
        private readonly AgentFlag _flags;

        public Agent(int team, Equipment spawnEquipment, AgentFlag flags = AgentFlag.None)
        {
            Team = team;
            SpawnEquipment = spawnEquipment;
            _flags = flags;
        }

        public int Team;
        public float Health = 100f;
        public int TimesReared;
        public bool IsPlayerControlled;
        public Agent RiderAgent;
        public Agent MountAgent;
        public Vec3 Position;
        public Vec3 Velocity;
        public MatrixFrame Frame;
        public Equipment SpawnEquipment { get; }

        //The velocity seen from the agent: y forward, x to its right.
        public Vec2 MovementVelocity
        {
            get
            {
                Vec3 f = Frame.rotation.f;
                return new Vec2(Velocity.x * f.y - Velocity.y * f.x, Velocity.x * f.x + Velocity.y * f.y);
            }
        }

        public void Mount(Agent horse)
        {
            MountAgent = horse;
            horse.RiderAgent = this;
            horse.Team = Team;
        }

        public bool IsEnemyOf(Agent other)
        {
            return Team != other.Team;
        }

        public Vec3 GetMovementDirection()
        {
            float speed = Velocity.Length;
            return speed > 0f ? Velocity * (1f / speed) : Frame.rotation.f;
        }

        public float GetBaseArmorEffectivenessForBodyPart(BoneBodyPartType bodyPart)
        {
            // The body part is ignored in this stub: it adds up the armour of every equipment
            // slot, unlike the game, where the armour depends on the part that was hit.
            return SpawnEquipment.Armor();
        }

        public float GetAgentDrivenPropertyValue(DrivenProperty property)
        {
            // Whatever property is asked for, this stub returns the charge of the horse and
            // harness times 0.01, unlike the game, which returns the value of the property named.
            return SpawnEquipment[EquipmentIndex.Horse].GetBaseHorseCharge(SpawnEquipment[EquipmentIndex.HorseHarness]) * 0.01f;
        }

        public AgentFlag GetAgentFlags()
        {
            return _flags;
        }

        public void RegisterBlow(Blow b)
        {
            Health -= b.InflictedDamage;
            if (b.BlowFlag.HasFlag(BlowFlags.MakesRear) && _flags.HasFlag(AgentFlag.CanRear))
            {
                TimesReared++;
            }
        }
    }

    public abstract class MissionBehaviour
    {
        public abstract MissionBehaviourType BehaviourType { get; }

        public virtual void OnCreated()
        {
        }

        protected internal virtual void OnEndMission()
        {
        }

        public virtual void OnAgentRemoved(Agent affectedAgent, Agent affectorAgent, AgentState agentState, KillingBlow blow)
        {
        }
    }

    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnSubModuleLoad()
        {
        }

        protected internal virtual void OnBeforeInitialModuleScreenSetAsRoot()
        {
        }

        public virtual void OnMissionBehaviourInitialize(Mission mission)
        {
        }
    }

    public static class MBCommon
    {
        public enum TimeType
        {
            Mission
        }

        public static float GetTime(TimeType timeType)
        {
            return Mission.Current?.CurrentTime ?? 0f;
        }
    }

    public class Mission
    {
        private readonly List<MissionBehaviour> _behaviours = new List<MissionBehaviour>();

        public Mission()
        {
            Current = this;
        }

        public static Mission Current { get; private set; }

        public float CurrentTime { get; private set; }

        public IReadOnlyList<MissionBehaviour> MissionBehaviours => _behaviours;

        public void AddMissionBehaviour(MissionBehaviour behaviour)
        {
            _behaviours.Add(behaviour);
            behaviour.OnCreated();
        }

        public void Tick(float dt)
        {
            CurrentTime += dt;
        }

        public void RemoveAgent(Agent agent)
        {
            foreach (MissionBehaviour behaviour in _behaviours)
            {
                behaviour.OnAgentRemoved(agent, null, agent.Health > 0f ? AgentState.Deleted : AgentState.Killed, new KillingBlow());
            }
        }

        public void EndMission()
        {
            foreach (MissionBehaviour behaviour in _behaviours)
            {
                behaviour.OnEndMission();
            }
            Current = null;
        }

        //A melee or missile hit, with the blow's flags as the attacker's side made them.
        public void Hit(Agent attacker, Agent victim, Blow b, AttackCollisionData collisionData)
        {
            b.InflictedDamage = collisionData.InflictedDamage = ComputeDamage(b, victim);
            RegisterBlow(attacker, victim, b, ref collisionData);
        }

        //A horse charging an agent, in the game's order: magnitude, the victim's damage, then the charge callback.
        public void HorseCharge(Agent horse, Agent victim)
        {
            AttackCollisionData collisionData = new AttackCollisionData
            {
                CollisionGlobalPosition = horse.Position,
                WeaponBlowDir = horse.GetMovementDirection(),
                MovementSpeedDamageModifier = 1f
            };
            ComputeBlowMagnitudeFromHorseCharge(horse, victim, out float specialMagnitude);
            Blow b = new Blow { BaseMagnitude = specialMagnitude, DamageType = DamageTypes.Blunt, StrikeType = StrikeType.Thrust };
            b.InflictedDamage = collisionData.InflictedDamage = ComputeDamage(b, victim);
            ChargeDamageCallback(ref collisionData, b, horse, victim);
        }

        private static int ComputeDamage(Blow b, Agent victim)
        {
            return (int)Game.Current.BasicModels.StrikeMagnitudeModel.ComputeRawDamage(b.DamageType, b.BaseMagnitude, victim.GetBaseArmorEffectivenessForBodyPart(BoneBodyPartType.None), 1f);
        }

        //The three methods below are patched by name: kept out of line so that the patches always run.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ComputeBlowMagnitudeFromHorseCharge(Agent attacker, Agent victim, out float specialMagnitude)
        {
            float closingSpeed = Math.Max(0f, Vec3.DotProduct(attacker.Velocity - victim.Velocity, attacker.GetMovementDirection()));
            specialMagnitude = closingSpeed * closingSpeed * attacker.GetAgentDrivenPropertyValue(DrivenProperty.MountChargeDamage);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ChargeDamageCallback(ref AttackCollisionData collisionData, Blow b, Agent attacker, Agent victim)
        {
            RegisterBlow(attacker, victim, b, ref collisionData);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RegisterBlow(Agent attacker, Agent victim, Blow b, ref AttackCollisionData collisionData)
        {
            victim.RegisterBlow(b);
        }
    }
}
