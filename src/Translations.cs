using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ZenleNix
{
    /// <summary>
    /// Translates the installer's English texts, which are the keys, into the current language.
    /// The languages besides English are JSON files embedded in the exe
    /// (Resources/Translations/*.json).
    /// </summary>
    public static class Translations
    {
        private static readonly List<LanguageInfo> languages = LoadLanguages();

        /// <summary>
        /// The pages and windows whose fixed texts follow a change of language.
        /// </summary>
        private static readonly List<WeakReference> translatedRoots = new List<WeakReference>();

        /// <summary>
        /// The English text that each translated element showed before it was first translated.
        /// </summary>
        private static readonly ConditionalWeakTable<object, string> englishTexts = new ConditionalWeakTable<object, string>();

        public static LanguageInfo CurrentLanguage { get; private set; } = languages[0];

        public static IEnumerable<LanguageInfo> AvailableLanguages => languages;

        private static List<LanguageInfo> LoadLanguages()
        {
            var loaded = new List<LanguageInfo>
            {
                new LanguageInfo() { Key = "en", EnglishName = "English", OwnName = "English", Texts = new Dictionary<string, string>() },
            };
            var serializer = new DataContractJsonSerializer(typeof(LanguageInfo),
                new DataContractJsonSerializerSettings() { UseSimpleDictionaryFormat = true });
            var assembly = typeof(Translations).Assembly;
            foreach (var name in assembly.GetManifestResourceNames().Where(name => name.StartsWith("ZenleNix.Resources.Translations.")))
            {
                using (var stream = assembly.GetManifestResourceStream(name))
                {
                    loaded.Add((LanguageInfo)serializer.ReadObject(stream));
                }
            }
            return loaded;
        }

        /// <summary>
        /// An unknown key gives English.
        /// </summary>
        public static void ChangeLanguage(string key)
        {
            CurrentLanguage = languages.FirstOrDefault(language => language.Key == key) ?? languages[0];
            if (translatedRoots.Count > 0)
            {
                WpfHelpers.WithUIThread(RetranslateOpenUI);
            }
        }

        public static string Translated(string text, params object[] args)
        {
            if (text == null)
            {
                return null;
            }
            if (!CurrentLanguage.Texts.TryGetValue(text, out var translated))
            {
                translated = text;
            }
            if (args.Length == 0)
            {
                return translated;
            }
            return string.Format(translated, args.Select(arg => arg is TextToTranslate inner ? Translated(inner) : arg).ToArray());
        }

        public static string Translated(TextToTranslate text)
        {
            return text == null ? null : Translated(text.Text, text.Args);
        }

        /// <summary>
        /// Translates the fixed texts of a page or window: TextBlock and Run text, hyperlink text,
        /// the string content of buttons, check boxes and combo box items, a window's title.
        /// </summary>
        public static void TranslateUI(DependencyObject root)
        {
            if (!translatedRoots.Any(reference => reference.Target == root))
            {
                translatedRoots.Add(new WeakReference(root));
            }
            TranslateTree(root);
        }

        private static void RetranslateOpenUI()
        {
            translatedRoots.RemoveAll(reference => !reference.IsAlive);
            foreach (var root in translatedRoots.Select(reference => reference.Target).OfType<DependencyObject>().ToList())
            {
                TranslateTree(root);
            }
        }

        private static void TranslateTree(object node)
        {
            switch (node)
            {
                case Window window:
                    window.Title = TranslateFixedText(window, window.Title);
                    break;
                case ContentControl control when control.Content is string text:
                    control.Content = TranslateFixedText(control, text);
                    break;
                case Run run:
                    run.Text = TranslateFixedText(run, run.Text);
                    break;
                case TextBlock textBlock:
                    // Reading Inlines turns a plain Text into a Run, which is translated as above.
                    foreach (var inline in textBlock.Inlines.ToList())
                    {
                        TranslateTree(inline);
                    }
                    return;
                case Span span:
                    foreach (var inline in span.Inlines.ToList())
                    {
                        TranslateTree(inline);
                    }
                    return;
            }
            if (node is DependencyObject element)
            {
                foreach (var child in LogicalTreeHelper.GetChildren(element).Cast<object>().ToList())
                {
                    TranslateTree(child);
                }
            }
        }

        private static string TranslateFixedText(object element, string text)
        {
            return Translated(englishTexts.GetValue(element, _ => text));
        }
    }

    [DataContract]
    public class LanguageInfo
    {
        [DataMember(Name = "key")]
        public string Key { get; set; }

        [DataMember(Name = "englishName")]
        public string EnglishName { get; set; }

        [DataMember(Name = "ownName")]
        public string OwnName { get; set; }

        /// <summary>
        /// Translations keyed by their English text.
        /// </summary>
        [DataMember(Name = "texts")]
        public Dictionary<string, string> Texts { get; set; }
    }
}
