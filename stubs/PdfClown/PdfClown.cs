// Stand-in for PdfClown (org.pdfclown, not served), written from ConvertHelper.ReadPdfFile: the
// file, document, page and content-scanner members it calls, handing on to the served PdfPig.
// A page is scanned as one ShowText holding the page's text in content order (UTF-8), which its
// font decodes back.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor;

namespace org.pdfclown.files
{
    public class File : IDisposable
    {
        private readonly PdfDocument _pdf;

        public File(string path)
        {
            _pdf = PdfDocument.Open(path);
            Document = new documents.Document(_pdf);
        }

        public documents.Document Document { get; }

        public void Dispose() => _pdf.Dispose();
    }
}

namespace org.pdfclown.documents
{
    public class Document
    {
        private readonly PdfDocument _pdf;

        internal Document(PdfDocument pdf) => _pdf = pdf;

        public IEnumerable<Page> Pages => _pdf.GetPages().Select(p => new Page(p));
    }

    public class Page
    {
        internal Page(UglyToad.PdfPig.Content.Page page) => Content = page;

        internal UglyToad.PdfPig.Content.Page Content { get; }
    }
}

namespace org.pdfclown.documents.contents
{
    using objects;

    public class ContentScanner
    {
        private readonly Queue<ContentObject> _objects;

        public ContentScanner(Page page)
        {
            var text = ContentOrderTextExtractor.GetText(page.Content);
            _objects = new Queue<ContentObject>(new[] { new ShowText(Encoding.UTF8.GetBytes(text)) });
        }

        public ContentObject Current { get; private set; }

        /// <summary>
        /// The scanned page has no nested levels.
        /// </summary>
        public ContentScanner ChildLevel => null;

        public GraphicsState State { get; } = new GraphicsState();

        public bool MoveNext()
        {
            Current = _objects.Count > 0 ? _objects.Dequeue() : null;
            return Current != null;
        }

        public class GraphicsState
        {
            public fonts.Font Font { get; } = new fonts.Font();
        }
    }
}

namespace org.pdfclown.documents.contents.fonts
{
    public class Font
    {
        public string Decode(byte[] code) => System.Text.Encoding.UTF8.GetString(code);
    }
}

namespace org.pdfclown.documents.contents.objects
{
    public abstract class ContentObject
    {
    }

    public abstract class ContainerObject : ContentObject
    {
    }

    public sealed class Text : ContainerObject
    {
    }

    public class ShowText : ContentObject
    {
        internal ShowText(byte[] text) => Text = text;

        public byte[] Text { get; }
    }
}
