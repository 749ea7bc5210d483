// Stand-in de Unity: no se puede tener aqui, asi que esto da solo lo que usa el plug-in y un bucle
// de fotogramas que el anfitrion avanza, con un reloj de juego (no espera tiempo real).
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public static class Time
    {
        public static int frameCount { get; private set; }
        public static float time { get; private set; }

        internal static void Avanzar(float segundos) { frameCount++; time += segundos; }
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pulsadas = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return pulsadas.Contains(key); }
    }

    public class TextAsset
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public class WaitForSeconds
    {
        internal readonly float segundos;
        public WaitForSeconds(float seconds) { segundos = seconds; }
    }

    public class MonoBehaviour
    {
        public void StartCoroutine(IEnumerator routine) { Motor.Seguir(routine); }
    }

    // el bucle de fotogramas: Awake al agregar, Update en cada fotograma y las corrutinas despues
    public static class Motor
    {
        // 1/64 s: exacto en float, asi 8 s son justo 512 fotogramas
        public const float Paso = 1f / 64;
        private static readonly List<KeyValuePair<MonoBehaviour, MethodInfo>> updates = new List<KeyValuePair<MonoBehaviour, MethodInfo>>();
        private static readonly List<KeyValuePair<IEnumerator, float>> rutinas = new List<KeyValuePair<IEnumerator, float>>();

        private static MethodInfo Mensaje(object o, string nombre)
        {
            return o.GetType().GetMethod(nombre, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        }

        public static T Agregar<T>() where T : MonoBehaviour, new()
        {
            var c = new T();
            Mensaje(c, "Awake")?.Invoke(c, null);
            var update = Mensaje(c, "Update");
            if (update != null) updates.Add(new KeyValuePair<MonoBehaviour, MethodInfo>(c, update));
            return c;
        }

        // corre la corrutina hasta su siguiente yield y la guarda hasta que toque seguir
        internal static void Seguir(IEnumerator rutina)
        {
            if (!rutina.MoveNext()) return;
            var espera = rutina.Current as WaitForSeconds;
            rutinas.Add(new KeyValuePair<IEnumerator, float>(rutina, Time.time + (espera == null ? 0 : espera.segundos)));
        }

        // un fotograma, con las teclas dadas pulsadas durante el
        public static void Fotograma(params KeyCode[] teclas)
        {
            Time.Avanzar(Paso);
            Input.pulsadas.UnionWith(teclas);
            foreach (var u in updates.ToArray()) u.Value.Invoke(u.Key, null);
            Input.pulsadas.Clear();
            foreach (var r in rutinas.ToArray())
                if (r.Value <= Time.time) { rutinas.Remove(r); Seguir(r.Key); }
        }

        public static void Esperar(float segundos)
        {
            float fin = Time.time + segundos;
            while (Time.time < fin) Fotograma();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text
    {
        public string text { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}

namespace TMPro
{
    public class TMP_Text
    {
        public string text { get; [MethodImpl(MethodImplOptions.NoInlining)] set; }
    }
}
