// Ejemplo: hace la parte del cargador BepInEx y del juego con los stand-ins de stubs/, para probar el
// plug-in con archivos de traduccion propios. Lee los sucesos del juego de la entrada, uno por fotograma.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using TraduccionES;
using UnityEngine;

string carpeta = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
Paths.GameRootPath = carpeta;
string tablas = Path.Combine(carpeta, "Localization");
if (Directory.Exists(tablas))
    foreach (string csv in Directory.GetFiles(tablas, "*.csv").OrderBy(f => f, StringComparer.Ordinal))
        Localization.m_localizationSettings.Localizations.Add(new TextAsset(File.ReadAllText(csv)));

Motor.Agregar<Plugin>();
var ui = new UnityEngine.UI.Text();
string linea;
while ((linea = Console.ReadLine()) != null)
{
    string[] partes = linea.Trim().Split(' ', 2);
    string resto = partes.Length > 1 ? partes[1] : "";
    string[] kv = resto.Split(' ', 2);
    string clave = kv[0], texto = kv.Length > 1 ? kv[1] : "";
    switch (partes[0])
    {
        case "language": Localization.instance.SetupLanguage(resto); break;
        case "addword": Localization.instance.AddWord(clave, texto); break;
        // otro mod escribe directamente en la tabla del juego, sin AddWord
        case "set":
            var tabla = (Dictionary<string, string>)AccessTools.Field(typeof(Localization), "m_translations").GetValue(Localization.instance);
            tabla[clave] = texto;
            break;
        case "menu": new FejdStartup().Start(); break;
        case "world": new ZNetScene().Awake(); break;
        case "spawn":
            Player.m_localPlayer ??= new Player();
            Player.m_localPlayer.OnSpawned();
            break;
        case "wait": Motor.Esperar(float.Parse(resto, CultureInfo.InvariantCulture)); continue;
        case "key": Motor.Fotograma(Enum.Parse<KeyCode>(resto, true)); continue;
        case "localize": Console.WriteLine(Localization.instance.Localize(resto)); break;
        case "ui":
            ui.text = resto;
            Console.WriteLine(ui.text);
            break;
        case "": break;
        default: Console.WriteLine("Orden desconocida: " + partes[0]); break;
    }
    Motor.Fotograma();
}
