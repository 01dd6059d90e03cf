// Reads the app's manifests as the phone does: Properties/AppManifest.xml names the entry type,
// Properties/WMAppManifest.xml the start page and the background agents.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace PhoneSdk
{
    public static class AppManifests
    {
        private static XDocument Load(string name)
        {
            return XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Properties", name));
        }

        /// <summary>The application class named by AppManifest.xml.</summary>
        public static Type EntryPointType()
        {
            var root = Load("AppManifest.xml").Root;
            return Assembly.Load((string)root.Attribute("EntryPointAssembly")).GetType((string)root.Attribute("EntryPointType"), true);
        }

        /// <summary>The start page of WMAppManifest.xml's default task, e.g. "/Views/FeedsPage.xaml".</summary>
        public static string StartPage()
        {
            var task = Load("WMAppManifest.xml").Descendants().First(e => e.Name.LocalName == "DefaultTask");
            return "/" + (string)task.Attribute("NavigationPage");
        }

        /// <summary>The agent type that WMAppManifest.xml registers for a specifier such as "AudioPlayerAgent".</summary>
        public static Type AgentType(string specifier)
        {
            var agent = Load("WMAppManifest.xml").Descendants()
                .First(e => e.Name.LocalName == "BackgroundServiceAgent" && (string)e.Attribute("Specifier") == specifier);
            return Assembly.Load((string)agent.Attribute("Source")).GetType((string)agent.Attribute("Type"), true);
        }
    }
}
