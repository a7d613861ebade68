// Stand-in for the game: loads the given mod folders as the game does (assemblies, Mod classes,
// Defs/ XML with Patches/ applied, DefOf fields, keyed texts, then [StaticConstructorOnStartup]),
// and keeps each mod's settings in an XML file in the config folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;

namespace Verse
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartup : Attribute { }

    public class ModContentPack
    {
        public readonly string RootDir;
        public readonly List<Assembly> assemblies = new List<Assembly>();

        public ModContentPack(string rootDir) => RootDir = Path.GetFullPath(rootDir);

        public string FolderName => Path.GetFileName(RootDir.TrimEnd(Path.DirectorySeparatorChar));

        internal IEnumerable<string> Files(string folder, string pattern) =>
            Directory.Exists(Path.Combine(RootDir, folder))
                ? Directory.GetFiles(Path.Combine(RootDir, folder), pattern, SearchOption.AllDirectories).OrderBy(f => f)
                : Enumerable.Empty<string>();
    }

    public abstract class Mod
    {
        private ModSettings modSettings;

        public ModContentPack Content { get; }

        public Mod(ModContentPack content) => Content = content;

        public T GetSettings<T>() where T : ModSettings, new()
        {
            if (modSettings == null)
            {
                modSettings = new T { Mod = this };
                Scribe.Load(SettingsFile(typeof(T)), modSettings);
            }
            return (T)modSettings;
        }

        /// <summary>
        /// The file name uses the settings class in this stub; RimWorld names the file after the
        /// Mod subclass, so the names differ from the game's.
        /// </summary>
        internal string SettingsFile(Type type) =>
            Path.Combine(GenFilePaths.ConfigFolderPath, "Mod_" + Content.FolderName + "_" + type.Name + ".xml");

        public virtual void DoSettingsWindowContents(UnityEngine.Rect inRect) { }

        public virtual string SettingsCategory() => "";

        public virtual void WriteSettings() => modSettings?.Write();
    }

    public abstract class ModSettings
    {
        public Mod Mod;

        public virtual void ExposeData() { }

        public void Write() => Scribe.Save(Mod.SettingsFile(GetType()), this);
    }

    public static class GenFilePaths
    {
        public static string ConfigFolderPath = Path.Combine(Path.GetTempPath(), "StandInGame", "Config");
    }

    public enum LoadSaveMode { Inactive, Saving, LoadingVars }

    public static class Scribe
    {
        public static LoadSaveMode mode;
        internal static XmlElement node;

        internal static void Save(string path, ModSettings settings)
        {
            var doc = new XmlDocument();
            node = (XmlElement)doc.AppendChild(doc.CreateElement("SettingsBlock"));
            mode = LoadSaveMode.Saving;
            settings.ExposeData();
            mode = LoadSaveMode.Inactive;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            doc.Save(path);
        }

        internal static void Load(string path, ModSettings settings)
        {
            if (!File.Exists(path)) return;
            var doc = new XmlDocument();
            doc.Load(path);
            node = doc.DocumentElement;
            mode = LoadSaveMode.LoadingVars;
            settings.ExposeData();
            mode = LoadSaveMode.Inactive;
        }
    }

    public static class Scribe_Values
    {
        public static void Look<T>(ref T value, string label, T defaultValue = default(T))
        {
            if (Scribe.mode == LoadSaveMode.Saving && !Equals(value, defaultValue))
            {
                Scribe.node.AppendChild(Scribe.node.OwnerDocument.CreateElement(label)).InnerText =
                    Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else if (Scribe.mode == LoadSaveMode.LoadingVars)
            {
                XmlElement e = Scribe.node[label];
                value = e == null ? defaultValue : (T)ParseHelper.FromString(e.InnerText, typeof(T));
            }
        }
    }

    public static class ParseHelper
    {
        public static object FromString(string text, Type type) =>
            type.IsEnum ? Enum.Parse(type, text.Trim()) : Convert.ChangeType(text.Trim(), type, CultureInfo.InvariantCulture);
    }

    public static class Log
    {
        public static readonly List<string> Received = new List<string>();

        public static void Message(string text) => Add(text);

        public static void Error(string text) => Add("ERROR: " + text);

        private static void Add(string text)
        {
            Received.Add(text);
            Console.WriteLine(text);
        }
    }

    public static class Translator
    {
        internal static readonly Dictionary<string, string> keyed = new Dictionary<string, string>();

        public static string Translate(this string key, params object[] args) =>
            keyed.TryGetValue(key, out string text) ? string.Format(text, args) : key;
    }

    public static class GenTypes
    {
        internal static readonly List<Assembly> assemblies = new List<Assembly>();

        public static IEnumerable<Type> AllTypes => assemblies.SelectMany(a => a.GetTypes());

        public static Type GetTypeInAnyAssembly(string name)
        {
            foreach (string prefix in new[] { "", "Verse.", "RimWorld.", "Verse.AI." })
            {
                foreach (Assembly a in assemblies)
                {
                    Type t = a.GetType(prefix + name);
                    if (t != null) return t;
                }
            }
            Log.Error("Could not find a type named " + name);
            return null;
        }
    }

    public static class LoadedModManager
    {
        public static readonly List<Mod> ModHandles = new List<Mod>();
    }

    public static class PlayDataLoader
    {
        private static readonly HashSet<Type> staticConstructorsRun = new HashSet<Type>();

        /// <summary>Starts the game with the given mod folders, Core first.</summary>
        public static void LoadAllPlayData(params string[] modFolders)
        {
            Log.Received.Clear();
            Messages.Received.Clear();
            LoadedModManager.ModHandles.Clear();
            // A fresh game process starts with no Harmony patches; a later start in the same process
            // removes the earlier start's patches before the mods apply theirs again.
            Type harmony = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("HarmonyLib.Harmony")).FirstOrDefault(t => t != null);
            harmony?.GetMethod("UnpatchAll").Invoke(Activator.CreateInstance(harmony, "StandInGame"), new object[] { null });
            Translator.keyed.Clear();
            GenTypes.assemblies.Clear();
            GenTypes.assemblies.Add(typeof(Def).Assembly);
            foreach (Type t in typeof(Def).Assembly.GetTypes().Where(t => typeof(Def).IsAssignableFrom(t)))
            {
                typeof(DefDatabase<>).MakeGenericType(t).GetMethod("Clear", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            }

            var mods = modFolders.Select(f => new ModContentPack(f)).ToList();
            foreach (ModContentPack mod in mods)
            {
                foreach (string file in mod.Files("Assemblies", "*.dll"))
                {
                    mod.assemblies.Add(LoadAssembly(file));
                }
                GenTypes.assemblies.AddRange(mod.assemblies);
            }
            foreach (ModContentPack mod in mods)
            {
                foreach (Type t in mod.assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
                {
                    LoadedModManager.ModHandles.Add((Mod)Activator.CreateInstance(t, mod));
                }
            }

            var doc = new XmlDocument();
            doc.AppendChild(doc.CreateElement("Defs"));
            foreach (ModContentPack mod in mods)
            {
                foreach (string file in mod.Files("Defs", "*.xml"))
                {
                    foreach (XmlNode n in Read(file).ChildNodes)
                    {
                        if (n is XmlElement e) e.SetAttribute("mod", mod.RootDir);
                        doc.DocumentElement.AppendChild(doc.ImportNode(n, true));
                    }
                }
            }
            foreach (string file in mods.SelectMany(m => m.Files("Patches", "*.xml")))
            {
                foreach (XmlElement op in Read(file).SelectNodes("Operation"))
                {
                    ApplyPatch(doc, op);
                }
            }
            LoadDefs(doc, mods);
            // Only English keyed files are read; RimWorld loads the keyed files of the active
            // language.
            foreach (string file in mods.SelectMany(m => m.Files(Path.Combine("Languages", "English", "Keyed"), "*.xml")))
            {
                foreach (XmlNode n in Read(file).ChildNodes)
                {
                    if (n is XmlElement e) Translator.keyed[e.Name] = e.InnerText;
                }
            }

            Find.CurrentMap = new Map();
            Find.TickManager = new TickManager();

            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(StaticConstructorOnStartup), false)))
            {
                // The runtime runs a class constructor once per process; a later start in the same
                // process runs it again by hand, as a fresh game would.
                if (staticConstructorsRun.Add(t)) RuntimeHelpers.RunClassConstructor(t.TypeHandle);
                else t.TypeInitializer?.Invoke(null, null);
            }
        }

        private static Assembly LoadAssembly(string file)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(file);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.FullName == name.FullName);
            if (loaded != null) return loaded;
            try
            {
                return Assembly.Load(name.FullName);
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(file);
            }
        }

        private static XmlElement Read(string file)
        {
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement;
        }

        private static void ApplyPatch(XmlDocument doc, XmlElement op)
        {
            // Only PatchOperationAdd is applied, and its value nodes are always appended; RimWorld
            // also has operations such as PatchOperationReplace and PatchOperationRemove, and lets
            // an Add prepend through its order field.
            if (op.GetAttribute("Class") != "PatchOperationAdd")
            {
                Log.Error("Unsupported patch operation " + op.GetAttribute("Class"));
                return;
            }
            XmlNodeList targets = doc.SelectNodes(op["xpath"].InnerText);
            if (targets.Count == 0) Log.Error("Patch operation failed: nothing matches " + op["xpath"].InnerText);
            foreach (XmlNode target in targets)
            {
                foreach (XmlNode value in op["value"].ChildNodes)
                {
                    target.AppendChild(doc.ImportNode(value, true));
                }
            }
        }

        private static void LoadDefs(XmlDocument doc, List<ModContentPack> mods)
        {
            var loaded = new List<KeyValuePair<Def, XmlElement>>();
            // Each top-level element becomes one def; the Name, ParentName and Abstract attributes
            // are not read, so the XML inheritance that RimWorld applies before building defs does
            // not happen here.
            foreach (XmlElement e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                var def = (Def)Activator.CreateInstance(TypeOf(e, null));
                def.defName = e["defName"].InnerText;
                def.modContentPack = mods.First(m => m.RootDir == e.GetAttribute("mod"));
                typeof(DefDatabase<>).MakeGenericType(def.GetType()).GetMethod("Add").Invoke(null, new object[] { def });
                loaded.Add(new KeyValuePair<Def, XmlElement>(def, e));
            }
            foreach (var pair in loaded)
            {
                Fill(pair.Key, pair.Value);
            }
            foreach (Type t in GenTypes.AllTypes.Where(t => t.IsDefined(typeof(DefOf), false)))
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    f.SetValue(null, NamedDef(f.FieldType, f.Name));
                }
            }
        }

        private static Type TypeOf(XmlElement e, Type fallback)
        {
            string cls = e.GetAttribute("Class");
            return cls != "" ? GenTypes.GetTypeInAnyAssembly(cls) : fallback ?? GenTypes.GetTypeInAnyAssembly(e.Name);
        }

        private static object NamedDef(Type defType, string defName) =>
            typeof(DefDatabase<>).MakeGenericType(defType).GetMethod("GetNamed").Invoke(null, new object[] { defName, true });

        private static object Fill(object obj, XmlElement e)
        {
            foreach (XmlElement child in e.ChildNodes.OfType<XmlElement>())
            {
                FieldInfo f = obj.GetType().GetField(child.Name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) Log.Error("XML error: " + obj.GetType().Name + " has no field " + child.Name);
                else f.SetValue(obj, Value(child, f.FieldType));
            }
            return obj;
        }

        private static object Value(XmlElement e, Type type)
        {
            if (typeof(Def).IsAssignableFrom(type)) return NamedDef(type, e.InnerText.Trim());
            if (type == typeof(Type)) return GenTypes.GetTypeInAnyAssembly(e.InnerText.Trim());
            if (type == typeof(string) || type.IsPrimitive || type.IsEnum) return ParseHelper.FromString(e.InnerText, type);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (XmlElement li in e.ChildNodes.OfType<XmlElement>())
                {
                    list.Add(Value(li, type.GetGenericArguments()[0]));
                }
                return list;
            }
            return Fill(Activator.CreateInstance(TypeOf(e, type)), e);
        }
    }
}
