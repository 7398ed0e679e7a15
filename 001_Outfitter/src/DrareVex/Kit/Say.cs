/*
 * Fits a message to the width of the game's own message text before the game shows it. To runs Fit
 * and then Send. Fit takes a width function from Measure and a width to fit from Room, localizes
 * the text, and hands both to Wrap. Wrap breaks each too-wide line at its spaces and uses Pieces
 * to cut any word wider than the room. Measure, Room, Localize and Send are fields that can be
 * replaced, and each call reads the hud again. When the hud, its text or its canvas is missing, or
 * anything throws, the text goes out as it came.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrareVex.Kit
{
    // A message on screen.
    //
    // The game puts its messages where its text is laid out, and lays that out itself: a word that does
    // not fit goes to the next line as one, and a word that is longer than a line goes off the side.
    //
    // So a message measures each line as the game will lay it out, with the game's own text, and puts a
    // line break where a word would not fit, and cuts a word that is wider than the room on its own.
    internal static class Say
    {
        // The gap from each edge, as the fraction of the room it is fitted to.
        internal const float Margin = 0.05f;

        // Centre of the screen.
        internal static void Center(string text) => To(MessageHud.MessageType.Center, text);

        // Top-left.
        internal static void TopLeft(string text, bool log = false)
            => To(MessageHud.MessageType.TopLeft, text, log: log);

        // Fitted, then handed to the game.
        internal static void To(MessageHud.MessageType where, string text,
            int amount = 0, Sprite icon = null, bool log = false)
        {
            Send(where, Fit(where, text), amount, icon, log);
        }

        // The message that goes out.
        internal static Action<MessageHud.MessageType, string, int, Sprite, bool> Send = (where, text, amount, icon, log) =>
        {
            // With no hud the message is dropped.
            var h = MessageHud.instance;
            if (h != null) h.ShowMessage(where, text, amount, icon, false, log);
        };

        // The width of a line as the game's text there lays it out. Null when there is no text yet.
        internal static Func<MessageHud.MessageType, Func<string, float>> Measure = where =>
        {
            var text = TextOf(where);
            if (text == null) return null;
            var scale = ToScreen(text);
            return line => text.GetPreferredValues(line).x * scale;
        };

        // The width it has to fit in.
        internal static Func<MessageHud.MessageType, float> Room = GameRoom;

        // The text as the game will show it.
        internal static Func<string, string> Localize = text =>
            Localization.instance != null ? Localization.instance.Localize(text) : text;

        // The text the game puts its message in there, or null.
        internal static TMP_Text TextOf(MessageHud.MessageType where)
        {
            var h = MessageHud.instance;
            if (h == null) return null;
            var text = where == MessageHud.MessageType.Center ? h.m_messageCenterText : h.m_messageText;
            // Unity's == treats a destroyed component as null, so a destroyed text also comes back
            // as a real null.
            return text != null ? text : null;
        }

        // The text's scale against its root canvas. One when either is unknown.
        static float ToScreen(TMP_Text text)
        {
            var canvas = text.canvas;
            var root = canvas != null ? canvas.rootCanvas : null;
            var own = root != null ? root.transform.lossyScale.x : 0;
            var there = text.rectTransform.lossyScale.x;
            // A missing root gives 0 here, so a missing or non-positive scale on either side falls
            // back to 1.
            return own > 0 && there > 0 ? there / own : 1;
        }

        // The room on the root canvas from where the text is to the screen's edges, less the margin.
        static float GameRoom(MessageHud.MessageType where)
        {
            var text = TextOf(where);
            var canvas = text != null ? text.canvas : null;
            var root = canvas != null ? canvas.rootCanvas : null;
            var rect = root != null ? root.transform as RectTransform : null;
            if (rect == null) return 0;
            var frame = rect.rect;
            // The negated test also catches NaN. A room of 0 makes Fit leave the text alone.
            if (!(frame.width > 0)) return 0;

            var corners = new Vector3[4];
            text.rectTransform.GetWorldCorners(corners);
            // GetWorldCorners gives bottom-left first and top-right third, so these are the text's
            // left and right edges on the root canvas.
            var left = rect.InverseTransformPoint(corners[0]).x;
            var right = rect.InverseTransformPoint(corners[2]).x;
            // Five percent of the canvas width, for example 96 on a canvas 1920 wide.
            var gap = frame.width * Margin;

            // Other types grow rightward from their left edge, held to the canvas's left side.
            // Left at -900 on a canvas from -960 to 960 gives 960 - 96 + 900 = 1764.
            if (where == MessageHud.MessageType.Center)
            {
                // Centred on its own centre: twice the room to the nearer side.
                var mid = (left + right) / 2f;
                // With mid at 100 on that canvas: min(1060, 860) = 860, less 96 is 764, times 2 is
                // 1528. Near an edge this can go negative, which Fit treats as no room.
                return 2 * (Mathf.Min(mid - frame.xMin, frame.xMax - mid) - gap);
            }

            // From where the text starts to the right edge.
            return frame.xMax - gap - Mathf.Max(left, frame.xMin);
        }

        // Breaks each line that is wider than the room at its spaces, and cuts a word that is wider than
        // the room on its own. The same string comes back when nothing had to change.
        internal static string Wrap(string text, Func<string, float> width, float room)
        {
            // Null or empty text, no measure, or a room that is zero, negative or NaN returns the
            // same string.
            if (string.IsNullOrEmpty(text) || width == null || !(room > 0))
                return text;

            // Breaks already in the text are kept, and each line is fitted on its own.
            var lines = text.Split('\n');
            var done = new List<string>(lines.Length + 2);
            var changed = false;

            foreach (var line in lines)
            {
                // One the room already holds stays as it is.
                if (width(line) <= room) { done.Add(line); continue; }
                // Once set, the lines are joined into a new string even if the result reads the
                // same.
                changed = true;

                var built = new StringBuilder();
                // Taken means the line has started, even if only with an empty word. A leading
                // space or a doubled space gives an empty word, and that space is kept.
                var taken = false;

                foreach (var word in line.Split(' '))
                {
                    // Empty words skip measuring and fall through to join the line with their
                    // space.
                    if (word.Length > 0 && width(word) > room)
                    {
                        // More than a room by itself. What is in hand goes on a line of its own, then
                        // the word is cut into pieces, the last of which is carried on.
                        if (taken && built.Length > 0) done.Add(built.ToString());
                        var pieces = Pieces(word, width, room);
                        for (var i = 0; i < pieces.Count - 1; i++) done.Add(pieces[i]);
                        // The last piece starts the new line, so the next words can still join it.
                        built.Clear().Append(pieces[pieces.Count - 1]);
                        taken = true;
                    }
                    else if (!taken)
                    {
                        built.Append(word);
                        taken = true;
                    }
                    else if (word.Length > 0 && width(built + " " + word) > room)
                    {
                        done.Add(built.ToString());
                        built.Clear().Append(word);
                    }
                    else
                        built.Append(' ').Append(word);
                }

                // The line in hand always ends the source line, even when it is empty.
                done.Add(built.ToString());
            }

            return changed ? string.Join("\n", done) : text;
        }

        // The longest pieces of a word that will each go on one line, in order, cut between characters
        // and never inside a surrogate pair. A piece holds at least one character.
        static List<string> Pieces(string word, Func<string, float> width, float room)
        {
            var pieces = new List<string>();
            for (var start = 0; start < word.Length;)
            {
                // Starting past the first character means every piece holds one, even one wider
                // than the room, so the loop always moves on.
                var end = start + Letter(word, start);
                for (int next; end < word.Length; end = next)
                {
                    next = end + Letter(word, end);
                    // Grows one character at a time while it still fits. With one unit a letter
                    // and a room of 5, "abcdefghijkl" gives "abcde", "fghij" and "kl".
                    if (width(word.Substring(start, next - start)) > room) break;
                }
                pieces.Add(word.Substring(start, end - start));
                start = end;
            }
            return pieces;
        }

        // The length, in code units, of the character that starts where this does.
        static int Letter(string text, int i)
            => char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])
                ? 2 : 1;

        internal static string Fit(MessageHud.MessageType where, string text)
        {
            // Empty text is neither measured nor wrapped.
            if (string.IsNullOrEmpty(text)) return text;
            try
            {
                var measure = Measure(where);
                var room = Room(where);
                if (measure == null || !(room > 0)) return text;
                // Measured as the game will show it.
                var words = Localize(text) ?? text;
                var fit = Wrap(words, measure, room);
                // Depends on Wrap returning the same instance when nothing changed.
                return ReferenceEquals(fit, words) ? text : fit;
            }
            catch (Exception)
            {
                return text;
            }
        }
    }
}
