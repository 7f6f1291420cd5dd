// The commands play/ reads, one a line: they advance the simulated clock and act on the scene as a
// player, a touch screen or the editor's inspector would. Names may contain spaces.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;

namespace GarleZa.Play
{
    /// <summary>
    /// Parses one text command per call and drives the running scene with it. Run splits the line
    /// on spaces and picks a case by the first word and the word count. It hands the rest to
    /// helpers that look objects up by name, press buttons, set widget values, fire pointer
    /// triggers, or read and write members through reflection. Every reply in this class, result or
    /// error, goes through Output. Problems the helpers detect are thrown as CommandException and
    /// become one output line, so a bad argument prints a message instead of leaving Run.
    /// </summary>
    public static class Commands
    {
        /// <summary>
        /// Replaceable sink for every reply, so the lines can be captured instead of written to the
        /// console.
        /// </summary>
        public static Action<string> Output { get; set; } = Console.WriteLine;

        public static void Run(string line)
        {
            // RemoveEmptyEntries collapses runs of spaces, so "click  Start   Button" still names
            // "Start Button". A blank or all-space line yields no words and is ignored silently.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
                return;
            // Rejoins the words after the command, less the last `trailing` ones, with single
            // spaces. For example, "select Resolution Dropdown 2" has four words, and Name(1)
            // takes words 1 and 2 to give "Resolution Dropdown".
            string Name(int trailing) => string.Join(" ", words.Skip(1).Take(words.Length - 1 - trailing));
            // Only CommandException is caught here; anything thrown by game code a command reaches
            // (a listener, a reflected method) leaves Run.
            try
            {
                // Each `when` checks the word count, so a known command with too few or too many
                // words falls out of the switch and is reported as unknown, not as a bad argument.
                switch (words[0])
                {
                    case "run" when words.Length == 2:
                        Host.Run(Seconds(words[1]));
                        return;
                    case "hold" when words.Length > 2:
                        // Every key and the duration are parsed before anything is held, so one
                        // unknown key or a bad duration throws with no key left down. All keys are
                        // then held together for the whole run and released together afterwards.
                        KeyCode[] held = words[1..^1].Select(Key).ToArray();
                        float seconds = Seconds(words[^1]);
                        Array.ForEach(held, Host.Hold);
                        Host.Run(seconds);
                        Array.ForEach(held, Host.Release);
                        return;
                    case "press" when words.Length == 2:
                        // A press holds the key across exactly one Host.Step, then releases it.
                        KeyCode pressed = Key(words[1]);
                        Host.Hold(pressed);
                        Host.Step();
                        Host.Release(pressed);
                        return;
                    case "click" when words.Length > 1:
                        Click(Name(0));
                        return;
                    case "toggle" when words.Length > 1:
                        Toggle toggle = Active<Toggle>(Name(0), "Toggle");
                        toggle.isOn = !toggle.isOn;
                        return;
                    case "select" when words.Length > 2:
                        Select(Name(1), Index(words[^1]));
                        return;
                    // Any last word other than "down" or "up" fails the `when` and ends as an
                    // unknown command.
                    case "touch" when words.Length > 2 && (words[^1] == "down" || words[^1] == "up"):
                        EventTriggerType type = words[^1] == "down" ? EventTriggerType.PointerDown : EventTriggerType.PointerUp;
                        // Calls every entry registered for that pointer event on the first
                        // EventTrigger of the named object. ToList takes a snapshot first, so a
                        // callback that edits the trigger list does not disturb this loop.
                        foreach (EventTrigger.Entry entry in Component<EventTrigger>(Name(1)).triggers.Where(e => e.eventID == type).ToList())
                            entry.callback.Invoke(new BaseEventData());
                        return;
                    case "call" when words.Length > 2:
                        Call(Name(1), words[^1]);
                        return;
                    case "set" when words.Length > 3:
                        // The last two words are the field and the value, so a value cannot
                        // contain spaces while the name can. For example, "set Player Car useUI
                        // false" sets useUI on "Player Car".
                        Set(string.Join(" ", words.Skip(1).Take(words.Length - 3)), words[^2], words[^1]);
                        return;
                    case "get" when words.Length > 2:
                        Get(Name(1), words[^1]);
                        return;
                    case "fps" when words.Length == 2:
                        // Zero, negative, NaN and infinite rates are rejected before the division;
                        // "fps 50" sets FrameTime to 0.02.
                        Host.FrameTime = 1f / (float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float fps) && fps > 0f && float.IsFinite(fps)
                            ? fps : throw new CommandException("not a positive number of frames a second: " + words[1]));
                        return;
                    case "show" when words.Length == 1:
                        Show();
                        return;
                }
                // Reached only when no case matched both the word and the word count.
                Output("unknown command: " + line.Trim());
            }
            catch (CommandException e)
            {
                Output(e.Message);
            }
        }

