/*
 * Loads Spanish translations from YAML- or JSON-style files under the plugin's config folder and
 * pushes them into the game's localization dictionary. Ordinary files map localization keys to
 * text; files named LIT_ map literal on-screen strings to replacements, turned into regexes for
 * Cyrillic text. Harmony patches reapply the key table when the language is set, when words are
 * added and at later game stages, and run literal replacement on localized results and UI text
 * setters. Every patch and check first asks whether Spanish is the selected language, through
 * state shared in static fields. After a delay, lists of mod keys that have no translation are
 * written back to the same folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TraduccionES
{
    /// <summary>
    /// The GUID also names the Harmony instance that applies every patch in this assembly.
    /// </summary>
    [BepInPlugin(GUID, "TraduccionES", VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "norvenex.TraduccionES";
        public const string VERSION = "1.0.2";
        public const string IDIOMA = "Spanish";

        internal static ManualLogSource Log;
        internal static Plugin Instance;
        internal static string Carpeta;

        internal static ConfigEntry<bool> GenerarFaltantes;
        internal static ConfigEntry<KeyCode> TeclaRecargar;

        /// <summary>
        /// Key to translation, with keys stored without a leading '$', so lookups must strip it as
        /// Patch_AddWord does.
        /// </summary>
        internal static readonly Dictionary<string, string> ES = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Key to the file name that last defined it; files load in name order, so a later file
        /// overrides both this and ES.
        /// </summary>
        internal static readonly Dictionary<string, string> ArchivoDe = new Dictionary<string, string>(StringComparer.Ordinal);

        // textos literales (archivos LIT_*): texto exacto -> traduccion, sin tocar claves ni configuracion
        internal static readonly Dictionary<string, string> LIT = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Set by the SetupLanguage prefix and used as a fallback when the game's selected language
        /// cannot be read.
        /// </summary>
        internal static string IdiomaActual = "";

        /// <summary>
        /// The key is a double-quoted string with escapes, a single-quoted string, or a bare token
        /// not starting with whitespace, a quote, '#', ':', braces, brackets or a comma. For
        /// example, `$item_sword: "Espada",` gives k = "$item_sword" and v = "\"Espada\"", with the
        /// trailing comma dropped.
        /// </summary>
        private static readonly Regex Linea = new Regex(@"^\s*(?:""(?<k>(?:\\.|[^""\\])+)""|'(?<k>[^']+)'|(?<k>[^\s""'#:{}\[\],][^:]*?))\s*:\s*(?<v>.*?)\s*,?\s*$", RegexOptions.Compiled);

        /// <summary>
        /// Private members of Localization found by name in Awake; if the game renames them, Tabla,
        /// LimpiarCache and CalcularVanilla stop working.
        /// </summary>
        private static FieldInfo fTranslations;
        private static FieldInfo fCache;
        private static FieldInfo fSettings;
        /// <summary>
        /// Null until CalcularVanilla runs once; after that it is never rebuilt, even if it stayed
        /// empty.
        /// </summary>
        internal static HashSet<string> ClavesVanilla;
        private static bool cacheIdioma;
        /// <summary>
        /// Starts at -1 so the first call always computes the language.
        /// </summary>
        private static int frameIdioma = -1;

        // ---------------------------------------------------------------- ciclo de vida
        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // The folder is created up front so GetFiles in Cargar and the writes in
            // EscribirFaltantes have a target.
            Carpeta = Path.Combine(Paths.ConfigPath, "TraduccionES");
            Directory.CreateDirectory(Carpeta);

            GenerarFaltantes = Config.Bind("General", "GenerarListaFaltantes", true,
                "Genera BepInEx/config/TraduccionES/_faltantes.yml con los textos de mods que aun no tienen traduccion.");
            TeclaRecargar = Config.Bind("General", "TeclaRecargar", KeyCode.None,
                "Tecla para recargar las traducciones sin reiniciar el juego (None = desactivado).");

            // Looked up before Cargar and before patching, because the patches reach these fields
            // as soon as they run.
            fTranslations = AccessTools.Field(typeof(Localization), "m_translations");
            fCache = AccessTools.Field(typeof(Localization), "m_cache");
            fSettings = AccessTools.Field(typeof(Localization), "m_localizationSettings");

            Cargar();
            var h = new Harmony(GUID);
            h.PatchAll(typeof(Plugin).Assembly);
            // Text setters are patched separately by type name, since the UI types may not exist;
            // PatchAll only handles the attribute-marked classes.
            Literales.ParchearUI(h);
        }

        private void Update()
        {
            // With the default None this never fires, so reloading needs a configured key.
            if (TeclaRecargar.Value != KeyCode.None && Input.GetKeyDown(TeclaRecargar.Value))
            {
                Cargar();
                Aplicar(Localization.instance, "recarga manual");
            }
        }

        // ---------------------------------------------------------------- carga de archivos
        internal static void Cargar()
        {
            // All three tables are rebuilt from scratch, so removed entries disappear on reload,
            // but keys already written into the game's table stay there.
            ES.Clear();
            ArchivoDe.Clear();
            LIT.Clear();
            // Names beginning with '_' are skipped, which keeps the generated _faltantes.yml and
            // _claves_mods.yml from being read back as translations.
            var archivos = Directory.GetFiles(Carpeta, "*.*", SearchOption.AllDirectories)
                .Where(f => (f.EndsWith(".yml", StringComparison.OrdinalIgnoreCase) ||
                             f.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
                             f.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) &&
                            !Path.GetFileName(f).StartsWith("_"))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);

            foreach (var ruta in archivos)
            {
                int n = 0;
                // The LIT_ prefix is checked case-insensitively and sends every line of that file
                // to the literal table instead of ES.
                bool literal = Path.GetFileName(ruta).StartsWith("LIT_", StringComparison.OrdinalIgnoreCase);
                try
                {
                    foreach (string sucia in File.ReadAllLines(ruta, Encoding.UTF8))
                    {
                        // Strips a byte-order mark so the first key of a UTF-8 file with BOM still
                        // matches.
                        string linea = sucia.TrimStart('\uFEFF');
                        if (linea.TrimStart().StartsWith("#")) continue;
                        var m = Linea.Match(linea);
                        if (!m.Success) continue;
                        string k = m.Groups["k"].Value.Trim();
                        if (k.StartsWith("\"")) continue; // indentacion/restos que se colaron en la clave
                        // Null or empty values, including block markers, cause the line to be
                        // skipped below.
                        string v = Valor(m.Groups["v"].Value);
                        if (literal)
                        {
                            // texto fijo: clave = texto tal cual, sin tocar claves ni recursos
                            k = Unescape(m.Groups["k"].Value);
                            if (k.Trim().Length == 0 || v == null || v.Length == 0) continue;
                            LIT[k] = v;
                            n++;
                            continue;
                        }
                        // For example "$item_sword" becomes "item_sword"; a key that is only '$'
                        // becomes empty and is skipped.
                        k = Unescape(k).TrimStart('$');
                        if (string.IsNullOrEmpty(k) || v == null || v.Length == 0) continue;
                        ES[k] = v;
                        ArchivoDe[k] = Path.GetFileName(ruta);
                        n++;
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Error leyendo " + ruta + ": " + e.Message);
                }
                Log.LogInfo("Cargado " + Path.GetFileName(ruta) + " (" + n + " textos)");
            }
            // Literal regexes are rebuilt after every load, since they depend on the whole LIT
            // table.
            Literales.Preparar();
            Log.LogInfo("Total de traducciones: " + ES.Count + " (+ " + LIT.Count + " textos fijos)");
        }

        /// <summary>
        /// Double-quoted values get escape processing; single-quoted ones only collapse doubled
        /// quotes, so 'It''s' yields It's. Bare values are returned trimmed as written.
        /// </summary>
        private static string Valor(string v)
        {
            v = v.Trim();
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"') return Unescape(v.Substring(1, v.Length - 2));
            if (v.Length >= 2 && v[0] == '\'' && v[v.Length - 1] == '\'') return v.Substring(1, v.Length - 2).Replace("''", "'");
            if (v == "|" || v == ">" || v == "{" || v == "[") return null; // bloques no usados
            return v;
        }

        private static string Unescape(string s)
        {
            // Strings without a backslash are returned as they are, with no copy.
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone trailing backslash is kept as a literal character.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char d = s[++i];
                switch (d)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    // \r is dropped rather than emitted, so Windows-style escaped line breaks
                    // become plain \n.
                    case 'r': break;
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'u':
                        if (i + 4 < s.Length) { sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16)); i += 4; }
                        break;
                    // Unknown escapes keep both the backslash and the character.
                    default: sb.Append('\\').Append(d); break;
                }
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- aplicar al diccionario del juego
        internal static Dictionary<string, string> Tabla(Localization loc)
        {
            // Returns the game's live dictionary, so writes into it change in-game text directly.
            return loc == null ? null : fTranslations.GetValue(loc) as Dictionary<string, string>;
        }

        // forma rapida (cacheada por fotograma) para no consultar la configuracion en cada acceso
        internal static bool EsEspanolRapido()
        {
            // The selected language is read at most once per frame, which matters for the
            // per-assignment UI hook.
            int f = Time.frameCount;
            if (f != frameIdioma) { frameIdioma = f; cacheIdioma = EsEspanol(); }
            return cacheIdioma;
        }

        // por el idioma seleccionado en el juego; si no se puede leer, por el ultimo idioma preparado
        internal static bool EsEspanol()
        {
            try
            {
                // Any failure here, including a null instance or empty selection, falls back to
                // IdiomaActual.
                var loc = Localization.instance;
                if (loc != null)
                {
                    string sel = loc.GetSelectedLanguage();
                    if (!string.IsNullOrEmpty(sel)) return sel == IDIOMA;
                }
            }
            catch { }
            return IdiomaActual == IDIOMA;
        }

        internal static void Aplicar(Localization loc, string motivo)
        {
            // Nothing is written for other languages, so switching away leaves the game's own
            // table in charge.
            if (!EsEspanol()) return;
            var t = Tabla(loc);
            if (t == null) return;
            int puestas = 0;
            foreach (var kv in ES)
            {
                string previo;
                // Only missing or different values are written, so the logged count is zero on a
                // repeat pass with no changes.
                if (!t.TryGetValue(kv.Key, out previo) || previo != kv.Value)
                {
                    t[kv.Key] = kv.Value;
                    puestas++;
                }
            }
            // Cleared even when nothing changed, so cached lookups never keep older text after a
            // pass.
            LimpiarCache(loc);
            if (puestas > 0) Log.LogInfo("Aplicadas " + puestas + " traducciones (" + motivo + ")");
        }

        internal static void LimpiarCache(Localization loc)
        {
            try
            {
                if (fCache == null) return;
                object cache = fCache.GetValue(loc);
                if (cache == null) return;
                // Clear is found by reflection because the cache's type is not known here; any
                // failure is ignored.
                MethodInfo clear = cache.GetType().GetMethod("Clear", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (clear != null) clear.Invoke(cache, null);
            }
            catch { }
        }

        // ---------------------------------------------------------------- textos faltantes de los mods
        internal static void CalcularVanilla(Localization loc)
        {
            if (ClavesVanilla != null) return;
            ClavesVanilla = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                // GetValue(null) reads a static field, so the settings are shared rather than held
                // by the instance.
                var settings = fSettings.GetValue(null);
                var prop = settings.GetType().GetProperty("Localizations", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var lista = prop == null ? null : prop.GetValue(settings, null) as IEnumerable;
                // Reuses the game's own line splitter so keys are parsed the same way the game
                // parses its bundled files; the first column of each row is taken as the key.
                MethodInfo dqm = AccessTools.Method(typeof(Localization), "DoQuoteLineSplit");
                if (lista == null || dqm == null) return;
                foreach (var o in lista)
                {
                    var ta = o as TextAsset;
                    if (ta == null) continue;
                    var filas = dqm.Invoke(loc, new object[] { new StringReader(ta.text) }) as List<List<string>>;
                    if (filas == null) continue;
                    foreach (var fila in filas)
                        if (fila.Count > 0 && !string.IsNullOrEmpty(fila[0])) ClavesVanilla.Add(fila[0]);
                }
                Log.LogInfo("Claves vanilla detectadas: " + ClavesVanilla.Count);
            }
            catch (Exception e)
            {
                Log.LogWarning("No se pudieron leer las claves vanilla: " + e.Message);
            }
        }

        internal static void EscribirFaltantes(string momento)
        {
            // Returns before touching the game when the config option is off.
            if (!GenerarFaltantes.Value) return;
            var loc = Localization.instance;
            var t = Tabla(loc);
            if (t == null) return;
            CalcularVanilla(loc);
            // Without vanilla keys every entry would look like a mod key, so nothing is written.
            if (ClavesVanilla == null || ClavesVanilla.Count == 0) return;

            // Missing means neither a base-game key nor present in ES; keys are compared exactly,
            // with any '$' they carry.
            var faltantes = t.Where(kv => !ClavesVanilla.Contains(kv.Key) && !ES.ContainsKey(kv.Key))
                             .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                             .ToList();
            var sb = new StringBuilder();
            sb.AppendLine("# Textos registrados por mods que NO estan en ningun archivo de TraduccionES.");
            sb.AppendLine("# Idioma: " + (EsEspanol() ? IDIOMA : IdiomaActual) + " | Momento: " + momento + " | " + DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("# Total: " + faltantes.Count + "  (algunos ya pueden estar en espanol gracias al propio mod)");
            foreach (var kv in faltantes)
                sb.AppendLine(kv.Key + ": \"" + Escape(kv.Value) + "\"");
            // Each line uses Escape so it can be read back by Cargar once the leading underscore
            // is removed from the name.
            string ruta = Path.Combine(Carpeta, "_faltantes.yml");
            File.WriteAllText(ruta, sb.ToString(), new UTF8Encoding(false));

            // además: TODAS las claves de mods que hay en este momento, para generar los archivos por mod sin repetir
            var sb2 = new StringBuilder();
            sb2.AppendLine("# Todas las claves de mods activas en este momento (" + momento + ")");
            // Lists every non-vanilla key, translated or not, noting which translation file covers
            // it.
            foreach (var kv in t.Where(kv => !ClavesVanilla.Contains(kv.Key)).OrderBy(kv => kv.Key, StringComparer.Ordinal))
                sb2.AppendLine(kv.Key + ": \"" + Escape(kv.Value) + "\"" + (ArchivoDe.ContainsKey(kv.Key) ? "   # " + ArchivoDe[kv.Key] : ""));
            File.WriteAllText(Path.Combine(Carpeta, "_claves_mods.yml"), sb2.ToString(), new UTF8Encoding(false));

            Log.LogInfo("Lista de faltantes escrita (" + faltantes.Count + ") en " + ruta);
        }

        internal static string Escape(string s)
        {
            // Reverses what Unescape handles for backslash, quote, newline and tab; carriage
            // returns are removed.
            return (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n").Replace("\t", "\\t");
        }

        // ejecuta una accion tras esperar unos segundos
        internal static IEnumerator DespuesDe(float seg, Action a)
        {
            // Runs as a coroutine on the plugin object, so it needs Plugin.Instance to be alive.
            yield return new WaitForSeconds(seg);
            // Errors from the action are only logged, so a failed pass does not break the
            // coroutine.
            try { a(); } catch (Exception e) { Log.LogWarning(e.Message); }
        }
    }

    // ===================================================================== parches
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    static class Patch_SetupLanguage
    {
        /// <summary>
        /// Runs first so IdiomaActual is set before any other patch on this method reads it.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(string language) { Plugin.IdiomaActual = language ?? ""; }

        /// <summary>
        /// Negative priority puts this after default-priority postfixes, once the table is built.
        /// </summary>
        [HarmonyPriority(-1)]       // despues de que el juego lo haya construido
        static void Postfix(Localization __instance) { Plugin.Aplicar(__instance, "SetupLanguage"); }
    }

    [HarmonyPatch(typeof(Localization), "AddWord")]
    static class Patch_AddWord
    {
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Localization __instance, string key)
        {
            if (key == null || !Plugin.EsEspanol()) return;
            string es;
            // ES keys have no '$', so it is stripped for lookup, but the game's table is written
            // under the key as given.
            if (Plugin.ES.TryGetValue(key.TrimStart('$'), out es))
            {
                var t = Plugin.Tabla(__instance);
                if (t != null) t[key] = es;
            }
        }
    }

    static class Literales
    {
        /// <summary>
        /// Matches {0}, {name} or {name:format}; group 1 is the number or lowercase name, and the
        /// format part is ignored.
        /// </summary>
        private static readonly Regex Hueco = new Regex(@"\{([0-9]+|[a-z]+)(?::[^}]*)?\}", RegexOptions.Compiled);
        private static readonly List<KeyValuePair<string, string>> EnLargos = new List<KeyValuePair<string, string>>();
        private static readonly List<KeyValuePair<Regex, string>> RuPlantillas = new List<KeyValuePair<Regex, string>>();
        private static readonly List<KeyValuePair<string, string>> RuFragmentos = new List<KeyValuePair<string, string>>();
        private static readonly List<KeyValuePair<Regex, string>> RuCortos = new List<KeyValuePair<Regex, string>>();
        /// <summary>
        /// Remembers the result for each input, including inputs left unchanged, and is emptied by
        /// Preparar and when it grows past 4000 entries.
        /// </summary>
        private static readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.Ordinal);

        internal static bool TieneCirilico(string s)
        {
            if (s == null) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // The Unicode Cyrillic block is treated as text that still needs translating.
                if (c >= 0x400 && c <= 0x4FF) return true;
            }
            return false;
        }

        internal static void Preparar()
        {
            EnLargos.Clear(); RuPlantillas.Clear(); RuFragmentos.Clear(); RuCortos.Clear(); cache.Clear();
            // Longest first, so a long entry is applied before a shorter one it contains.
            foreach (var kv in Plugin.LIT.OrderByDescending(k => k.Key.Length))
            {
                string orig = kv.Key;
                if (!TieneCirilico(orig))
                {
                    // Non-Cyrillic literals shorter than 12 characters get only exact-match use in
                    // Traducir.
                    if (orig.Length >= 12) EnLargos.Add(kv); // la lista llega ordenada de mas larga a mas corta
                    continue;
                }
                // plantilla con huecos {0}, {nombre} o {nombre:formato}: se convierte en regex y cada hueco en un grupo
                if (Hueco.IsMatch(orig))
                {
                    var ids = new List<string>();
                    var sb = new StringBuilder();
                    int pos = 0;
                    var ms = Hueco.Matches(orig);
                    for (int i = 0; i < ms.Count; i++)
                    {
                        var m = ms[i];
                        // Text between placeholders is escaped; for "X {0} Y {name}" the pattern
                        // becomes "X\ (.+?)\ Y\ ([^\s.,;:!?)\]]+)".
                        sb.Append(Regex.Escape(orig.Substring(pos, m.Index - pos)));
                        bool ultimo = m.Index + m.Length == orig.Length;
                        // A placeholder at the very end stops before whitespace or punctuation, so
                        // trailing periods stay outside the capture.
                        sb.Append(ultimo ? @"([^\s.,;:!?)\]]+)" : "(.+?)"); // el ultimo hueco suele ser un nombre o numero
                        ids.Add(m.Groups[1].Value);
                        pos = m.Index + m.Length;
                    }
                    sb.Append(Regex.Escape(orig.Substring(pos)));
                    string trad = kv.Value;
                    var re = new Regex(sb.ToString(), RegexOptions.Compiled);
                    // Dollars in the translation are doubled to stay literal, then each
                    // placeholder maps to its capture by position: with ids ["0","name"], "A
                    // {name} B {0}" becomes "A ${2} B ${1}". Unknown placeholders stay as written.
                    string repl = Hueco.Replace(trad.Replace("$", "$$"), delegate(Match mm)
                    {
                        int idx = ids.IndexOf(mm.Groups[1].Value);
                        return idx >= 0 ? "${" + (idx + 1) + "}" : mm.Value;
                    });
                    RuPlantillas.Add(new KeyValuePair<Regex, string>(re, repl));
                }
                else if (orig.Trim().Length >= 1)
                {
                    // Letter lookarounds are added only at ends that are letters, so a short word
                    // does not match inside a longer one.
                    string patron = (char.IsLetter(orig[0]) ? @"(?<!\p{L})" : "") + Regex.Escape(orig) + (char.IsLetter(orig[orig.Length - 1]) ? @"(?!\p{L})" : "");
                    RuCortos.Add(new KeyValuePair<Regex, string>(new Regex(patron, RegexOptions.Compiled), kv.Value.Replace("$", "$$")));
                }
            }
        }

        internal static string Traducir(string s)
        {
            // An exact LIT match wins before any pattern work.
            if (string.IsNullOrEmpty(s) || Plugin.LIT.Count == 0) return s;
            string exacta;
            if (Plugin.LIT.TryGetValue(s, out exacta)) return exacta;
            bool cir = TieneCirilico(s);
            // Short non-Cyrillic text is returned without caching, matching the 12-character floor
            // used for EnLargos.
            if (!cir && s.Length < 12) return s;
            if (cache.TryGetValue(s, out exacta)) return exacta;
            string r = s;
            try
            {
                if (cir)
                {
                    // Templates run in order and each sees the result of the previous one.
                    foreach (var p in RuPlantillas) if (p.Key.IsMatch(r)) r = p.Key.Replace(r, p.Value);
                    if (TieneCirilico(r)) foreach (var f in RuFragmentos) if (r.IndexOf(f.Key, StringComparison.Ordinal) >= 0) r = r.Replace(f.Key, f.Value);
                    // Short word replacements run only while Cyrillic remains after the templates.
                    if (TieneCirilico(r)) foreach (var c in RuCortos) r = c.Key.Replace(r, c.Value);
                }
                else
                {
                    // Non-Cyrillic text gets plain substring replacement from the long literals,
                    // longest first.
                    foreach (var kv in EnLargos) if (r.IndexOf(kv.Key, StringComparison.Ordinal) >= 0) r = r.Replace(kv.Key, kv.Value);
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Literales: " + e.Message); r = s; }
            // The cache is emptied all at once rather than trimmed when it grows past 4000
            // entries.
            if (cache.Count > 4000) cache.Clear();
            cache[s] = r;
            return r;
        }

        // vigila los textos que se asignan a la interfaz: solo los que TODAVIA tienen ruso
        // (un texto ya traducido no vuelve a tocarse, asi que no hay bucles ni coste apreciable)
        internal static void ParchearUI(Harmony h)
        {
            // The prefix is found by name string, so renaming PrefijoTexto breaks the UI hook.
            var pre = new HarmonyMethod(typeof(Literales).GetMethod("PrefijoTexto", BindingFlags.Static | BindingFlags.NonPublic));
            foreach (var nombre in new[] { "TMPro.TMP_Text", "UnityEngine.UI.Text" })
            {
                try
                {
                    Type t = AccessTools.TypeByName(nombre);
                    var set = t == null ? null : AccessTools.PropertySetter(t, "text");
                    if (set != null) { h.Patch(set, prefix: pre); Plugin.Log.LogInfo("Textos de interfaz vigilados: " + nombre); }
                }
                catch (Exception e) { Plugin.Log.LogWarning("No se pudo vigilar " + nombre + ": " + e.Message); }
            }
        }

        /// <summary>
        /// The prefix rewrites the value before the setter stores it, so the component never shows
        /// the original.
        /// </summary>
        private static void PrefijoTexto(ref string value)
        {
            // The cheap Cyrillic check runs before the language check, so most assignments return
            // at once.
            if (value == null || !TieneCirilico(value) || !Plugin.EsEspanolRapido()) return;
            value = Traducir(value);
        }
    }

    [HarmonyPatch(typeof(Localization), "Localize", new Type[] { typeof(string) })]
    static class Patch_Localize
    {
        // ultima posicion: despues de los mods con traduccion propia
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        static void Postfix(ref string __result)
        {
            // Runs last, after other mods' postfixes have produced their text.
            if (string.IsNullOrEmpty(__result) || Plugin.LIT.Count == 0 || !Plugin.EsEspanolRapido()) return;
            __result = Literales.Traducir(__result);
        }
    }

    // repaso tras abrir la partida / cargar un mundo (por si algun mod lo sobreescribe mas tarde)
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    static class Patch_Menu
    {
        static void Postfix(FejdStartup __instance)
        {
            Plugin.Aplicar(Localization.instance, "menu");
            // A second pass after 8 seconds catches keys added later, then writes the missing
            // lists with that state.
            Plugin.Instance.StartCoroutine(Plugin.DespuesDe(8f, () => { Plugin.Aplicar(Localization.instance, "menu+8s"); Plugin.EscribirFaltantes("menu principal"); }));
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class Patch_ZNetScene
    {
        static void Postfix() { Plugin.Aplicar(Localization.instance, "ZNetScene"); }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class Patch_Spawn
    {
        static bool hecho;
        static void Postfix(Player __instance)
        {
            // Only the local player triggers this; other spawned players are ignored.
            if (__instance != Player.m_localPlayer) return;
            Plugin.Aplicar(Localization.instance, "jugador");
            // The delayed pass and list writing happen once per session, while the immediate pass
            // repeats on each spawn.
            if (hecho) return;
            hecho = true;
            Plugin.Instance.StartCoroutine(Plugin.DespuesDe(10f, () => { Plugin.Aplicar(Localization.instance, "jugador+10s"); Plugin.EscribirFaltantes("en el mundo"); }));
        }
    }
}
