/*
 * Holds a banner's expiry, image address, key, link and freshness flag. IsEnabled shows it only
 * when all four checks pass: Expiration is in the future, the image downloads, URL is absolute and
 * IsNew is set.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;

namespace Docker.Core.Features
{
    public class BannerResources
    {
        public DateTime Expiration { get; set; }
        public string Image { get; set; }
        public string Key { get; set; }
        public string URL { get; set; }
        public bool IsNew { get; set; }

        public bool IsEnabled()
        {
            // The && chain stops early, so an expired banner skips the download; otherwise the
            // image is fetched here and then discarded.
            return IsFresh() && GetImage() != null && GetURL() != null && IsNew;
        }

        public Bitmap GetImage()
        {
            WebClient client = new WebClient();
            try
            {
                using (Stream stream = client.OpenRead(Image))
                using (Bitmap source = new Bitmap(stream))
                {
                    // The copy detaches the result from the stream, which GDI+ would otherwise
                    // need to keep open for the bitmap's lifetime.
                    return new Bitmap(source);
                }
            }
            catch
            {
                // Any failure, including a null or unreachable Image address, yields null.
                return null;
            }
        }

        private bool IsFresh()
        {
            return DateTime.Now < Expiration;
        }

        private Uri GetURL()
        {
            var isValidURL = Uri.TryCreate(URL, UriKind.Absolute, out var uriResult);
            if (isValidURL)
            {
                return uriResult;
            }
            return null;
        }
    }
}
