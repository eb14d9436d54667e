/*
 * Holds the user-visible texts in one shared instance, Current, which every reader goes through.
 * Set switches the thread's UI culture and then swaps in a fresh instance.
 */
using System.Globalization;
using System.Threading;

namespace WELLEVIK
{
    /// <summary>
    /// The labels and messages that the console and the helper show. English is the only
    /// language.
    /// </summary>
    public class Language
    {
        public static Language Current { get; private set; } = new Language();

        public string LoadingImagesLabel = "Loading images";
        public string LoadingImageLabel = "Loading image";
        public string AligningImagesLabel = "Aligning images";
        public string AnalyzingImagesLabel = "Analyzing images";
        public string MergingImagesLabel = "Merging images";
        public string ToneMappingLabel = "Tone mapping";
        public string SavingImageLabel = "Saving image";
        public string ErrorReadingImageMessage = "Error reading image.";
        public string WrongImageSizeMessage = "The images are not all of the same size.";
        public string UndefinedErrorMessage = "Undefined error.";

        public static void Set(string culture)
        {
            // GetCultureInfo throws for an unknown name before Current is replaced. The fields are
            // literals, so the new instance carries the same English text.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
            Current = new Language();
        }
    }
}
