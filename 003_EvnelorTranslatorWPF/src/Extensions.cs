/*
 * Shared helpers for windows and flow documents. They cover a recursive validation check over the
 * logical tree that shows the first error's tooltip, checks for email addresses and http/https
 * URLs, a string-to-stream conversion, a typed logical-tree search, and copies of blocks and of
 * formatting between Run and Span.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;

namespace Evnelor.Translator.WPF
{
    public static class Extensions
    {
        /// <summary>
        /// An extension method to determine if an object is valid.
        /// </summary>
        public static bool IsValid(this DependencyObject obj)
        {
            // Because of short-circuiting, at most one tooltip opens per call. An invalid element
            // stops its children from being checked, and All stops at the first invalid child,
            // depth first.
            var isError = Validation.GetHasError(obj);
            if (isError)
            {
                var element = obj as FrameworkElement;
                if (element != null)
                {
                    // An error on an element without a tooltip still makes the result false, just
                    // without visible feedback.
                    if (element.ToolTip != null)
                    {
                        var toolTip = element.ToolTip as ToolTip;
                        // A tooltip that is plain content, such as a string, is wrapped in a new
                        // ToolTip shown below the element. This wrapper is not assigned back to
                        // the element, and StaysOpen false closes it on the next click elsewhere.
                        if (toolTip == null)
                            toolTip = new ToolTip()
                            {
                                StaysOpen = false,
                                Content = element.ToolTip,
                                PlacementTarget = element,
                                Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
                            };
                        toolTip.IsOpen = true;
                    }
                }
            }

            // Validate all the bindings on the children
            return !isError &&
                   LogicalTreeHelper.GetChildren(obj).OfType<DependencyObject>()
                                .All(IsValid);
        }

        public static Stream GenerateStreamFromString(this string s)
        {
            var stream = new MemoryStream();
            // The writer is not disposed, because that would also close the MemoryStream. Flush
            // pushes the text through (UTF-8 by default), and rewinding to 0 lets readers start at
            // the first byte; the caller owns the stream.
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
        }

        public static bool IsValidEmailAddress(this string email)
        {
            // Cheap checks come first: "a@" fails on length and "@x.y" on the leading @, and
            // anything left is parsed by MailAddress.
            if (string.IsNullOrWhiteSpace(email) ||
                email.Length < 3 ||
                !email.Contains("@") ||
                email.StartsWith("@"))
            {
                return false;
            }
            try
            {
                var emailParsed = new MailAddress(email);
                return !string.IsNullOrWhiteSpace(emailParsed.Address);
            }
            catch (FormatException)
            {
                // Only FormatException is caught, since null or empty input, which would raise
                // ArgumentException, is already rejected above.
                return false;
            }
        }

        public static bool IsValidUrl(this string s)
        {
            bool ok = !string.IsNullOrWhiteSpace(s);
            if (ok)
            {
                Uri uri;
                ok = Uri.TryCreate(s, UriKind.Absolute, out uri) &&
                     (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
            return ok;
        }

        public static IEnumerable<T> GetElementsOfType<T>(this DependencyObject parent) where T : class
        {
            var items = LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>().ToList();
            // Recurses depth first. Union drops duplicates and lists all deeper matches before the
            // matching direct children.
            return items.SelectMany(GetElementsOfType<T>).Union(items.OfType<T>());
        }

        /// <summary>
        /// Deep clone a FrameworkContentElement
        /// </summary>
        public static Block CloneDocumentBlock(this Block from)
        {
            Block to = null;

            if (from != null)
            {
                // A null block gives null, as does XAML whose root is not a Block; otherwise the
                // result is a separate tree rebuilt from the XAML text.
                string xaml = XamlWriter.Save(from); // Convert fromo to XAML that represents the content object and its children.
                to = XamlReader.Parse(xaml) as Block;    // Convert back it to  clonedContent
            }

            return to;
        }

        public static Run CloneSpanToRun(this Span span)
        {
            Run run = null;

            if (span != null)
            {
                // Copies only these formatting values; the span's child inlines and text are not
                // copied, so the Run starts empty.
                run = new Run
                {
                    BaselineAlignment = span.BaselineAlignment,
                    TextDecorations = span.TextDecorations,
                    FlowDirection = span.FlowDirection,
                    FontFamily = span.FontFamily,
                    FontStyle = span.FontStyle,
                    Foreground = span.Foreground,
                    FontStretch = span.FontStretch,
                    FontSize = span.FontSize,
                    Background = span.Background,
                    TextEffects = span.TextEffects,
                    FontWeight = span.FontWeight
                };
            }

            return run;
        }

        public static Span CloneRunToSpan(this Run run)
        {
            Span span = null;

            if (run != null)
            {
                // Again only formatting is copied: the run's Text is not carried over, and the
                // Span has no children.
                span = new Span
                {
                    BaselineAlignment = run.BaselineAlignment,
                    TextDecorations = run.TextDecorations,
                    FlowDirection = run.FlowDirection,
                    FontFamily = run.FontFamily,
                    FontStyle = run.FontStyle,
                    Foreground = run.Foreground,
                    FontStretch = run.FontStretch,
                    FontSize = run.FontSize,
                    Background = run.Background,
                    TextEffects = run.TextEffects,
                    FontWeight = run.FontWeight
                };
            }

            return span;
        }
    }
}
