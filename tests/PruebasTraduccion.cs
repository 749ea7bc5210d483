// Pruebas de TraduccionES: un solo plug-in, creado como lo crea el cargador (Harmony parchea una vez
// por proceso), sobre una carpeta de juego temporal con una tabla del juego y archivos de traduccion.
// Cada prueba deja terminadas las esperas que empieza, para que ninguna escriba en la siguiente.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using TraduccionES;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests the TraduccionES plug-in end to end against a temporary game folder. The static
/// constructor writes the translation files, the config file and the game's own table, then creates
/// the single plug-in, so every test shares one Plugin.ES, one Plugin.LIT and one current language.
/// Because of that, each test sets the language it needs, and deletes, reloads or restores whatever
/// it changes. Language changes, key presses and timed writes only take effect when a test advances
/// Motor by a frame or by seconds.
/// </summary>
public class PruebasTraduccion
{
    /// <summary>
    /// A fresh folder name per process, so files left by an earlier run never reach these tests.
    /// </summary>
    static readonly string Juego = Path.Combine(Path.GetTempPath(), "TraduccionES-" + Guid.NewGuid().ToString("N"));
    static readonly string Carpeta = Path.Combine(Juego, "BepInEx", "config", "TraduccionES");
    static readonly string Faltantes = Path.Combine(Carpeta, "_faltantes.yml");
    /// <summary>
    /// Never cleared, so log checks use Contains on everything printed since start-up.
    /// </summary>
    static readonly StringWriter Registro = new StringWriter();

    static PruebasTraduccion()
    {
        // Four of these lines load (item_wood, item_stone, menu_start, mod_sword). The comment,
        // the block marker and the empty value are skipped. The quoted key loses its leading $,
        // and its value exercises the escapes the reader must decode.
        Escribir("a_base.yml", "# comentario: no", "item_wood: Madera",
            @"""$item_stone"": ""Piedra\tgris \u00e9 \\ \/ \""x\"""",", "'menu_start': 'Empezar ''ya'''",
            "bloque: |", "vacio:", "mod_sword: Espada del mod");
        // Loads after a_base.yml, so its item_wood replaces "Madera" with "Madera buena"; the
        // trailing comma must not stop the read.
        Escribir("sub/b_sobre.json", "{", "  \"item_wood\": \"Madera buena\",", "}");
        // Names starting with an underscore and non-.yml/.json files are not loaded, as the Carga
        // test shows.
        Escribir("_propia.yml", "ignorada: No");
        Escribir("notas.txt", "txt_key: No");
        // The LIT_ prefix sends these entries to Plugin.LIT instead of Plugin.ES. The {name},
        // {0:N0}, {a} and {b} parts act as template holes, and the last pair swaps their order.
        Escribir("LIT_textos.yml", "\"Hello\": \"Hola\"", "\"Press any key to continue\": \"Pulsa una tecla\"",
            "\"Привет, {name}! У тебя {0:N0} монет\": \"¡Hola, {name}! Tienes {0:N0} monedas\"",
            "\"Сила {a} и {b}\": \"{b} y {a}\"", "\"меч\": \"espada\"");
        // Preset to F5 so the test can tell the file was read rather than defaulted;
        // GenerarListaFaltantes is absent here and must be added by the plug-in.
        File.WriteAllText(Path.Combine(Juego, "BepInEx", "config", "norvenex.TraduccionES.cfg"), "[General]\nTeclaRecargar = F5\n");
        // item_wood has its own Spanish text, which the plug-in must override. menu_settings is a
        // game key, quoted because it has a comma, and it must never show up in the mod lists.
        Localization.m_localizationSettings.Localizations.Add(new TextAsset(
            "KEY,English,Spanish\nitem_wood,Wood,Madera del juego\nmenu_settings,\"Settings, all\",Opciones\n"));
        // Must come before the plug-in is created, or the load messages would not be captured.
        Console.SetOut(Registro);
        Paths.GameRootPath = Juego;
        // Last, because creation reads the game root, the config and the files written above.
        Motor.Agregar<Plugin>();
    }

    /// <summary>
    /// Creates any subfolder first and returns the path so a test can delete the file afterwards.
    /// </summary>
    static string Escribir(string nombre, params string[] lineas)
    {
        string ruta = Path.Combine(Carpeta, nombre);
        Directory.CreateDirectory(Path.GetDirectoryName(ruta));
        File.WriteAllText(ruta, string.Join("\n", lineas));
        return ruta;
    }

    static Localization Loc => Localization.instance;
    /// <summary>
    /// The live dictionary behind Localization; tests write into it directly to act like a mod
    /// overwriting a key.
    /// </summary>
    static Dictionary<string, string> Tabla => Plugin.Tabla(Loc);

    static void Idioma(string idioma)
    {
        Loc.SetupLanguage(idioma);
        // The plug-in reads the language once per frame, so without this step the change would not
        // be seen.
        Motor.Fotograma();
    }

