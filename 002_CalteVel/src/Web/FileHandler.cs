/*
 * Downloads a file from the server to disk. Each method creates the destination folder, builds the
 * address by appending the relative uri to Queries.CurrentSite, and gets a stream from
 * ICONAPI.GetDownload, which returns null on any failure. The stream is then copied into a newly
 * created file. DownloadFile is asynchronous and turns a null stream into an exception;
 * DownloadImage blocks on the request and skips the file without notice when the stream is null.
 */
#region using statements

using System;
using System.IO;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

#endregion

namespace CalteVel.Web
{
    public static class FileHandler
    {
        /// <summary>
        /// Used to download revit families to the users local file system.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="destinationFolder"></param>
        /// <param name="destinationFile"></param>
        public static async Task DownloadFile(string uri, string destinationFolder, string destinationFile, CancellationToken ct)
        {
            Directory.CreateDirectory(destinationFolder);

            // The address is joined as text, so uri must be relative to the site root that
            // Queries.SetUris stored.
            var url = new Uri(Queries.CurrentSite?.ToString() + uri);

            using (var httpStream = await ICONAPI.GetDownload(url, ct))
            {
                if (httpStream == null)
                {
                    throw new NullReferenceException();
                }

                // File.Create overwrites any existing file with the same name.
                using (FileStream fileStream = File.Create(destinationFolder + @"\" + destinationFile))
                {
                    await httpStream.CopyToAsync(fileStream);
                    await fileStream.FlushAsync();
                }
            }

        }

        public static void DownloadImage(string uri, string destinationFolder, string destinationFile, CancellationToken ct)
        {
            Directory.CreateDirectory(destinationFolder);

            var url = new Uri(Queries.CurrentSite?.ToString() + uri);

            try
            {
                using (var httpStream = ICONAPI.GetDownload(url, ct).Result)
                {
                    if (httpStream == null)
                        throw new WebServices.FileMaybeNotFoundException();

                    using (FileStream fileStream = File.Create(destinationFolder + @"\" + destinationFile))
                    {
                        httpStream.CopyTo(fileStream);
                        fileStream.Flush();
                    }
                }
            }
            catch (WebServices.FileMaybeNotFoundException)
            {

            }
        }
    }
}
