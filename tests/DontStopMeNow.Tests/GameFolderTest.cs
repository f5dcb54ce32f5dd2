using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using TaleWorlds.MountAndBlade;
using Xunit;
using Module = TaleWorlds.MountAndBlade.Module;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DontStopMeNow.Tests
{
    //The tests play in a game folder, with the working directory in its bin/Win64_Shipping_Client as in the game;
    //each test gets its Modules folder anew. Harmony keeps its log at the path of its first use, in the game folder.
    //The mod keeps its settings, state and patches in statics: each test starts them anew and takes its patches away.
    public abstract class GameFolderTest : IDisposable
    {
        /// <summary>
        /// Dispose removes patches only under this id, and LoadTests looks for it among the owners.
        /// It must match the id the mod patches with.
        /// </summary>
        protected const string HarmonyId = "com.melnovan.bannerlord.dontstopmenow";
        /// <summary>
        /// Taken before the constructor moves the working directory, so that Dispose can put it
        /// back.
        /// </summary>
        private readonly string _startDirectory = Directory.GetCurrentDirectory();
        /// <summary>
        /// One folder for every test, so tests must not run at once. Parallel runs are off for the
        /// assembly.
        /// </summary>
        private static readonly string Folder = Path.Combine(Path.GetTempPath(), "DontStopMeNow.Tests");
        protected readonly StringWriter Chat = new StringWriter();

        protected GameFolderTest()
        {
            // Clears the Config.yaml and Errors.txt of the last test. It also matters because
            // File.Copy in LoadModule throws when SubModule.xml is already there.
            if (Directory.Exists(ModuleFolder))
            {
                Directory.Delete(ModuleFolder, true);
            }
            Directory.CreateDirectory(Path.Combine(Folder, "bin", "Win64_Shipping_Client"));
            Directory.SetCurrentDirectory(Path.Combine(Folder, "bin", "Win64_Shipping_Client"));
            Type mod = typeof(global::DontStopMeNow.DontStopMeNow);
            // Private statics are found by name. After a rename, GetField gives null and every
            // test fails here.
            mod.GetField("_continueExecution", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
            mod.GetField("_errorMessage", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            // With no settings held, the next load reads Config.yaml again.
            typeof(SettingsManager).GetProperty("MySettings", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            Console.SetOut(Chat);
        }

        protected string ModuleFolder => Path.Combine(Folder, "Modules", "DontStopMeNow");

        protected string ConfigPath => Path.Combine(ModuleFolder, "ModuleData", "Config.yaml");

        /// <summary>
        /// Call before LoadModule, so that the mod reads this file instead of creating one.
        /// </summary>
        protected void WriteConfig(string yaml)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, yaml);
        }

        //Installs the mod in the game folder as a user would, and has the stand-in load it from its SubModule.xml.
        protected Module LoadModule()
        {
            string bin = Path.Combine(ModuleFolder, "bin", "Win64_Shipping_Client");
            Directory.CreateDirectory(bin);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "SubModule.xml"), Path.Combine(ModuleFolder, "SubModule.xml"));
            File.Copy(Path.Combine(AppContext.BaseDirectory, "DontStopMeNow.dll"), Path.Combine(bin, "DontStopMeNow.dll"));
            Module module = new Module();
            module.LoadModule("DontStopMeNow");
            module.OpenMainMenu();
            return module;
        }

        public void Dispose()
        {
            // Patches outlive the test in the process. Without this, the next load would find the
            // methods already patched.
            new Harmony(HarmonyId).UnpatchAll(HarmonyId);
            Directory.SetCurrentDirectory(_startDirectory);
        }
    }
}
