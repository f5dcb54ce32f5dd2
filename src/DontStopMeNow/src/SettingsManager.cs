using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.TypeInspectors;

namespace DontStopMeNow
{
    /// <summary>
    /// Loads Config.yaml once, relative to the working directory. It writes a default file when
    /// none exists and migrates files from older versions.
    /// </summary>
    internal static class SettingsManager
    {
        private static Settings MySettings { get; set; }
        private const string _path = @"../../Modules/DontStopMeNow/ModuleData/Config.yaml";
        /// <summary>
        /// Raising this requires a matching step in the migration loop of LoadSettings.
        /// </summary>
        private const int _targetVersion = 3;

        internal static Settings LoadSettings()
        {
            // Later calls return the cached instance without rereading the file.
            if (MySettings != null)
            {
                return MySettings;
            }

            if (!File.Exists(_path))
            {
                MySettings = new Settings
                {
                    Config_Version = _targetVersion
                };
                CreateConfigFile(_path);
            }
            else
            {
                using (StreamReader reader = new StreamReader(_path))
                {
                    // Unknown keys are ignored rather than thrown on. Keys missing from the file
                    // keep the property initializer defaults.
                    MySettings = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<Settings>(reader);
                }

                // A document that yields no object is replaced by defaults, which are written
                // back.
                if (MySettings == null)
                {
                    MySettings = new Settings
                    {
                        Config_Version = _targetVersion
                    };
                    CreateConfigFile(_path);
                }
                else if(MySettings.Config_Version != _targetVersion)
                {
                    bool failed = false;
                    for (int version = MySettings.Config_Version; version < _targetVersion; version++)
                    {
                        //Starting here I'll patch a config from a previous version to update it to the latest.
                        //This bit of code will be expanded every time the Config_Version is updated.
                        MySettings.Config_Version = version + 1;

                        //This updates from 2 to 3
                        if (version == 2)
                        {
                            // Version 2 files keep the rear-up keys at the top level. The file is
                            // reread as a raw dictionary so those keys can be copied into RearUp.
                            Dictionary<string, object> fields;
                            using (StreamReader reader = new StreamReader(_path))
                            {
                                fields = new DeserializerBuilder().IgnoreUnmatchedProperties().Build().Deserialize<Dictionary<string, object>>(reader);
                            }
                            //Old configs don't have a "Rear Up" section. Setting their parameters here.
                            //This section will have to be updated with each revision.
                            try
                            {
                                // Bool settings are only overwritten by a present, non-null value.
                                // The nullable limits below also accept an explicit null, which
                                // removes that bound.
                                if (Parse(fields, "Affect_Ai", out bool? affectAi) && affectAi is bool outerAffectAi) MySettings.RearUp.Affect_Ai = outerAffectAi;
                                if (Parse(fields, "Affect_Player", out bool? affectPlayer) && affectPlayer is bool outerAffectPlayer) MySettings.RearUp.Affect_Player = outerAffectPlayer;
                                if (Parse(fields, "Allow_Cut_Damage", out bool? allowCutDamage) && allowCutDamage is bool outerAllowCutDamage) MySettings.RearUp.Allow_Cut_Damage = outerAllowCutDamage;
                                if (Parse(fields, "Allow_Pierce_Damage", out bool? allowPierceDamage) && allowPierceDamage is bool outerAllowPierceDamage) MySettings.RearUp.Allow_Pierce_Damage = outerAllowPierceDamage;
                                if (Parse(fields, "Allow_Blunt_Damage", out bool? allowBluntDamage) && allowBluntDamage is bool outerAllowBluntDamage) MySettings.RearUp.Allow_Blunt_Damage = outerAllowBluntDamage;
                                if (Parse(fields, "Allow_Ranged_Weapons", out bool? allowRangedWeapons) && allowRangedWeapons is bool outerAllowRangedWeapons) MySettings.RearUp.Allow_Ranged_Weapons = outerAllowRangedWeapons;
                                if (Parse(fields, "Allow_Swing_Attacks", out bool? allowSwingAttacks) && allowSwingAttacks is bool outerAllowSwingAttacks) MySettings.RearUp.Allow_Swing_Attacks = outerAllowSwingAttacks;
                                if (Parse(fields, "Allow_Thrust_Attacks", out bool? allowThrustAttacks) && allowThrustAttacks is bool outerAllowThrustAttacks) MySettings.RearUp.Allow_Thrust_Attacks = outerAllowThrustAttacks;
                                if (Parse(fields, "Allow_All_Melee_Weapons", out bool? allowAllMeleeWeapons) && allowAllMeleeWeapons is bool outerAllowAllMeleeWeapons) MySettings.RearUp.Allow_All_Melee_Weapons = outerAllowAllMeleeWeapons;
                                if (Parse(fields, "Allow_Mounted_Attacks", out bool? allowMountedAttacks) && allowMountedAttacks is bool outerAllowMountedAttacks) MySettings.RearUp.Allow_Mounted_Attacks = outerAllowMountedAttacks;
                                if (Parse(fields, "Minimal_Speed", out double? minimalSpeed)) MySettings.RearUp.Minimal_Speed = minimalSpeed;
                                if (Parse(fields, "Maximal_Speed", out double? maximalSpeed)) MySettings.RearUp.Maximal_Speed = maximalSpeed;
                                if (Parse(fields, "Minimal_Damage", out int? minimalDamage)) MySettings.RearUp.Minimal_Damage = minimalDamage;
                                if (Parse(fields, "Maximal_Damage", out int? maximalDamage)) MySettings.RearUp.Maximal_Damage = maximalDamage;
                                // Frontal_Angle is not nullable, so a null value in the old file
                                // leaves the default.
                                if (Parse(fields, "Frontal_Angle", out double? frontalAngle) && frontalAngle is double outerFrontalAngle) MySettings.RearUp.Frontal_Angle = outerFrontalAngle;
                                // Cooldown is read as an int here. A value with a fraction fails
                                // the parse and Cooldown keeps its default.
                                if (Parse(fields, "Cooldown", out int? cooldown)) MySettings.RearUp.Cooldown = cooldown;
                            }
                            catch (System.Exception exception)
                            {
                                failed = true;
                                DontStopMeNow.HandleError("Couldn't parse config file. Using default.", exception, true);
                            }
                            AppendToConfigFile(_path);
                        }

                        // Deleting first clears any earlier .failed file before File.Move. The
                        // defaults then replace whatever was parsed, and the remaining steps are
                        // skipped.
                        if (failed)
                        {
                            File.Delete(@"../../Modules/DontStopMeNow/ModuleData/Config.yaml.failed");
                            File.Move(_path, @"../../Modules/DontStopMeNow/ModuleData/Config.yaml.failed");
                            MySettings = new Settings { Config_Version = _targetVersion };
                            break;
                        }
                    }
                    // Rewrites the whole file with comments and the current settings, replacing
                    // anything a step appended.
                    CreateConfigFile(_path);
                }
            }
            return MySettings;
        }

