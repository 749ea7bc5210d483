// Stand-in del cargador de mods BepInEx: no se puede tener aqui, asi que esto da solo lo que usa
// el plug-in (atributo, registro, archivo .cfg y rutas) para que pueda arrancar.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        // carpeta del juego; el anfitrion la fija antes de crear los plug-ins
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string nombre;
        public ManualLogSource(string sourceName) { nombre = sourceName; }
        public void LogInfo(object data) { Escribir("Info", data); }
        public void LogWarning(object data) { Escribir("Warning", data); }
        public void LogError(object data) { Escribir("Error", data); }
        private void Escribir(string nivel, object data) { Console.WriteLine("[" + nivel + ": " + nombre + "] " + data); }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string ruta;
        private readonly Dictionary<string, string> valores = new Dictionary<string, string>();
        private readonly HashSet<string> secciones = new HashSet<string>();

        // lee las lineas "Clave = Valor" bajo cada [Seccion]
        public ConfigFile(string configPath)
        {
            ruta = configPath;
            if (!File.Exists(ruta)) return;
            string seccion = "";
            foreach (string sucia in File.ReadAllLines(ruta))
            {
                string linea = sucia.Trim();
                int igual = linea.IndexOf('=');
                if (linea.StartsWith("[") && linea.EndsWith("]")) secciones.Add(seccion = linea.Substring(1, linea.Length - 2).Trim());
                else if (!linea.StartsWith("#") && igual > 0) valores[seccion + "." + linea.Substring(0, igual).Trim()] = linea.Substring(igual + 1).Trim();
            }
        }

        // lo escrito por el usuario si se puede leer; si no, el valor por defecto. Un ajuste que
        // falta en el archivo se escribe con su descripcion para que el usuario lo encuentre.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entrada = new ConfigEntry<T> { Value = defaultValue };
            string texto;
            if (valores.TryGetValue(section + "." + key, out texto))
            {
                try { entrada.Value = (T)(typeof(T).IsEnum ? Enum.Parse(typeof(T), texto, true) : Convert.ChangeType(texto, typeof(T), CultureInfo.InvariantCulture)); }
                catch (Exception) { }
                return entrada;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.AppendAllText(ruta, (secciones.Add(section) ? "[" + section + "]\n\n" : "") + "## " + description + "\n" + key + " = " + defaultValue + "\n\n");
            return entrada;
        }
    }
}