        sealed class CommandException : Exception
        {
            public CommandException(string message) : base(message) { }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on any machine locale. Zero is accepted,
        /// and negative values and NaN are rejected.
        /// </summary>
        static float Seconds(string word) => float.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out float s) && s >= 0f
            ? s : throw new CommandException("not a number of seconds: " + word);

        /// <summary>
        /// Any integer passes, negative included; this method does no range check against the
        /// widget's options.
        /// </summary>
        static int Index(string word) => int.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)
            ? i : throw new CommandException("not an index: " + word);

        /// <summary>
        /// Enum.TryParse here is case-sensitive and also accepts numeric strings; IsDefined rejects
        /// numbers that name no KeyCode.
        /// </summary>
        static KeyCode Key(string word) => Enum.TryParse(word, out KeyCode key) && Enum.IsDefined(key)
            ? key : throw new CommandException("unknown key: " + word);

        // The object so named, an active one first.
        static GameObject Find(string name) =>
            Resources.FindObjectsOfTypeAll<Transform>().Select(t => t.gameObject).Where(g => g.name == name)
                .OrderBy(g => g.activeInHierarchy ? 0 : 1).FirstOrDefault()
            ?? throw new CommandException("no object named '" + name + "'");

        /// <summary>
        /// Looks only at the one object Find picked, even if another object of the same name
        /// carries a T.
        /// </summary>
        static T Component<T>(string name) where T : Component =>
            Find(name).GetComponent<T>() ?? throw new CommandException($"no {typeof(T).Name} on '{name}'");

        // The widget so named that a player can reach: on an active object.
        static T Active<T>(string name, string kind, Func<T, bool> fits = null) where T : Selectable =>
            Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(s => s.name == name && s.isActiveAndEnabled && (fits == null || fits(s)))
            ?? throw new CommandException($"no active {kind} named '{name}'");

        static void Click(string name)
        {
            Button button = Active<Button>(name, "Button");
            // A button the player could not press is refused rather than invoked; otherwise the
            // listeners run through onClick directly.
            if (!button.IsInteractable())
                throw new CommandException("'" + name + "' is not interactable");
            button.onClick.Invoke();
        }

        static void Select(string name, int index)
        {
            // The filter admits only the legacy and TextMeshPro dropdowns, so the else branch
            // always sees a TMP_Dropdown.
            Selectable widget = Active<Selectable>(name, "dropdown", s => s is Dropdown || s is TMP_Dropdown);
            if (widget is Dropdown dropdown)
                dropdown.value = index;
            else
                ((TMP_Dropdown)widget).value = index;
        }

        // As the editor's context menu or an inspector-wired button calls a method.
        static void Call(string name, string method)
        {
            // NonPublic is included so private methods, such as those a context menu runs, are
            // reachable too.
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            foreach (Component c in Find(name).GetComponents<Component>())
            {
                // Type.EmptyTypes matches only a parameterless overload. Components are tried in
                // GetComponents order, and the first that has one gets the call.
                MethodInfo m = c.GetType().GetMethod(method, flags, Type.EmptyTypes);
                if (m != null)
                {
                    m.Invoke(c, null);
                    return;
                }
            }
            throw new CommandException($"no method '{method}' on '{name}'");
        }

        // As the inspector sets a public field.
        static void Set(string name, string field, string value)
        {
            foreach (Component c in Find(name).GetComponents<Component>())
            {
                // Public instance fields only; unlike Get, properties are not considered.
                FieldInfo f = c.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
                if (f == null)
                    continue;
                try
                {
                    // Enum fields take a case-sensitive member name (or number). Other fields go
                    // through Convert.ChangeType, which handles strings, numbers and bools
                    // ("false"), but not vectors or object references, which throw and are
                    // reported as not fitting.
                    f.SetValue(c, f.FieldType.IsEnum ? Enum.Parse(f.FieldType, value) : Convert.ChangeType(value, f.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is InvalidCastException || e is OverflowException)
                {
                    throw new CommandException($"'{value}' does not fit {field} ({f.FieldType.Name})");
                }
                // Stops at the first component that has the field, whether or not a later one has
                // it too.
                return;
            }
            throw new CommandException($"no field '{field}' on '{name}'");
        }

        // The read side of set: a public field or property.
        static void Get(string name, string member)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            foreach (Component c in Find(name).GetComponents<Component>())
            {
                // A field of that name wins over a property. Properties are filtered by hand, and
                // any with index parameters is skipped, so an indexer is never read.
                Func<object, object> read = c.GetType().GetField(member, flags) is FieldInfo f ? f.GetValue
                    : c.GetType().GetProperties(flags).FirstOrDefault(p => p.Name == member && p.GetIndexParameters().Length == 0) is PropertyInfo p ? p.GetValue : null;
                if (read == null)
                    continue;
                // Invariant formatting prints floats with a dot regardless of locale; a null value
                // prints as "null".
                Output(FormattableString.Invariant($"{name}.{member} = {read(c) ?? "null"}"));
                return;
            }
            throw new CommandException($"no field or property '{member}' on '{name}'");
        }

        /// <summary>
        /// Prints one snapshot: the enabled cameras, the time scale and graphics settings, then one
        /// line for each text, rigid body and playing sound.
        /// </summary>
        static void Show()
        {
            // FindObjectsByType returns only objects on active GameObjects, and the filter then
            // drops disabled cameras.
            Camera[] cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
            Output("camera: " + (cameras.Length == 0 ? "none" : string.Join(", ", cameras.Select(c => c.name))));
            Output("timeScale: " + Time.timeScale.ToString(CultureInfo.InvariantCulture));
            var asset = GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
            // Reads "none" when the running pipeline is not the Universal one or reports no
            // upscaler; a missing URP asset leaves the render scale blank.
            string upscaler = (RenderPipelineManager.currentPipeline as UniversalRenderPipeline)?.upscaler ?? "none";
            Output(FormattableString.Invariant($"graphics: {Screen.width}x{Screen.height} {Screen.currentResolution.refreshRateRatio.value:0.##} Hz {Screen.fullScreenMode}, shadows {QualitySettings.shadows}, ")
                + FormattableString.Invariant($"render scale {asset?.renderScale:0.00}, upscaler {upscaler}, frame scale {ScalableBufferManager.widthScaleFactor:0.00}, LOD bias {QualitySettings.lodBias:0.00}, target {Application.targetFrameRate} fps"));
            foreach (Text text in UnityEngine.Object.FindObjectsByType<Text>(FindObjectsSortMode.None))
                Output($"text {text.name}: {text.text.Replace("\n", "\\n")}");
            foreach (TextMeshProUGUI text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
                Output($"text {text.name}: {text.text.Replace("\n", "\\n")}");
            foreach (Rigidbody body in UnityEngine.Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
                Output(string.Format(CultureInfo.InvariantCulture, "body {0}: position {1}, {2:F1} km/h", body.name, body.position, body.linearVelocity.magnitude * 3.6f));
            foreach (AudioSource sound in UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).Where(s => s.isPlaying))
                Output(Host.Sound(sound, ": ", sound.clip) + string.Format(CultureInfo.InvariantCulture, ", volume {0:F2}, pitch {1:F2}", sound.volume, sound.pitch));
        }
    }
}
