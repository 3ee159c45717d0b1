using System;
using System.Net;
using System.Text.RegularExpressions;

using CEScriptObjects;

/// <summary>
/// My sample overload of FileInsertionDownload
/// </summary>
public class SampleFileInsertionDownload : FileInsertionDownloadScriptBase
{

    /// <summary>
    /// Returns an empty string when no Content-Disposition header has a quoted value.
    /// </summary>
    public override string DownloadFile(string uri, string internalPath)
    {
        String fileName = "";

        // basic WebClient download
        using (WebClient client = new WebClient())
        {
            client.DownloadFile(uri, internalPath);
            WebHeaderCollection header = client.ResponseHeaders;

            // see if any headers are useful for the file name
            // Example: Content-Disposition: attachment; filename="cool-cat.jpg" 
            for (int i = 0; i < header.Count; i++)
            {
                // Compares the header name exactly, including case.
                if (header.GetKey(i).Equals("Content-Disposition"))
                {
                    // Takes the text from the first to the last double quote and removes the
                    // quotes, e.g. filename="cool-cat.jpg" gives cool-cat.jpg; a later matching
                    // header replaces an earlier one.
                    fileName = Regex.Match(header.Get(i), @"\"".+\""").Value.Replace("\"", "");
                }
            }

            return fileName;
        }
    }
}