        //Used to change the order in which attributes are listed while serializing
        private class FieldsReorderer : TypeInspectorSkeleton
        {
            private readonly ITypeInspector innerTypeInspector;

            internal FieldsReorderer(ITypeInspector innerTypeInspector)
            {
                this.innerTypeInspector = innerTypeInspector;
            }

            //GetProperty gets called with a type and its container
            //For some reason, the container isn't the complete one. Given example:
            //  Settings =>	class Settings
            //
            //  Its RearUp property would be RearUpConfig and its container Settings.
            //  Its Charge property would be ChargeConfig and its container Settings.
            //  Its version property would be Int32 and its container... RearUpConfig.
            //
            //The container for the basic types (int, double) is RearUpConfig or ChargeConfig.
            //They still have to be reordered.
            public override IEnumerable<IPropertyDescriptor> GetProperties(System.Type type, object container)
            {
                //The way this works is that if I explicitly reorder the "Config_Version" property to the beginning of its initial type's list
                //all the others will keep the order given in the class declaration.
                List<IPropertyDescriptor> list = innerTypeInspector.GetProperties(type, container).ToList();
                // The loop starts at index 1 because a Config_Version already in front needs no
                // move.
                for (int i = 1; i < list.Count; i++)
                {
                    if (list[i].Name == "Config_Version")
                    {
                        IPropertyDescriptor version = list[i];
                        list.RemoveAt(i);
                        list.Insert(0, version);
                        return list;
                    }
                }
                // When there is no Config_Version, the inner inspector is queried again and its
                // order returned unchanged.
                return innerTypeInspector.GetProperties(type, container);
            }
        }

