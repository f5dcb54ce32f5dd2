// Plain stand-in for the game's part of loading a module (TaleWorlds.MountAndBlade): it reads the module's SubModule.xml,
// loads the DLL and creates the class that it names, and calls the submodule's hooks as the game does.
// It lets the mod run without Mount & Blade II: Bannerlord; it is not the game's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace TaleWorlds.MountAndBlade
{
    public class ModuleInfo
    {
        //The game runs in bin/Win64_Shipping_Client, two levels below its own folder.
        internal static string GameFolder => Path.GetFullPath(Path.Combine("..", ".."));

        public string Version { get; private set; }

        public void Load(string id)
        {
            Version = Value(Manifest(id), "Version");
        }

        internal static XElement Manifest(string id)
        {
            return XElement.Load(Path.Combine(GameFolder, "Modules", id, "SubModule.xml"));
        }

        internal static string Value(XElement element, string name)
        {
            return element.Element(name).Attribute("value").Value;
        }
    }

    public class Module
    {
        private readonly List<MBSubModuleBase> _subModules = new List<MBSubModuleBase>();

        public void LoadModule(string id)
        {
            //The game's machine gives Harmony a desktop for its log; here it is a file in the game folder.
            Environment.SetEnvironmentVariable("HARMONY_LOG_FILE", Path.Combine(ModuleInfo.GameFolder, "harmony.log.txt"));
            foreach (XElement subModuleElement in ModuleInfo.Manifest(id).Element("SubModules").Elements("SubModule"))
            {
                string dll = Path.Combine(ModuleInfo.GameFolder, "Modules", id, "bin", "Win64_Shipping_Client", ModuleInfo.Value(subModuleElement, "DLLName"));
                Type type = Assembly.LoadFrom(dll).GetType(ModuleInfo.Value(subModuleElement, "SubModuleClassType"), true);
                MBSubModuleBase subModule = (MBSubModuleBase)Activator.CreateInstance(type);
                _subModules.Add(subModule);
                subModule.OnSubModuleLoad();
            }
        }

        public void OpenMainMenu()
        {
            foreach (MBSubModuleBase subModule in _subModules)
            {
                subModule.OnBeforeInitialModuleScreenSetAsRoot();
            }
        }

        public Mission OpenMission()
        {
            Mission mission = new Mission();
            foreach (MBSubModuleBase subModule in _subModules)
            {
                subModule.OnMissionBehaviourInitialize(mission);
            }
            return mission;
        }
    }
}
