// Plain stand-in for the game's TaleWorlds.Core assembly: only the members that Don't Stop Me Now uses,
// so that the mod builds and runs without Mount & Blade II: Bannerlord. It is not the game's code.
using System;

namespace TaleWorlds.Core
{
    [Flags]
    public enum BlowFlags
    {
        None = 0,
        MakesRear = 1
    }

    public enum DamageTypes
    {
        Invalid = -1,
        Cut,
        Pierce,
        Blunt
    }

    public enum StrikeType
    {
        Invalid = -1,
        Swing,
        Thrust
    }

    [Flags]
    public enum WeaponFlags
    {
        None = 0,
        //The polearm grip
        WideGrip = 1
    }

    public enum BoneBodyPartType
    {
        None = -1
    }

    public enum EquipmentIndex
    {
        Body,
        Horse,
        HorseHarness
    }

    public struct BlowWeaponRecord
    {
        public WeaponFlags WeaponFlags;
    }

    public struct Blow
    {
        public float BaseMagnitude;
        public float MovementSpeedDamageModifier;
        public int InflictedDamage;
        public int SelfInflictedDamage;
        public float AbsorbedByArmor;
        public bool DamageCalculated;
        public BlowFlags BlowFlag;
        public DamageTypes DamageType;
        public StrikeType StrikeType;
        public BlowWeaponRecord WeaponRecord;
    }

    public struct EquipmentElement
    {
        //A horse's charge, or what a harness adds to it.
        public float Charge;
        public float Armor;

        public float GetBaseHorseCharge(EquipmentElement harness)
        {
            return Charge + harness.Charge;
        }
    }

    public class Equipment
    {
        private readonly EquipmentElement[] _elements = new EquipmentElement[Enum.GetValues(typeof(EquipmentIndex)).Length];

        public EquipmentElement this[EquipmentIndex index]
        {
            get { return _elements[(int)index]; }
            set { _elements[(int)index] = value; }
        }

        internal float Armor()
        {
            float armor = 0f;
            foreach (EquipmentElement element in _elements)
            {
                armor += element.Armor;
            }
            return armor;
        }
    }

    public class StrikeMagnitudeCalculationModel
    {
        //The armour takes its share of the magnitude, the rest is damage.
        public float ComputeRawDamage(DamageTypes damageType, float magnitude, float armorEffectiveness, float damageFactor)
        {
            return magnitude * damageFactor * 100f / (100f + armorEffectiveness);
        }
    }

    public class BasicGameModels
    {
        public StrikeMagnitudeCalculationModel StrikeMagnitudeModel { get; } = new StrikeMagnitudeCalculationModel();
    }

    public class Game
    {
        public static Game Current { get; } = new Game();

        public BasicGameModels BasicModels { get; } = new BasicGameModels();
    }
}