        /// <summary>
        /// Returns true when the key is present and either null (result null) or parseable. It
        /// returns false when the key is absent or the value is unparseable, so the caller keeps
        /// its default.
        /// </summary>
        private static bool Parse(Dictionary<string, object> fields, string field, out int? result)
        {
            if (fields.TryGetValue(field, out object value))
            {
                if (value == null)
                {
                    result = null;
                    return true;
                }
                else if (int.TryParse(value.ToString(), out int output))
                {
                    result = output;
                    return true;
                }
            }
            result = null;
            return false;
        }

        private static bool Parse(Dictionary<string, object> fields, string field, out double? result)
        {
            if (fields.TryGetValue(field, out object value))
            {
                if (value == null)
                {
                    result = null;
                    return true;
                }
                else if (double.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double output))
                {
                    result = output;
                    return true;
                }
            }
            result = null;
            return false;
        }

        private static bool Parse(Dictionary<string, object> fields, string field, out bool? result)
        {
            if (fields.TryGetValue(field, out object value))
            {
                if (value == null)
                {
                    result = null;
                    return true;
                }
                else if (bool.TryParse(value.ToString(), out bool output))
                {
                    result = output;
                    return true;
                }
            }
            result = null;
            return false;
        }

        //This class serves the purpose of grouping configs of the same type together.
        //Otherwise you have something that looks like this:
        //version: 1 SUPERDANGEROUSBOOLEAN: true peepoNiceInteger: 2
        internal class Settings
        {
            public int Config_Version { get; set; }

            public RearUpConfig RearUp { get; set; } = new RearUpConfig();
            internal class RearUpConfig
            {
                public bool Affect_Ai { get; set; } = false;
                public bool Affect_Player { get; set; } = false;
                public bool Allow_Cut_Damage { get; set; } = false;
                public bool Allow_Pierce_Damage { get; set; } = true;
                public bool Allow_Blunt_Damage { get; set; } = false;
                public bool Allow_Swing_Attacks { get; set; } = false;
                public bool Allow_Thrust_Attacks { get; set; } = true;
                public bool Allow_Ranged_Weapons { get; set; } = false;
                public bool Allow_All_Melee_Weapons { get; set; } = false;
                public bool Allow_Mounted_Attacks { get; set; } = false;
                /// <summary>
                /// Inclusive lower bound on inflicted damage. Null removes the bound.
                /// </summary>
                public int? Minimal_Damage { get; set; } = 30;
                public int? Maximal_Damage { get; set; } = null;
                public double? Minimal_Speed { get; set; } = 4.0;
                public double? Maximal_Speed { get; set; } = null;
                /// <summary>
                /// With 120, the angle threshold is cos(120°) = -0.5.
                /// </summary>
                public double Frontal_Angle { get; set; } = 120;
                /// <summary>
                /// Null turns the rear-up cooldown off entirely.
                /// </summary>
                public double? Cooldown { get; set; } = null;
            }

            public ChargeConfig Charge { get; set; } = new ChargeConfig();
            internal class ChargeConfig
            {
                public float Charge_Damage_Multiplier { get; set; } = 1;
                public bool Damage_Ai_Horses { get; set; } = false;
                public bool Damage_Player_Horse { get; set; } = false;
                /// <summary>
                /// 0 turns off the self-damage prefix before any calculation.
                /// </summary>
                public int Received_Damage { get; set; } = 10;
                public bool Print_Received_Damage { get; set; } = true;
            }
        }

        /// <summary>
        /// Overwrites any existing file. The comment header goes first, followed by one blank line.
        /// </summary>
        private static void CreateConfigFile(string path)
        {
            FileInfo configFile = new FileInfo(path);
            if (!configFile.Directory.Exists)
            {
                Directory.CreateDirectory(configFile.DirectoryName);
            }
            using (StreamWriter writer = new StreamWriter(path))
            {
                WriteComments(writer);
                writer.WriteLine("");
                new SerializerBuilder()
                    .WithTypeInspector(x => new FieldsReorderer(x))
                    .Build()
                    .Serialize(writer, MySettings);
            }
        }

