// The start program: builds the scene, runs frames, takes the player's input as plain commands on
// standard input and prints the screen as text after each.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Assets.Scripts.Auth;
using Assets.Scripts.Scenes.ArCon;
using Prefabs;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Player
{
    /// <summary>
    /// Runs the game without a window: Main reads commands, Run turns each into input or settings
    /// changes and advances frames, and ScreenText renders the active interface and the play field
    /// as text.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed once at start and again for any unknown command; every word before the first
        /// space must match one of these cases in Run exactly, case included.
        /// </summary>
        private const string Help =
            "commands: key K | type TEXT | cell X Y | choice X Y | click X Y | button NAME | toggle NAME |\n" +
            "          field NAME TEXT | dropdown NAME INDEX | slider NAME VALUE | frames N | wait SECONDS |\n" +
            "          clipboard TEXT | clipboard? | screen | quit";

        /// <summary>
        /// Set by the quit command or by the handler Launch installs; Frames stops advancing and
        /// Main stops reading once it is true.
        /// </summary>
        private static bool quit;
        /// <summary>
        /// Filled by Launch; Run, Find, ScreenText and Grid all read it, so Launch must come first.
        /// </summary>
        private static DispatcherScript disp;

        /// <summary>True once the game has quit.</summary>
        public static bool HasQuit => quit;

        /// <summary>
        /// The first argument, if any, becomes the game's URL; blank lines and lines starting with
        /// # are skipped without printing a screen.
        /// </summary>
        public static int Main(string[] args)
        {
            // The cast truncates: if FrameSeconds were 0.0167, the delay would be 16 ms.
            Engine.FrameDelayMs = (int)(Time.FrameSeconds * 1000);
            Launch(args.Length > 0 ? args[0] : "");
            Console.WriteLine(Help);
            Print();
            string line;
            while (!quit && (line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                // Echoing the command keeps each printed screen next to the line that caused it in
                // a transcript.
                Console.WriteLine("> " + line);
                try
                {
                    Run(line);
                }
                catch (Exception ex)
                {
                    // A failing command only prints its message; the loop goes on and still prints
                    // the screen.
                    Console.WriteLine("error: " + ex.Message);
                }
                // Stops before Print, so no screen follows the command that ended the game.
                if (quit)
                    break;
                Print();
            }
            Console.WriteLine(quit ? "(the game has quit)" : "(end of input)");
            return 0;
        }

        /// <summary>Starts the game (opened with <paramref name="url"/>) and runs its first frames.</summary>
        public static DispatcherScript Launch(string url)
        {
            // Cleared so that a second Launch in the same process starts running frames again.
            quit = false;
            Application.absoluteURL = url ?? "";
            Application.QuitHandler = () => quit = true;
            disp = Scene.Build();
            // The first printed screen shows the scene after these ten frames, not the bare
            // objects Build made.
            Frames(10);
            return disp;
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count && !quit; i++)
                Engine.Frame();
        }

        /// <summary>Carries out one command, as typed, and runs the frames that follow it.</summary>
        public static void Run(string line)
        {
            // With a limit of three pieces, p[2] keeps the rest of the line, spaces included:
            // "field Name hello world" gives p[1] "Name" and p[2] "hello world"; arg is everything
            // after the first space, so names with slashes or spaces stay whole.
            string[] p = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            string arg = p.Length > 1 ? line.Substring(line.IndexOf(' ') + 1) : "";
            switch (p[0])
            {
                case "key":
                    // The key name is matched without regard to case; an unknown name throws and
                    // Main reports it.
                    Input.PressKey(Enum.Parse<KeyCode>(arg, true));
                    break;
                case "type":
                    foreach (char c in arg)
                    {
                        // '-' becomes Minus, a digit becomes that many values past Alpha0 ('7'
                        // gives Alpha0 + 7), and any other character is parsed as a key name, so
                        // "abc" presses A, B, C; a space or other symbol throws partway, after the
                        // earlier characters were pressed. One frame follows each press so each is
                        // seen separately.
                        Input.PressKey(c == '-' ? KeyCode.Minus : char.IsDigit(c) ? KeyCode.Alpha0 + (c - '0') : Enum.Parse<KeyCode>(c.ToString(), true));
                        Frames(1);
                    }
                    break;
                case "cell":
                case "choice":
                    FieldScript field = p[0] == "cell" ? disp.GameControllerSCR.PlayFieldScript : disp.GameControllerSCR.ChoiceFieldScript;
                    // p[1] and p[2] are the column and row; GetObj picks the cell, and its world
                    // position is projected through the main camera so the click goes the same way
                    // as a screen click.
                    HexaScript cell = field.HpArr.GetObj(int.Parse(p[1]), int.Parse(p[2]));
                    Input.Click(Camera.main.WorldToScreenPoint(cell.transform.position));
                    break;
                case "click":
                    Input.Click(new Vector3(float.Parse(p[1]), float.Parse(p[2])));
                    break;
                case "button":
                    // A fresh event with no data is passed, so handlers that read pointer details
                    // see defaults.
                    Find<Button>(arg).OnPointerClick(new PointerEventData());
                    break;
                case "toggle":
                    Find<Toggle>(arg).OnPointerClick(new PointerEventData());
                    break;
                case "field":
                    TMP_InputField input = Find<TMP_InputField>(p[1]);
                    // Clearing without notification first means the field ends with exactly the
                    // given text; "field Name" alone leaves it empty.
                    input.SetTextWithoutNotify("");
                    input.TypeText(p.Length > 2 ? p[2] : "");
                    break;
                case "dropdown":
                    TMP_Dropdown dropdown = Find<TMP_Dropdown>(p[1]);
                    // A number selects that index; any other text selects the option whose text
                    // matches exactly, spaces allowed since p[2] holds the rest of the line.
                    dropdown.value = int.TryParse(p[2], out int index) ? index : dropdown.options.FindIndex(o => o.text == p[2]);
                    break;
                case "slider":
                    Find<Slider>(p[1]).value = float.Parse(p[2]);
                    break;
                // These cases return early and skip the four frames at the end.
                case "frames":
                    Frames(int.Parse(arg));
                    return;
                case "wait":
                    // Seconds become whole frames, rounded up: with 0.02-second frames, "wait
                    // 0.05" is 2.5 and runs 3 frames.
                    Frames((int)Math.Ceiling(float.Parse(arg) / Time.FrameSeconds));
                    return;
                case "clipboard":
                    GUIUtility.systemCopyBuffer = arg;
                    return;
                case "clipboard?":
                    Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
                    return;
                // Does nothing itself; Main prints the screen after every command.
                case "screen":
                    return;
                case "quit":
                    quit = true;
                    return;
                default:
                    Console.WriteLine(Help);
                    return;
            }
            // Input-like commands get four frames so the game has reacted before the screen is
            // printed.
            Frames(4);
        }

        /// <summary>
        /// The active object of that name (the last one built, as on top) with the component; a name
        /// "Parent/Child" picks a child of a named parent.
        /// </summary>
        public static T Find<T>(string name) where T : Component
        {
            // The lambda walks from each candidate upward, matching path segments from the last
            // one back, so "Parent/Child" needs Child directly under an object named Parent;
            // ancestors above the path are not checked, and a null parent means the object sits
            // too shallow.
            string[] path = name.Split('/');
            T found = disp.GetComponentsInChildren<T>().LastOrDefault(c =>
            {
                Transform t = c.transform;
                for (int i = path.Length - 1; i >= 0; i--, t = t.parent)
                    if (t == null || t.gameObject.name != path[i])
                        return false;
                return true;
            });
            if (found == null)
                throw new InvalidOperationException("no active " + typeof(T).Name + " named " + name);
            return found;
        }

        /// <summary>
        /// Removes anything between angle brackets and turns line breaks into " / ":
        /// "&lt;b&gt;Hi&lt;/b&gt;\nthere" becomes "Hi / there"; null becomes "".
        /// </summary>
        private static string Plain(string text) => Regex.Replace(text ?? "", "<[^>]+>", "").Replace("\n", " / ");

        public static void Print() => Console.Write(ScreenText());

        /// <summary>The screen as text: the active texts and controls, and the play field's grid.</summary>
        public static string ScreenText()
        {
            var sb = new StringBuilder();
            // Header line: dispatcher state and game mode, server reachability, then the sound
            // summary.
            sb.AppendLine("---- state " + disp.MainState + "/" + disp.GameMode + ", online " + (GServerConnectivityService.IsOnline ? "yes" : "no")
                          + ", " + Sound());
            Describe(disp.transform, sb);
            // The grid is printed only while the game controller is active and its play field
            // already has a cell array.
            if (disp.GameControllerGO.activeInHierarchy && disp.GameControllerSCR.PlayFieldScript?.HpArr != null)
                Grid(sb);
            return sb.ToString();
        }

        private static string Sound()
        {
            // Each playing source is listed with its clip and rounded volume, 0.754 giving "75%".
            AudioSource[] sources = disp.GetComponents<AudioSource>();
            var parts = sources.Where(s => s.isPlaying).Select(s => "playing " + s.clip?.name + " at " + Mathf.RoundToInt(s.volume * 100) + "%").ToList();
            // After reporting the first one-shot found, every source's marker is cleared, so a
            // given sound shows on one screen only.
            AudioSource shot = sources.FirstOrDefault(s => s.lastOneShot != null);
            if (shot != null)
            {
                parts.Add("last sound " + shot.lastOneShot.name);
                foreach (AudioSource s in sources)
                    s.lastOneShot = null;
            }
            return parts.Count == 0 ? "silent" : string.Join(", ", parts);
        }

        /// <summary>
        /// Walks the tree depth first, writing at most one line per object; the GameController
        /// subtree is left out because Grid prints it.
        /// </summary>
        private static void Describe(Transform t, StringBuilder sb, GameObject skip = null)
        {
            // A disabled canvas draws nothing below it.
            if (!t.gameObject.activeInHierarchy || t.gameObject == skip || t.gameObject.name == "GameController"
                || t.GetComponent<Canvas>() is Canvas c && !c.enabled)
                return;
            GameObject go = t.gameObject;
            // The first text at or below the object becomes the label of a button or toggle and is
            // passed down as skip, so it is not listed a second time.
            TMP_Text label = go.GetComponentInChildren<TMP_Text>();
            string item = null;
            if (go.GetComponent<Button>() is Button b)
                item = "[" + go.name + ": " + Plain(label?.text) + (b.interactable ? "" : " (off)") + "]"
                       + (go.GetComponent<Image>() is Image bi && bi.sprite != null && bi.enabled ? " icon " + bi.sprite.name : "");
            else if (go.GetComponent<Toggle>() is Toggle tg)
                item = (tg.isOn ? "(x) " : "( ) ") + go.name + ": " + Plain(label?.text) + (tg.interactable ? "" : " (off)");
            else if (go.GetComponent<TMP_Dropdown>() is TMP_Dropdown dd)
                item = "<" + go.name + ": " + string.Join(" | ", dd.options.Select((o, i) => (i == dd.value ? "*" : "") + o.text)) + ">";
            else if (go.GetComponent<TMP_InputField>() is TMP_InputField f)
                item = "{" + go.name + ": " + f.text + "}";
            else if (go.GetComponent<Slider>() is Slider sl)
                item = go.name + " = " + sl.value;
            else if (go.GetComponent<Image>() is Image img && img.sprite != null && img.enabled)
                item = go.name + " icon " + img.sprite.name;
            else if (go.GetComponent<TMP_Text>() is TMP_Text text && !string.IsNullOrWhiteSpace(text.text))
                item = go.name + ": " + Plain(text.text);
            // The first component kind that matches wins, so a button with an image prints as a
            // button with an icon suffix.
            if (item != null)
                sb.AppendLine("  " + item);
            // A control shows its own label; what else lies below it (a tooltip) is shown too.
            if (go.GetComponent<TMP_Dropdown>() != null || go.GetComponent<TMP_InputField>() != null)
                return;
            // Below a button or toggle only its label is skipped; elsewhere the skip handed down
            // from above carries on.
            bool control = go.GetComponent<Button>() != null || go.GetComponent<Toggle>() != null;
            foreach (Transform child in t)
                Describe(child, sb, control ? label?.gameObject : skip);
        }

        /// <summary>
        /// One character per cell state; Free is a blank and None is a dot.
        /// </summary>
        private static readonly Dictionary<HexaState, char> Marks = new Dictionary<HexaState, char>
        {
            { HexaState.None, '.' }, { HexaState.Source, 'S' }, { HexaState.Target, 'T' }, { HexaState.Set, '=' },
            { HexaState.SetAndGrounded, 'g' }, { HexaState.SetAndUngrounded, 'u' }, { HexaState.Error, '!' },
            { HexaState.Conflict, '?' }, { HexaState.Changing, '~' }, { HexaState.Disabled, '#' }, { HexaState.Free, ' ' }
        };

        private static void Grid(StringBuilder sb)
        {
            GameControllerScript game = disp.GameControllerSCR;
            // The focus position exists only while the lens object is itself active.
            Vector3? lens = game.FocusLensGO != null && game.FocusLensGO.activeSelf ? game.FocusLensGO.transform.position : (Vector3?)null;
            var grid = game.PlayFieldScript.HpArr;
            sb.AppendLine("  play field (mark, value; * focus):");
            for (int y = 0; y < grid.GetRowCount(0); y++)
            {
                var row = new StringBuilder("   ");
                for (int x = 0; x < grid.GetColumnCount(); x++)
                {
                    HexaScript h = grid.GetObj(x, y);
                    // Focus needs exact equality of x and y with the lens; z is ignored.
                    bool focus = lens.HasValue && h.transform.position.x == lens.Value.x && h.transform.position.y == lens.Value.y;
                    // Each cell adds three parts: '*' or a blank, the state character ('#' also
                    // for a locked cell in state None), then its text padded to three; a Set cell
                    // with text "5" gives " =5  ", and trailing blanks are trimmed per row.
                    row.Append(focus ? '*' : ' ').Append(h.IsStrictConstructionLocked && h.MyState == HexaState.None ? '#' : Marks[h.MyState]).Append((h.Text ?? "").PadRight(3));
                }
                sb.AppendLine(row.ToString().TrimEnd());
            }
            // The choice field prints as one line of the texts of active cells, with "(off)" after
            // disabled ones.
            var choice = game.ChoiceFieldScript.HpArr;
            var keys = new List<string>();
            for (int y = 0; y < choice.GetRowCount(0); y++)
                for (int x = 0; x < choice.GetColumnCount(); x++)
                {
                    HexaScript h = choice.GetObj(x, y);
                    if (h.gameObject.activeSelf)
                        keys.Add(h.Text + (h.MyState == HexaState.Disabled ? "(off)" : ""));
                }
            sb.AppendLine("  choice: " + string.Join(" ", keys));
        }
    }
}