    [Fact]
    public void Arranque_CreaLaCarpetaLeeLosAjustesYRegistraLaCarga()
    {
        Assert.True(Directory.Exists(Carpeta));
        Assert.Equal(KeyCode.F5, Plugin.TeclaRecargar.Value);
        Assert.True(Plugin.GenerarFaltantes.Value);
        Assert.Contains("GenerarListaFaltantes = True", File.ReadAllText(Path.Combine(Juego, "BepInEx", "config", "norvenex.TraduccionES.cfg")));
        string log = Registro.ToString();
        Assert.Contains("Cargado a_base.yml (4 textos)", log);
        Assert.Contains("Cargado LIT_textos.yml (5 textos)", log);
        // Four distinct keys, because the duplicated item_wood in b_sobre.json adds no new entry.
        Assert.Contains("Total de traducciones: 4 (+ 5 textos fijos)", log);
        Assert.Contains("Textos de interfaz vigilados: TMPro.TMP_Text", log);
        Assert.Contains("Textos de interfaz vigilados: UnityEngine.UI.Text", log);
    }

    [Fact]
    public void Carga_LeeLasLineasEnOrdenDeNombreYSaltaLoDemas()
    {
        Assert.Equal("Madera buena", Plugin.ES["item_wood"]);
        Assert.Equal("Piedra\tgris é \\ / \"x\"", Plugin.ES["item_stone"]);
        Assert.Equal("Empezar 'ya'", Plugin.ES["menu_start"]);
        foreach (string saltada in new[] { "bloque", "vacio", "ignorada", "txt_key", "Hello", "# comentario" })
            Assert.False(Plugin.ES.ContainsKey(saltada), saltada);
        Assert.Equal("espada", Plugin.LIT["меч"]);
    }

