// Plays the game's part for Don't Stop Me Now: loads the mod from its SubModule.xml through the stand-in of the game,
// opens the main menu and one mission, and plays a few encounters in it. The settings are the Config.yaml in
// Modules/DontStopMeNow/ModuleData, created on the first run; edit it between runs.
using System;
using System.IO;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.MountAndBlade;

namespace DontStopMeNow.Example
{
    public static class Program
    {
        public static void Main()
        {
            //The game runs in bin/Win64_Shipping_Client under its folder.
            string workingDirectory = Path.Combine(AppContext.BaseDirectory, "bin", "Win64_Shipping_Client");
            Directory.CreateDirectory(workingDirectory);
            Directory.SetCurrentDirectory(workingDirectory);

            Module module = new Module();
            module.LoadModule("DontStopMeNow");
            module.OpenMainMenu();
            Mission mission = module.OpenMission();

            // Team 1, an enemy of the horse's team 2. Mount gives a horse its rider's team.
            Agent footman = Footman(1);
            Agent enemyHorse = Horse(2, false, 6f);
            Blow thrust = new Blow { BaseMagnitude = 60f, DamageType = DamageTypes.Pierce, StrikeType = StrikeType.Thrust, WeaponRecord = new BlowWeaponRecord { WeaponFlags = WeaponFlags.WideGrip } };
            // Facing away from the horse, which faces +y, so the thrust comes at its front.
            AttackCollisionData fromFront = new AttackCollisionData { WeaponBlowDir = new Vec3(0f, -1f) };
            Play("Spear thrust at the front of the enemy horse", enemyHorse, () => mission.Hit(footman, enemyHorse, thrust, fromFront));
            // Mission time moves only by Tick. Without it, the second thrust would land at the
            // same moment as the first.
            mission.Tick(1f);
            // Blow is a struct passed by value, so the damage set in the first Hit is not carried
            // into this one.
            Play("The same thrust a second later", enemyHorse, () => mission.Hit(footman, enemyHorse, thrust, fromFront));
            mission.Tick(1f);
            Blow swing = new Blow { BaseMagnitude = 60f, DamageType = DamageTypes.Cut, StrikeType = StrikeType.Swing };
            // A cut and a swing, with no polearm grip.
            Play("Sword swing at the enemy horse", enemyHorse, () => mission.Hit(footman, enemyHorse, swing, fromFront));
            mission.Tick(1f);
            Blow arrow = new Blow { BaseMagnitude = 60f, DamageType = DamageTypes.Pierce, StrikeType = StrikeType.Thrust };
            // The same thrust as a missile, without the polearm grip.
            Play("Arrow at the enemy horse", enemyHorse, () => mission.Hit(footman, enemyHorse, arrow, new AttackCollisionData { WeaponBlowDir = new Vec3(0f, -1f), IsMissile = true }));

            // On the footman's team 1, so enemyFootman of team 2 is its enemy.
            Agent playerHorse = Horse(1, true, 8f);
            Agent enemyFootman = Footman(2);
            Play("The player's horse charging an enemy footman", playerHorse, () => mission.HorseCharge(playerHorse, enemyFootman));
            // Agents start at 100 health.
            Console.WriteLine("  The footman lost " + (100f - enemyFootman.Health) + " health.");
            Agent aiHorse = Horse(1, false, 8f);
            Agent otherFootman = Footman(2);
            Play("An AI horse charging an enemy footman", aiHorse, () => mission.HorseCharge(aiHorse, otherFootman));
            Console.WriteLine("  The footman lost " + (100f - otherFootman.Health) + " health.");
            mission.EndMission();
        }

        //A footman in front of the horses, with some body armour.
        private static Agent Footman(int team)
        {
            Equipment equipment = new Equipment();
            equipment[EquipmentIndex.Body] = new EquipmentElement { Armor = 25f };
            return new Agent(team, equipment) { Position = new Vec3(0f, 1f) };
        }

        //A horse with a rider, facing and running forward at the given speed, with a harness as its armour.
        private static Agent Horse(int team, bool player, float speed)
        {
            Equipment equipment = new Equipment();
            equipment[EquipmentIndex.Horse] = new EquipmentElement { Charge = 30f };
            equipment[EquipmentIndex.HorseHarness] = new EquipmentElement { Armor = 25f };
            // Without CanRear, RegisterBlow never counts a rear-up, whatever the blow's flags.
            Agent horse = new Agent(team, equipment, AgentFlag.CanRear) { Velocity = new Vec3(0f, speed) };
            // The facing gives the direction of a stopped horse, and the frame that
            // MovementVelocity is measured in.
            horse.Frame.rotation.f = new Vec3(0f, 1f);
            // Player control is on the rider, not the horse.
            new Agent(team, new Equipment()) { IsPlayerControlled = player }.Mount(horse);
            return horse;
        }

        private static void Play(string encounter, Agent horse, Action play)
        {
            Console.WriteLine(encounter + ":");
            float health = horse.Health;
            int timesReared = horse.TimesReared;
            play();
            Console.WriteLine("  The horse lost " + (health - horse.Health) + " health and " + (horse.TimesReared > timesReared ? "reared." : "did not rear."));
        }
    }
}
