/*
 * Stand-in for CADBooster.SolidDna's add-in base classes (the library is not served by NuGet).
 * SolidAddIn is the class SolidWorks connects through ISwAddin: on connect it runs
 * PreConnectToSolidWorks, sets SolidWorksEnvironment.Application from the host's SldWorks, runs
 * PreLoadPlugIns, creates every plug-in named by PlugInIntegration.AddPlugInToLoad, runs
 * ApplicationStartup and then each plug-in's ConnectedToSolidWorks; on disconnect each plug-in's
 * DisconnectedFromSolidWorks runs.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace CADBooster.SolidDna
{
    public abstract class SolidAddIn : ISwAddin
    {
        private readonly List<SolidPlugIn> mPlugIns = new List<SolidPlugIn>();

        public abstract void PreConnectToSolidWorks();
        public abstract void PreLoadPlugIns();
        public abstract void ApplicationStartup();

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            PreConnectToSolidWorks();
            SolidWorksEnvironment.Application = new SolidWorksApplication((SldWorks)ThisSW);
            PreLoadPlugIns();
            foreach (var type in PlugInIntegration.PlugInTypes)
                mPlugIns.Add((SolidPlugIn)Activator.CreateInstance(type));
            ApplicationStartup();
            foreach (var plugIn in mPlugIns)
            {
                Logger.LogDebugSource("SolidDna: connecting plug-in " + plugIn.AddInTitle);
                plugIn.ConnectedToSolidWorks();
            }
            return true;
        }

        public bool DisconnectFromSW()
        {
            foreach (var plugIn in mPlugIns) plugIn.DisconnectedFromSolidWorks();
            mPlugIns.Clear();
            return true;
        }
    }

    public abstract class SolidPlugIn
    {
        public abstract string AddInTitle { get; }
        public abstract string AddInDescription { get; }
        public abstract void ConnectedToSolidWorks();
        public abstract void DisconnectedFromSolidWorks();
    }

    public static class PlugInIntegration
    {
        internal static readonly List<Type> PlugInTypes = new List<Type>();

        public static void AddPlugInToLoad<T>() where T : SolidPlugIn, new()
        {
            if (!PlugInTypes.Contains(typeof(T))) PlugInTypes.Add(typeof(T));
        }
    }
}
