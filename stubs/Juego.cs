// Stand-in del juego: no se puede tener aqui, asi que esto da solo las clases y miembros que usa el
// plug-in, con el comportamiento que sus parches esperan. Los metodos parcheados llevan NoInlining
// para que ninguna llamada se salte su parche.
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public class LocalizationSettings
{
    // las tablas de textos del propio juego
    public List<TextAsset> Localizations { get; } = new List<TextAsset>();
}

public class Localization
{
    private static readonly Regex Clave = new Regex(@"\$(\w+)");
    public static LocalizationSettings m_localizationSettings = new LocalizationSettings();
    public static Localization instance { get; } = new Localization();

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly Dictionary<string, string> m_cache = new Dictionary<string, string>();
    private string m_idioma = "";

    public string GetSelectedLanguage() { return m_idioma; }

    // elige el idioma y rellena la tabla con su columna de cada tabla del juego
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLanguage(string language)
    {
        m_idioma = language;
        m_translations.Clear();
        m_cache.Clear();
        foreach (var tabla in m_localizationSettings.Localizations)
        {
            var filas = DoQuoteLineSplit(new StringReader(tabla.text));
            int col = filas.Count == 0 ? -1 : filas[0].IndexOf(language);
            if (col <= 0) continue;
            for (int i = 1; i < filas.Count; i++)
                if (filas[i].Count > col) AddWord(filas[i][0], filas[i][col]);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddWord(string key, string value) { m_translations[key] = value; }

    // cambia cada $clave por su texto de la tabla y guarda el resultado
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string Localize(string text)
    {
        string r;
        if (m_cache.TryGetValue(text, out r)) return r;
        r = Clave.Replace(text, m => m_translations.TryGetValue(m.Groups[1].Value, out var v) ? v : m.Value);
        m_cache[text] = r;
        return r;
    }

    // filas de una tabla separada por comas; una celda entre comillas puede tener comas, saltos y ""
    public static List<List<string>> DoQuoteLineSplit(StringReader reader)
    {
        var filas = new List<List<string>>();
        var fila = new List<string>();
        var celda = new StringBuilder();
        bool comillas = false;
        for (int c = reader.Read(); c >= 0; c = reader.Read())
        {
            if (comillas)
            {
                if (c != '"') celda.Append((char)c);
                else if (reader.Peek() == '"') celda.Append((char)reader.Read());
                else comillas = false;
            }
            else if (c == '"') comillas = true;
            else if (c == ',' || c == '\n')
            {
                fila.Add(celda.ToString());
                celda.Clear();
                if (c == '\n') { filas.Add(fila); fila = new List<string>(); }
            }
            else if (c != '\r') celda.Append((char)c);
        }
        if (fila.Count > 0 || celda.Length > 0) { fila.Add(celda.ToString()); filas.Add(fila); }
        return filas;
    }
}

public class FejdStartup
{
    // el menu principal se abre
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }
}

public class ZNetScene
{
    // un mundo se carga
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

public class Player
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned() { }
}
