/*
 * Stand-in for Xps2ImgLib, the outside XPS-to-image converter that PrintXpsFile calls. The real
 * library renders pages through WPF, which no registry serves and which does not run here. This
 * stand-in reads the page list of the XPS package and writes each asked-for page as a plain white
 * PNG, as large as that page (FixedPage Width and Height, in 1/96 inch) at the asked Dpi.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace Xps2ImgLib
{
    public enum ImageType
    {
        Png
    }

    public class Converter
    {
        private readonly string xpsFileName;

        private Converter(string xpsFileName)
        {
            this.xpsFileName = xpsFileName;
        }

        public static Converter Create(string xpsFileName, object options, bool cancellable)
        {
            return new Converter(xpsFileName);
        }

        public class Parameters
        {
            public string BaseImageName { get; set; }
            public int Dpi { get; set; }
            public ImageType ImageType { get; set; }
            public string OutputDir { get; set; }
            public int StartPage { get; set; }
            public int EndPage { get; set; }
        }

        public void Convert(Parameters parameters)
        {
            using (var package = new ZipArchive(File.OpenRead(this.xpsFileName)))
            {
                var pages = GetPages(package);
                for (var page = parameters.StartPage; page <= parameters.EndPage; page++)
                {
                    if (page < 1 || page > pages.Count)
                    {
                        throw new ArgumentOutOfRangeException(nameof(parameters), "The XPS document has no page " + page + ".");
                    }
                    var fixedPage = Load(package, pages[page - 1]).Root;
                    using (var bitmap = new Bitmap(ToPixels(fixedPage, "Width", parameters.Dpi), ToPixels(fixedPage, "Height", parameters.Dpi)))
                    {
                        bitmap.SetResolution(parameters.Dpi, parameters.Dpi);
                        using (var graphics = Graphics.FromImage(bitmap))
                        {
                            graphics.Clear(Color.White);
                        }
                        bitmap.Save(Path.Combine(parameters.OutputDir, parameters.BaseImageName + page + ".png"), ImageFormat.Png);
                    }
                }
            }
        }

        private static int ToPixels(XElement fixedPage, string attribute, int dpi)
        {
            return (int)Math.Round(double.Parse((string)fixedPage.Attribute(attribute), CultureInfo.InvariantCulture) * dpi / 96);
        }

        /// <summary>
        /// The package relationships name the fixed document sequence, whose documents list the
        /// pages in order.
        /// </summary>
        private static List<string> GetPages(ZipArchive package)
        {
            var representation = Load(package, "/_rels/.rels").Root.Elements()
                .First(relationship => ((string)relationship.Attribute("Type")).EndsWith("/fixedrepresentation"));
            var sequence = Resolve("/", (string)representation.Attribute("Target"));
            var pages = new List<string>();
            foreach (var documentReference in Load(package, sequence).Root.Elements())
            {
                var document = Resolve(sequence, (string)documentReference.Attribute("Source"));
                pages.AddRange(Load(package, document).Root.Elements().Select(pageContent => Resolve(document, (string)pageContent.Attribute("Source"))));
            }
            return pages;
        }

        /// <summary>
        /// Part names are URI paths, relative to the part that names them unless they start with /.
        /// </summary>
        private static string Resolve(string part, string source)
        {
            return new Uri(new Uri("http://package" + part), source).AbsolutePath;
        }

        private static XDocument Load(ZipArchive package, string part)
        {
            var entry = package.GetEntry(part.TrimStart('/'));
            if (entry == null)
            {
                throw new FileNotFoundException("The XPS package has no part " + part + ".");
            }
            using (var stream = entry.Open())
            {
                return XDocument.Load(stream);
            }
        }
    }
}
