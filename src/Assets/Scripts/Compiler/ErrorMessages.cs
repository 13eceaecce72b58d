/*
 * Gathers the compiler's warnings and errors into one list and hands them back as text or JSON.
 * Every public logging method funnels into Add, which copies line, character and length from a
 * ReferencedString when one is given, stores the entry and echoes it to the Unity console as an
 * error or a warning. ResetMessages empties the list, and getAllErrors and getAllErrors_JSON read
 * it back in logging order. App_Log and App_LogFormat only write to the console and are never
 * stored.
 */
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using jalledex.basicIC10Compiler.Utils;
using UnityEngine;

namespace jalledex.basicIC10Compiler.Compiler
{
    /*
        Collects the compiler's warnings and errors (the compile runs on a worker thread).
        Code messages carry the source position of their reference; App messages have none.
    */
    public static class ErrorMessages
    {
        private class Message
        {
            public string type;
            public int line;
            public int @char;
            public int length;
            public string message;
        }

        /// <summary>
        /// This list is also the lock object, so every read or write of it, from any thread, goes
        /// through lock (messages).
        /// </summary>
        private static readonly List<Message> messages = new List<Message>();

        public static void ResetMessages()
        {
            lock (messages)
            {
                messages.Clear();
            }
        }

        public static void Code_LogWarning(ref ReferencedString _reference, string _message)
        {
            Add("warning", _reference, _message);
        }

        public static void Code_LogWarningFormat(ref ReferencedString _reference, string _format, params object[] _args)
        {
            Add("warning", _reference, string.Format(_format, _args));
        }

        public static void Code_LogErrorFormat(ref ReferencedString _reference, string _format, params object[] _args)
        {
            Add("error", _reference, string.Format(_format, _args));
        }

        public static void App_LogWarning(string _message)
        {
            Add("warning", null, _message);
        }

        public static void App_LogWarningFormat(string _format, params object[] _args)
        {
            Add("warning", null, string.Format(_format, _args));
        }

        public static void App_LogError(string _message)
        {
            Add("error", null, _message);
        }

        public static void App_LogErrorFormat(string _format, params object[] _args)
        {
            Add("error", null, string.Format(_format, _args));
        }

        public static void LogError(string _message)
        {
            Add("error", null, _message);
        }

        // Developers' trace: not collected
        public static void App_Log(string _message)
        {
            Debug.Log(_message);
        }

        public static void App_LogFormat(string _format, params object[] _args)
        {
            Debug.LogFormat(_format, _args);
        }

        private static void Add(string _type, ReferencedString _reference, string _message)
        {
            Message message = new Message { type = _type, message = _message };
            if (_reference != null)
            {
                message.line = _reference.lineRef;
                message.@char = _reference.charRef;
                message.length = _reference.charLength;
            }

            lock (messages)
            {
                messages.Add(message);
            }

            // Any type other than "error" is echoed as a warning. The echo runs after the lock is
            // released, so console lines from two threads can come out in a different order than
            // the list holds them.
            if (_type == "error")
            {
                Debug.LogError(ToLine(message));
            }
            else
            {
                Debug.LogWarning(ToLine(message));
            }
        }

        private static string ToLine(Message _message)
        {
            return _message.line > 0 ? string.Format("Line {0}: {1}", _message.line, _message.message) : _message.message;
        }

        /*
            All messages, one a line, in the order they were logged.
        */
        public static string getAllErrors()
        {
            StringBuilder sb = new StringBuilder();
            lock (messages)
            {
                foreach (Message message in messages)
                {
                    // The newline goes only between entries, so the result has none at the end and
                    // is empty when nothing was logged.
                    if (sb.Length > 0)
                    {
                        sb.Append('\n');
                    }
                    sb.Append(ToLine(message));
                }
            }
            return sb.ToString();
        }

        /*
            All messages as a JSON array: type, line, char, length, message.
        */
        public static string getAllErrors_JSON()
        {
            JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            lock (messages)
            {
                // Serialising inside the lock stops a concurrent Add from changing the list while
                // it is being enumerated.
                return JsonSerializer.Serialize(messages, options);
            }
        }
    }
}
