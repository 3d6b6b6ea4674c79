// Stand-in for the screen, keyboard and mouse (not the engine; this class has no Unity
// counterpart): the console front-end. It reads one command a line from a reader on a background
// thread and carries the commands out on the main thread, one a frame, from the player loop's
// perFrame callback. Every command is answered on the writer: "ok", "error: ...", or for
// `screen` the visible texts followed by a line "---". End of input quits like `quit`.
//   screen                  every visible text and input field, in hierarchy order
//   click <label>           presses the button with that label
//   type <field> <text>     fills the input field found by placeholder or name ("..." for spaces)
//   slide <label> <value>   sets the slider whose row's label holds the words, as a drag does
//   key <control>           presses a control for one frame (q, escape, space, mouse.left, gamepad.start)
//   hold <control>          presses and keeps a control down
//   release <control>       lets it go
//   look <dx> <dy>          moves the mouse
//   wait <seconds>          lets the game run that long before the next command
//   quit                    Application.Quit
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed class ConsoleFrontEnd
    {
        readonly ConcurrentQueue<string> m_Lines = new ConcurrentQueue<string>();
        readonly TextWriter m_Output;
        volatile bool m_EndOfInput;
        float m_WaitUntil = -1f;

        // Starts reading the input on a background thread (it does not keep the process alive).
        public ConsoleFrontEnd(TextReader input, TextWriter output)
        {
            m_Output = output ?? TextWriter.Null;
            var reader = new Thread(() => Read(input ?? TextReader.Null)) { IsBackground = true, Name = "Console front-end" };
            reader.Start();
        }

        void Read(TextReader input)
        {
            try
            {
                string line;
                while ((line = input.ReadLine()) != null) m_Lines.Enqueue(line);
            }
            catch (Exception)
            {
                // A broken input counts as its end.
            }
            m_EndOfInput = true;
        }

        // The perFrame callback of EngineLoop.RunRealtime: runs the next command once a running
        // wait is over; false (quit) once the input has ended and every command is done.
        public bool PerFrame()
        {
            if (m_WaitUntil >= 0f)
            {
                if (Time.unscaledTime < m_WaitUntil) return true;
                m_WaitUntil = -1f;
            }
            while (m_Lines.TryDequeue(out string line))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string command = line.Trim();
                if (TryWait(command, out string answer))
                {
                    Answer(answer);
                    return true;
                }
                Answer(Execute(command));
                return true;
            }
            if (m_EndOfInput && m_Lines.IsEmpty)
            {
                Application.Quit();
                return false;
            }
            return true;
        }

        bool TryWait(string line, out string answer)
        {
            answer = null;
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (!parts[0].Equals("wait", StringComparison.OrdinalIgnoreCase)) return false;
            if (parts.Length != 2 || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds) || seconds < 0f)
            {
                answer = "error: usage: wait <seconds>";
                return true;
            }
            m_WaitUntil = Time.unscaledTime + seconds;
            answer = "ok";
            return true;
        }

        void Answer(string text)
        {
            m_Output.WriteLine(text);
            m_Output.Flush();
        }

        // Carries out one command (all but `wait`, which needs the loop) and returns its answer.
        public static string Execute(string line)
        {
            string text = (line ?? string.Empty).Trim();
            int space = text.IndexOfAny(new[] { ' ', '\t' });
            string verb = (space < 0 ? text : text.Substring(0, space)).ToLowerInvariant();
            string rest = space < 0 ? string.Empty : text.Substring(space + 1).Trim();
            try
            {
                switch (verb)
                {
                    case "screen":
                        return UiDriver.Screen() + "---";
                    case "click":
                        if (rest.Length == 0) return "error: usage: click <label>";
                        return UiDriver.Click(rest) ? "ok" : $"error: no button '{rest}'";
                    case "type":
                        return Type(rest);
                    case "slide":
                        return Slide(rest);
                    case "key":
                        if (rest.Length == 0) return "error: usage: key <control>";
                        InputFeed.Tap(rest);
                        return "ok";
                    case "hold":
                        if (rest.Length == 0) return "error: usage: hold <control>";
                        InputFeed.Press(rest);
                        return "ok";
                    case "release":
                        if (rest.Length == 0) return "error: usage: release <control>";
                        InputFeed.Release(rest);
                        return "ok";
                    case "look":
                        return Look(rest);
                    case "quit":
                        Application.Quit();
                        return "ok";
                    case "wait":
                        return "error: wait needs the player loop";
                    default:
                        return $"error: unknown command '{verb}' (screen, click, type, slide, key, hold, release, look, wait, quit)";
                }
            }
            catch (Exception e)
            {
                return "error: " + e.Message;
            }
        }

        // type <field> <text>; a field name with spaces goes in double quotes.
        static string Type(string rest)
        {
            string field, value;
            if (rest.StartsWith("\""))
            {
                int close = rest.IndexOf('"', 1);
                if (close < 0) return "error: missing closing quote";
                field = rest.Substring(1, close - 1);
                value = rest.Substring(close + 1).Trim();
            }
            else
            {
                int space = rest.IndexOfAny(new[] { ' ', '\t' });
                field = space < 0 ? rest : rest.Substring(0, space);
                value = space < 0 ? string.Empty : rest.Substring(space + 1).Trim();
            }
            if (field.Length == 0) return "error: usage: type <field> <text>";
            return UiDriver.Type(field, value) ? "ok" : $"error: no input field '{field}'";
        }

        // slide <label> <value>: the last word is the value.
        static string Slide(string rest)
        {
            int space = rest.LastIndexOfAny(new[] { ' ', '\t' });
            if (space < 0 || !float.TryParse(rest.Substring(space + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
                return "error: usage: slide <label> <value>";
            string label = rest.Substring(0, space).Trim();
            return UiDriver.Slide(label, value) ? "ok" : $"error: no slider '{label}'";
        }

        static string Look(string rest)
        {
            string[] parts = rest.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float dx)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float dy))
                return "error: usage: look <dx> <dy>";
            InputFeed.MoveMouse(dx, dy);
            return "ok";
        }
    }
}
