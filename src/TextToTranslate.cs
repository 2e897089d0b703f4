namespace ZenleNix
{
    /// <summary>
    /// An English text with its format arguments, translated only when it is shown; an argument
    /// may itself be a TextToTranslate.
    /// </summary>
    public class TextToTranslate
    {
        public string Text { get; private set; }

        public object[] Args { get; private set; }

        public static TextToTranslate Create(string text, params object[] args)
        {
            return new TextToTranslate() { Text = text, Args = args };
        }
    }
}
