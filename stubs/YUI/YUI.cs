// A stand-in for the maker's WPF UI library YUI.WPF (not rebuilt) for Talrodex, written from its callers:
// the message box writes to the console instead of opening a window, and the JSON helper hands on to Newtonsoft.Json.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        YesNo
    }

    public enum MessageBoxImage
    {
        Asterisk,
        Question
    }
}

namespace YUI.WPF.YControls
{
    using System.Windows;

    public static class YMessageBox
    {
        public static bool? ShowWindow(string message, bool twoButton = false)
        {
            return ShowWindow(message, null, twoButton);
        }

        public static bool? ShowWindow(string message, string title, bool twoButton = false)
        {
            if (!string.IsNullOrEmpty(title))
                Console.Out.WriteLine("[" + title + "]");
            Console.Out.WriteLine(message);
            return true;
        }

        /// <summary>Asks a Yes/No question on the console: true for "y", false for "n", null otherwise (empty answer, input ended).</summary>
        public static bool? ShowWindow(string message, string title, MessageBoxButton button, MessageBoxImage icon, bool twoButton = false)
        {
            ShowWindow(message, title, twoButton);
            Console.Out.Write("(y/n) ");
            Console.Out.Flush();
            switch (Console.In.ReadLine()?.Trim().ToLowerInvariant())
            {
                case "y":
                    return true;
                case "n":
                    return false;
                default:
                    return null;
            }
        }
    }
}

namespace YUI.WPF.YUtil
{
    public static class YJsonHelper
    {
        public static IEnumerable<T> DeserializeToList<T>(string json, string dateTimeFormat = null)
        {
            return JsonConvert.DeserializeObject<List<T>>(json, Settings(dateTimeFormat));
        }

        public static string SerializeObjectToFormatJson(object obj, string dateTimeFormat)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented, Settings(dateTimeFormat));
        }

        private static JsonSerializerSettings Settings(string dateTimeFormat)
        {
            var settings = new JsonSerializerSettings();
            if (!string.IsNullOrEmpty(dateTimeFormat))
                settings.DateFormatString = dateTimeFormat;
            return settings;
        }
    }
}