        //Used to patch configs that I forgot to update when a new version came out.
        //(Currently only used to update from version 2 to version 3.)
        private static void AppendToConfigFile(string path)
        {
            FileInfo configFile = new FileInfo(path);
            if (!configFile.Directory.Exists)
            {
                Directory.CreateDirectory(configFile.DirectoryName);
            }
            using (StreamWriter writer = new StreamWriter(path, true))
            {
                writer.WriteLine("");
                new SerializerBuilder()
                    .WithTypeInspector(x => new FieldsReorderer(x))
                    .Build()
                    .Serialize(writer, MySettings);
            }
        }

        /// <summary>
        /// These lines name the Settings properties and must be kept in step with them when a
        /// property is renamed or added.
        /// </summary>
        private static void WriteComments(StreamWriter writer)
        {
            writer.WriteLine("# Config_Version: Used to patch this file. Don't modify.");
            writer.WriteLine("");
            writer.WriteLine("# REAR-UP");
            writer.WriteLine("# Affect_Ai:  Should AI controlled horses be affected by the rear-up mechanic. (Disabled by default.)");
            writer.WriteLine("# Affect_Player:  Should the horse controlled by the player be affected by the rear-up mechanic. (Disabled by default.)");
            writer.WriteLine("# Allow_Cut_Damage:  Should cut damage be able to trigger rear-ups. (False in the base game.)");
            writer.WriteLine("# Allow_Pierce_Damage:  Should pierce damage be able to trigger rear-ups. (True in the base game.)");
            writer.WriteLine("# Allow_Blunt_Damage:  Should blunt damage be able to trigger rear-ups. (False in the base game.)");
            writer.WriteLine("# Allow_Swing_Attacks:  Should swing attacks be able to trigger rear-ups. (False in the base game.)");
            writer.WriteLine("# Allow_Thrust_Attacks:  Should thrust attacks be able to trigger rear-ups. (True in the base game.)");
            writer.WriteLine("# Allow_Ranged_Weapons:  Should ranged weapons be able to trigger rear-ups. (False in the base game. Note that if you want to allow ranged weapons, \"Allow_Thrust_Attacks\" must also be set to True.)");
            writer.WriteLine("# Allow_All_Melee_Weapons:  Should all melee weapons be able to trigger rear-ups. (False in the base game, only polearms can.)");
            writer.WriteLine("# Allow_Mounted_Attacks:  Should mounted attacks be able to trigger rear-ups. (False in the base game. This parameter is ignored for ranged weapons.)");
            writer.WriteLine("# Minimal_Speed:  A horse won't rear up if he's moving slower than this. (4 m/s in the base game.)");
            writer.WriteLine("# Maximal_Speed:  A horse won't rear up if he's moving faster than this. (Unused in the base game.)");
            writer.WriteLine("# Minimal_Damage:  A horse won't rear up if the attacks does less than this amount of damage. (30 in the base game.)");
            writer.WriteLine("# Maximal_Damage:  A horse won't rear up if the attacks does more than this amount of damage. (Unused in the base game.)");
            writer.WriteLine("# Frontal_Angle:  A horse rears up only if the attack is coming from this angle. (120° in the base game. Doesn't seem to work properly with swing attacks.)");
            writer.WriteLine("# Cooldown:  A horse won't rear up more than once during this amount of time. (Absent in the base game, but not needed because of the minimal speed requirement.)");
            writer.WriteLine("");
            writer.WriteLine("# CHARGE");
            writer.WriteLine("# Charge_Damage_Multiplier:  Charge damage (both inflicted and received) will be multiplied by this value");
            writer.WriteLine("# Damage_Ai_Horses:  Should AI controlled horses damage themselves when charging. (Disabled by default.)");
            writer.WriteLine("# Damage_Player_Horse:  Should the horse controlled by the player damages itself when charging. (Disabled by default.)");
            writer.WriteLine("# Received_Damage:  Amount of damage a charging horse receives on collision. (Works the same way as inflicted charge damage, but takes the horse's armor into account instead.)");
            writer.WriteLine("# Print_Received_Damage:  Should the received damage be printed in the chat window.");
        }
    }
}
