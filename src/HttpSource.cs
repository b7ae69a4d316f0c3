/*
 * Fetches patch data with GET requests relative to one base address. GetSmall reads a whole
 * response into memory under a size cap. OpenObject streams a stored file named by its checksum.
 * Both go through Open, which refuses any status but 200 and wraps the response so that disposing
 * the stream also closes the response.
 */
using System;
using System.IO;
using System.Net;
using Comet.Patcher.Core;

namespace Comet.Patcher
{
    // Pulls a patch site over http or https.
    public sealed class HttpSource : IPatchSource
    {
        private readonly Uri site;

        public HttpSource(string url)
        {
            // The trailing slash makes new Uri(site, name) add to the path. Without it, a base
            // ending in /patch would turn manifest into /manifest instead of /patch/manifest.
            if (!url.EndsWith("/", StringComparison.Ordinal)) url += "/";
            if (!Uri.TryCreate(url, UriKind.Absolute, out site)
                || (site.Scheme != Uri.UriSchemeHttp
                    && site.Scheme != Uri.UriSchemeHttps))
                throw new PatchException("The download address '" + url + "' is not a web address.");
        }

        public override string ToString() { return site.ToString(); }

        public byte[] GetSmall(string name, int maxBytes)
        {
            using (Stream stream = Open(name))
            using (MemoryStream memory = new MemoryStream())
            {
                // Size is checked after each chunk, so up to one extra chunk is buffered before
                // the throw. A body of exactly maxBytes is accepted. The size PatchException
                // passes out uncaught.
                byte[] chunk = new byte[16384];
                try
                {
                    int read;
                    while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        memory.Write(chunk, 0, read);
                        if (memory.Length > maxBytes)
                            throw new PatchException("The download site sent a " + name + " that is too large.");
                    }
                }
                catch (IOException e)
                {
                    throw Failed(e);
                }
                catch (WebException e)
                {
                    throw Failed(e);
                }
                return memory.ToArray();
            }
        }

        public Stream OpenObject(string hash)
        {
            if (!PatchManifest.IsHash(hash)) throw new PatchException("Not a file checksum.");
            // A hash starting ab is fetched from files/ab/<hash>.gz. The caller must dispose the
            // returned stream to free the response.
            return Open("files/" + hash.Substring(0, 2) + "/" + hash + ".gz");
        }

        private Stream Open(string name)
        {
            try
            {
                HttpWebRequest request =
                    (HttpWebRequest)WebRequest.Create(new Uri(site, name));
                request.Method = "GET";
                // Redirects are not followed, so a 3xx answer fails the status check below.
                // Statuses that GetResponse raises as WebException, such as 4xx and 5xx, go
                // through Failed instead.
                request.AllowAutoRedirect = false;
                request.AutomaticDecompression = DecompressionMethods.None;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 30000;
                request.UserAgent = "OldSchoolPatcher/1";
                // A null proxy sends the request directly and ignores any system proxy.
                request.Proxy = null;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    // The code is read first: a closed response no longer gives it. Released here
                    // because no ResponseStream will own it.
                    int status = (int)response.StatusCode;
                    response.Close();
                    throw new PatchException("The download site answered "
                        + status + " for " + name + ".");
                }
                return new ResponseStream(response);
            }
            catch (WebException e)
            {
                throw Failed(e);
            }
            catch (IOException e)
            {
                throw Failed(e);
            }
        }

        /// <summary>
        /// Returns instead of throwing so callers can write throw Failed(e). Only the cause's
        /// message is kept.
        /// </summary>
        private static PatchException Failed(Exception e)
        {
            return new PatchException("The download site could not be reached (" + e.Message + ")");
        }

        // Closes the HTTP response together with the stream.
        private sealed class ResponseStream : Stream
        {
            private readonly HttpWebResponse response;
            private readonly Stream inner;

            public ResponseStream(HttpWebResponse response)
            {
                this.response = response;
                this.inner = response.GetResponseStream();
            }

            /// <summary>
            /// A WebException from a read becomes an IOException, the type that GetSmall catches.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                try
                {
                    return inner.Read(buffer, offset, count);
                }
                catch (WebException e)
                {
                    throw new IOException(e.Message, e);
                }
            }

            public override bool CanRead { get { return true; } }
            public override bool CanSeek { get { return false; } }
            public override bool CanWrite { get { return false; } }
            public override long Length { get { throw new NotSupportedException(); } }
            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }
            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }
            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            /// <summary>
            /// The response is freed only here, so every stream from Open must be disposed.
            /// </summary>
            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    inner.Dispose();
                    response.Close();
                }
                base.Dispose(disposing);
            }
        }
    }
}
