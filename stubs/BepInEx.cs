// Stand-in for the BepInEx mod loader, which cannot run here: the plug-in attribute, the plug-in base class with its settings file and log, and the loader's paths.
using System; using System.Collections.Generic; using System.Globalization; using System.IO; using System.Linq; using System.Reflection; using BepInEx.Configuration; using BepInEx.Logging;
namespace BepInEx{
[AttributeUsage(AttributeTargets.Class)]public sealed class BepInPlugin:Attribute{public string GUID,Name,Version;public BepInPlugin(string GUID,string Name,string Version){this.GUID=GUID;this.Name=Name;this.Version=Version;}}
public abstract class BaseUnityPlugin:UnityEngine.MonoBehaviour{public ConfigFile Config{get;}public ManualLogSource Logger{get;}protected BaseUnityPlugin(){var info=GetType().GetCustomAttribute<BepInPlugin>();Config=new ConfigFile(Path.Combine(Paths.ConfigPath,info.GUID+".cfg"));Logger=new ManualLogSource(info.Name);}}
/// <summary>
/// The game's folder is the folder the game was started in.
/// </summary>
public static class Paths{public static string ConfigPath{get;set;}=Path.Combine(Environment.CurrentDirectory,"BepInEx","config");}
}
namespace BepInEx.Configuration{
/// <summary>
/// A settings file of [Section] headings and Key = Value lines, read when opened and written whenever an entry is bound or changed.
/// </summary>
public sealed class ConfigFile{readonly string path;readonly Dictionary<string,string>saved=new();readonly List<(string Section,string Key,string Description,Func<string>Text)>entries=new();public ConfigFile(string path){this.path=path;if(!File.Exists(path))return;string section="";foreach(var raw in File.ReadAllLines(path)){var line=raw.Trim();int equals=line.IndexOf('=');if(line.StartsWith("[")&&line.EndsWith("]"))section=line.Trim('[',']');else if(!line.StartsWith("#")&&equals>0)saved[section+"."+line.Substring(0,equals).Trim()]=line.Substring(equals+1).Trim();}}public ConfigEntry<T> Bind<T>(string section,string key,T defaultValue,string description){var entry=new ConfigEntry<T>(this,defaultValue);if(saved.TryGetValue(section+"."+key,out var text))try{entry.value=(T)(typeof(T).IsEnum?Enum.Parse(typeof(T),text,true):Convert.ChangeType(text,typeof(T),CultureInfo.InvariantCulture));}catch(Exception){}entries.Add((section,key,description,()=>Convert.ToString(entry.Value,CultureInfo.InvariantCulture)));Save();return entry;}internal void Save(){Directory.CreateDirectory(Path.GetDirectoryName(path));File.WriteAllLines(path,entries.GroupBy(e=>e.Section).SelectMany(g=>new[]{"["+g.Key+"]"}.Concat(g.SelectMany(e=>new[]{"## "+e.Description,e.Key+" = "+e.Text(),""}))));}}
public sealed class ConfigEntry<T>{readonly ConfigFile file;internal T value;internal ConfigEntry(ConfigFile file,T value){this.file=file;this.value=value;}public T Value{get=>value;set{this.value=value;file.Save();}}}
}
namespace BepInEx.Logging{public sealed class ManualLogSource{readonly string name;public ManualLogSource(string name)=>this.name=name;public void LogInfo(object data)=>Console.WriteLine("[Info   :"+name+"] "+data);}}
