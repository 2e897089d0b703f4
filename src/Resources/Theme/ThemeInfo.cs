/*
 * Switches the application between the light and dark color themes and provides a shared
 * lightness-inverting shader effect. SetTheme copies each key of a theme dictionary into the main
 * merged dictionary and records it as CurrentTheme. IsDark then reports the theme from that
 * record.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Media.Effects;

namespace ZenleNix.Resources.Theme
{
    static class ThemeInfo
    {
        public const string LightThemeUri = "/ZenleNix;component/Resources/Theme/LightTheme.xaml";
        public const string DarkThemeUri = "/ZenleNix;component/Resources/Theme/DarkTheme.xaml";
        public static void SetTheme(string themeUri)
        {
            SetTheme(new ResourceDictionary()
            {
                Source = new Uri(themeUri, UriKind.RelativeOrAbsolute)
            });
        }
        public static bool IsDark()
        {
            // False when no theme has been applied yet, because CurrentTheme is null and the
            // comparison becomes null == DarkThemeUri.
            return CurrentTheme?.Source?.OriginalString == ThemeInfo.DarkThemeUri;
        }
        public static void SetTheme(ResourceDictionary theme)
        {
            // Any failure, including a missing main dictionary or a merged dictionary without a
            // Source, is swallowed and leaves the theme partly applied and CurrentTheme unchanged.
            try
            {
                // Overwrite values in main dictionary.
                var mainDict = Application.Current.Resources.MergedDictionaries.FirstOrDefault(d => d.Source.OriginalString.Trim('/') == "/ZenleNix;component/Theme.xaml".Trim('/'));
                // Values are written into the existing main dictionary rather than replacing it,
                // so anything looking resources up there gets the new values; keys absent from the
                // theme keep their old values.
                foreach (var key in theme.Keys)
                {
                    mainDict[key] = theme[key];
                }

                // Runs only after every key has been copied, so CurrentTheme is updated only when
                // no step has thrown.
                CurrentTheme = theme;
            }
            catch { }
        }

        private static ResourceDictionary CurrentTheme { get; set; }

        private static bool IsThemeDict(ResourceDictionary dict)
        {
            var uri = dict.Source.OriginalString;
            return uri == ThemeInfo.LightThemeUri || uri == ThemeInfo.DarkThemeUri;
        }

        /// <summary>
        /// A single effect instance, created once and shared by every caller.
        /// </summary>
        public static Effect InvertLightness { get; } = new InvertEffect();
    }

    internal class InvertEffect : ShaderEffect
    {
        public InvertEffect()
        {
            // The shader is static, so the compiled pixel shader file is loaded once and used by
            // every instance.
            this.PixelShader = _shader;

            // Pushes the Input value to the shader once at construction.
            this.UpdateShaderValue(InputProperty);
        }

        public System.Windows.Media.Brush Input
        {
            get { return (System.Windows.Media.Brush)this.GetValue(InputProperty); }
            set { this.SetValue(InputProperty, value); }
        }

        private static readonly System.Windows.Media.Effects.PixelShader _shader = new System.Windows.Media.Effects.PixelShader()
        {
            UriSource = new Uri(@"/ZenleNix;component/Resources\Theme\invertlightness.ps", UriKind.RelativeOrAbsolute)
        };

        /// <summary>
        /// Binds Input to sampler register 0 of the pixel shader.
        /// </summary>
        public static readonly DependencyProperty InputProperty = ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(InvertEffect), 0);
    }
}
