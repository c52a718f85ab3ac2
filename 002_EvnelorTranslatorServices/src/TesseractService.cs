/*
 * Recognises the text lines in an image with Tesseract, translates them offline and renders the
 * translation as a new PNG. TranslateImage loads the engine for the source language and the image,
 * then sends the whole recognised page text to the registered IOfflineTranslationService in one
 * call. It walks the page block by block, paragraph by paragraph and line by line, adding one SVG
 * text element per non-blank line, placed at that line's bounding box. The filled SVG template is
 * drawn to a uniquely named PNG in the temp Images folder. Recognition models are looked up under
 * the models folder given by the settings service.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Svg;
using Tesseract;
using Evnelor.Translator.Common;
using Evnelor.Translator.Services.Properties;

namespace Evnelor.Translator.Services
{
    public class TesseractService : IImageTranslationService, IImageOfflineTranslationService
    {
        /// <summary>
        /// Recomputed from the settings service on every read, so a changed models folder takes
        /// effect on the next call; each language's model files sit in a subfolder named by its
        /// code.
        /// </summary>
        public string TesseractPath
        {
            get
            {
                var modelsPath = GSP.Get<ISettingsService>().GetModelsFolder();
                return Path.Combine(modelsPath, "tesseract");
            }
        }

        /// <summary>
        /// Registers the same instance as both the online and offline image translation service, so
        /// anything resolving either interface from GSP reaches this object.
        /// </summary>
        public TesseractService()
        {
            GSP.Add<IImageTranslationService>(this);
            GSP.Add<IImageOfflineTranslationService>(this);
        }

        /// <summary>
        /// Returns null when any argument is null or whitespace. Every failure inside, including a
        /// missing model folder or an unreadable image, is rethrown as TranslateException.
        /// </summary>
        public TranslatedImage TranslateImage(string filePath, string fromCode, string toCode)
        {
            TranslatedImage result = null;

            try
            {
                if (!string.IsNullOrWhiteSpace(filePath) && !string.IsNullOrWhiteSpace(fromCode) && !string.IsNullOrWhiteSpace(toCode))
                {
                    // Only the part before the first underscore is kept, so "en_US" becomes "en";
                    // that short code names both the model subfolder and the Tesseract language.
                    fromCode = fromCode.Split('_')[0];
                    toCode = toCode.Split('_')[0];

                    var startTime = DateTime.Now;

                    var duration = DateTime.Now - startTime;

                    //translate languages which we have on device
                    var offlineTranslationService = GSP.Get<IOfflineTranslationService>();

                    // The engine expects its model data under TesseractPath/<code>, the same
                    // folder CheckRecognitonModelExists tests.
                    var recognitionModelPath = Path.Combine(TesseractPath, fromCode);

                    //SVG SETUP
                    var root = XDocument.Parse(Resources.svgTemplate);

                    using (var engine = new TesseractEngine(recognitionModelPath, fromCode, EngineMode.Default))
                    {
                        using (var img = Pix.LoadFromFile(filePath))
                        {
                            //set svg template size equal image size
                            var height = root.Root.Attribute("height");
                            var width = root.Root.Attribute("width");

                            // The SVG canvas takes the pixel size of the source image, so the box
                            // coordinates reported by Tesseract can be used as SVG coordinates
                            // unchanged.
                            height.Value = img.Height.ToString();
                            width.Value = img.Width.ToString();

                            using (var page = engine.Process(img))
                            {
                                var words = new List<string>();
                                var translatedWords = new List<string>();

                                var sourceText = page.GetText();

                                duration = DateTime.Now - startTime;


                                //translate source text
                                var translateResponse = offlineTranslationService.Translate(sourceText, fromCode, toCode);

                                // The translation is split on line breaks and empty entries are
                                // dropped, so its lines are matched by position to the recognised
                                // lines below.
                                translatedWords = translateResponse.TranslatedText.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries).ToList();

                                duration = DateTime.Now - startTime;

                                // Counts only the non-blank recognised lines and selects the
                                // translated line with the same index.
                                var counter = 0;

                                using (var iter = page.GetIterator())
                                {
                                    duration = DateTime.Now - startTime;

                                    iter.Begin();
                                    // Three nested loops cover every text line: the inner loop
                                    // moves to the next line within the paragraph, the middle one
                                    // to the next paragraph within the block, and the outer one to
                                    // the next block.
                                    do
                                    {
                                        do
                                        {
                                            do
                                            {
                                                var r = iter.GetText(PageIteratorLevel.TextLine);

                                                if (string.IsNullOrWhiteSpace(r))
                                                {
                                                    // In a do-while, continue jumps to the loop
                                                    // condition, so iter.Next still runs and a blank
                                                    // line is skipped without stopping the walk.
                                                    continue;
                                                }

                                                words.Add(r);

                                                Rect bounds;

                                                iter.TryGetBoundingBox(PageIteratorLevel.TextLine, out bounds);

                                                // The font size is the line's box height and y is
                                                // the box bottom, since SVG places text on its
                                                // baseline. For a box from (40,100) to (300,124),
                                                // the text is 24px at x=40, y=124. If there are
                                                // fewer translated lines than recognised ones, for
                                                // example three recognised and two translated, the
                                                // third is drawn in its source text.
                                                var text = new XElement(
                                                        "text",
                                                        new XAttribute("fill", "rgb(255,255,255)"),
                                                        new XAttribute("font-size", bounds.Height + "px"),
                                                        new XAttribute("x", bounds.X1),
                                                        new XAttribute("y", bounds.Y2),
                                                        translatedWords.Count > counter ? translatedWords[counter] : r);

                                                root.Root.Add(text);

                                                counter++;
                                            }
                                            while (iter.Next(PageIteratorLevel.Para, PageIteratorLevel.TextLine));
                                        }
                                        while (iter.Next(PageIteratorLevel.Block, PageIteratorLevel.Para));
                                    }
                                    while (iter.Next(PageIteratorLevel.Block));

                                    duration = DateTime.Now - startTime;
                                }

                                var svgContent = root.ToString();

                                var folderPath = Path.Combine(GSP.Get<ISettingsService>().GetTempFolder(), "Images");

                                if (!Directory.Exists(folderPath)) Directory.CreateDirectory(folderPath);

                                // A new GUID per call keeps earlier output files from being
                                // overwritten.
                                var filename = Path.Combine(folderPath, $"{Guid.NewGuid()}.png");

                                var img1 = SvgDocument.FromSvg<SvgDocument>(svgContent);

                                img1.Draw().Save(filename, System.Drawing.Imaging.ImageFormat.Png);

                                result = new TranslatedImage()
                                {
                                    FilePath = filename,
                                    SourceData = words.ToArray(),
                                    TranslatedText = translatedWords.ToArray(),
                                };
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The original exception is kept as the inner exception, so callers only need to
                // catch TranslateException.
                throw new TranslateException(e.Message, e);
            }

            return result;
        }

        /// <summary>
        /// Only tests whether the language's model folder exists, not its contents. langCode is
        /// used as given, without the underscore trimming that TranslateImage applies.
        /// </summary>
        public bool CheckRecognitonModelExists(string langCode)
        {
            var recognitionModelPath = Path.Combine(TesseractPath, langCode);
            return Directory.Exists(recognitionModelPath);
        }
    }
}