    [Fact]
    public void Carga_UnArchivoIlegibleSeRegistraYElRestoCarga()
    {
        string ruta = Escribir("0_bloqueado.yml", "bloqueada: Si");
        // The exclusive lock makes this file fail to read; its name sorts first, and the files
        // after it still load.
        using (new FileStream(ruta, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Plugin.Cargar();
        File.Delete(ruta);
        Assert.Contains("[Error: TraduccionES] Error leyendo " + ruta, Registro.ToString());
        Assert.False(Plugin.ES.ContainsKey("bloqueada"));
        Assert.Equal("Madera buena", Plugin.ES["item_wood"]);
    }

    [Fact]
    public void SetupLanguage_SoloEnEspanolEscribeLosTextos()
    {
        Idioma("English");
        // In English the game's own value stays, and the mod key is absent.
        Assert.Equal("Wood", Tabla["item_wood"]);
        Assert.False(Tabla.ContainsKey("mod_sword"));
        Idioma("Spanish");
        Assert.Equal("Madera buena", Tabla["item_wood"]);
        Assert.Equal("Espada del mod", Loc.Localize("$mod_sword"));
    }

    [Fact]
    public void AddWord_GuardaElTextoEspanolDeLaPalabraDeUnMod()
    {
        Idioma("Spanish");
        Loc.AddWord("mod_sword", "Sword");
        // The key keeps its $ as given, but the value comes from the ES entry stored without it.
        Loc.AddWord("$item_stone", "Stone");
        // A key with no Spanish text keeps the mod's text.
        Loc.AddWord("mod_otro", "Other");
        Assert.Equal("Espada del mod", Tabla["mod_sword"]);
        Assert.Equal(Plugin.ES["item_stone"], Tabla["$item_stone"]);
        Assert.Equal("Other", Tabla["mod_otro"]);
        Idioma("English");
        Loc.AddWord("mod_sword", "Sword");
        Assert.Equal("Sword", Tabla["mod_sword"]);
    }

    [Fact]
    public void Localize_PasaLosTextosLiteralesSoloEnEspanol()
    {
        Idioma("Spanish");
        Assert.Equal("Hola", Loc.Localize("Hello"));
        // A literal inside a longer text is replaced in place.
        Assert.Equal("Ahora: Pulsa una tecla", Loc.Localize("Ahora: Press any key to continue"));
        // el idioma se lee una vez por fotograma: el cambio se ve desde el siguiente
        Loc.SetupLanguage("English");
        Assert.Equal("Hola", Loc.Localize("Hello"));
        Motor.Fotograma();
        Assert.Equal("Hello", Loc.Localize("Hello"));
    }

    [Fact]
    public void Literales_PlantillasPalabrasEnterasYTextosCortos()
    {
        // {name} captures Ольга and {0:N0} captures 1,500; the trailing period survives.
        Assert.Equal("¡Hola, Ольга! Tienes 1,500 monedas.", Literales.Traducir("Привет, Ольга! У тебя 1,500 монет."));
        // {a}=3 and {b}=4 are written back in the translation's order: "4 y 3".
        Assert.Equal("Poder: 4 y 3.", Literales.Traducir("Poder: Сила 3 и 4."));
        // Only whole words match, so мечник is left alone.
        Assert.Equal("большой espada, мечник", Literales.Traducir("большой меч, мечник"));
        Assert.Equal("Hello there, friend", Literales.Traducir("Hello there, friend"));
    }

    [Fact]
    public void TextoDeInterfaz_TraduceSoloElCirilicoEnEspanol()
    {
        Idioma("Spanish");
        // Assigning text goes through the plug-in, which in Spanish rewrites only Cyrillic text;
        // "Hello" stays as written.
        var ui = new UnityEngine.UI.Text { text = "большой меч" };
        var tmp = new TMPro.TMP_Text { text = "меч" };
        var ingles = new UnityEngine.UI.Text { text = "Hello" };
        Assert.Equal("большой espada", ui.text);
        Assert.Equal("espada", tmp.text);
        Assert.Equal("Hello", ingles.text);
        Idioma("English");
        ui.text = "меч";
        Assert.Equal("меч", ui.text);
    }

    [Fact]
    public void TeclaRecargar_RecargaYAplicaAlPulsarla()
    {
        Idioma("Spanish");
        string ruta = Escribir("c_nueva.yml", "nueva: Nueva");
        try
        {
            // F6 is not the configured key, so nothing reloads.
            Motor.Fotograma(KeyCode.F6);
            Assert.False(Tabla.ContainsKey("nueva"));
            Motor.Fotograma(KeyCode.F5);
            Assert.Equal("Nueva", Tabla["nueva"]);
        }
        finally
        {
            File.Delete(ruta);
            // Reloads without the file so "nueva" does not leak into later tests.
            Plugin.Cargar();
        }
    }

    [Fact]
    public void Faltantes_SeEscribenOchoSegundosTrasAbrirElMenu()
    {
        Idioma("Spanish");
        Loc.AddWord("mod_sin_traducir", "Untranslated \"x\"");
        Loc.AddWord("mod_sword", "Sword");
        File.Delete(Faltantes);
        new FejdStartup().Start();
        // Opening the menu starts an eight-second wait: at 7.9 s there is no file yet, and the
        // extra 0.1 s reaches 8.
        Motor.Esperar(7.9f);
        Assert.False(File.Exists(Faltantes));
        Motor.Esperar(0.1f);
        string faltan = File.ReadAllText(Faltantes);
        // Quotes in the mod's text are escaped. mod_sword already has Spanish, so it is not listed
        // as missing.
        Assert.Contains("mod_sin_traducir: \"Untranslated \\\"x\\\"\"", faltan);
        Assert.DoesNotContain("mod_sword", faltan);
        Assert.DoesNotContain("menu_settings", faltan);
        string todas = File.ReadAllText(Path.Combine(Carpeta, "_claves_mods.yml"));
        // Every mod key is listed with its Spanish text and the file it came from.
        Assert.Contains("mod_sword: \"Espada del mod\"   # a_base.yml", todas);
        Assert.DoesNotContain("menu_settings", todas);

        File.Delete(Faltantes);
        // Restored in finally because every test shares this setting.
        Plugin.GenerarFaltantes.Value = false;
        try
        {
            new FejdStartup().Start();
            Motor.Esperar(8);
            Assert.False(File.Exists(Faltantes));
        }
        finally { Plugin.GenerarFaltantes.Value = true; }
    }

    [Fact]
    public void Pasadas_VuelvenAEscribirLoQueUnModCambio()
    {
        Idioma("Spanish");
        var jugador = new Player();
        Player.m_localPlayer = jugador;
        int n = 0;
        // Each of these moments must write the Spanish texts back over a mod's change: the menu
        // opening, the scene waking, and the local player spawning.
        foreach (Action pasada in new Action[] { () => new FejdStartup().Start(), () => new ZNetScene().Awake(), jugador.OnSpawned })
        {
            // texto nuevo en cada pasada, para que la cache del juego lo guarde con el valor del mod
            string texto = "$item_wood " + ++n;
            Tabla["item_wood"] = "Mod wood";
            Assert.Equal("Mod wood " + n, Loc.Localize(texto));
            pasada();
            Assert.Equal("Madera buena " + n, Loc.Localize(texto));
        }
        Tabla["item_wood"] = "Mod wood";
        // This player is not m_localPlayer, so its spawn leaves the mod's value in place.
        new Player().OnSpawned();
        Assert.Equal("Mod wood", Tabla["item_wood"]);

        // la primera aparicion del jugador local escribe las listas 10 s despues
        File.Delete(Faltantes);
        Motor.Esperar(10);
        Assert.Contains("Momento: en el mundo", File.ReadAllText(Faltantes));
    }
}
