/*
 * Checks, inspects and downloads files addressed by HTTP, HTTPS or FTP URIs. WebFile offers the
 * static entry points, and its Exists hands the work to WebFileInfo, which learns name, extension,
 * type and length from an HTTP HEAD request. HTTP calls send the current user's default
 * credentials, while FTP calls send none. FTP files are not contacted while being inspected, so
 * they are reported as existing from the URI alone.
 */
using System;
using System.Net;
using System.Security;

namespace JalreZa.Library.Common
{
  public static class WebFile
  {
    public static bool Exists(Uri uri)
    {
      // SecurityException and WebException give false; a null or unsupported URI still throws from
      // WebFileInfo.
      try
      {
        return new WebFileInfo(uri).Exists;
      }
      catch (SecurityException)
      {
      }
      catch (WebException)
      {
      }

      return false;
    }

    public static bool IsUriSchemeSupported(Uri uri)
    {
      // Uri.Scheme is lower case, so plain comparison with the constants matches.
      return (uri.Scheme.Equals(Uri.UriSchemeHttp) || uri.Scheme.Equals(Uri.UriSchemeHttps)) ||
             uri.Scheme.Equals(Uri.UriSchemeFtp);
    }

    public static void DownloadFile(Uri uri, string fileName)
    {
      // Arguments are checked in the order uri, scheme, fileName, so a bad URI is reported before
      // a missing file name.
      if (uri == null)
        throw new ArgumentNullException("uri");

      if (!IsUriSchemeSupported(uri))
        throw new NotSupportedException(string.Format("Scheme {0} is not supported.", uri.Scheme));

      if (string.IsNullOrEmpty(fileName))
        throw new ArgumentNullException("fileName");

      if (uri.Scheme == Uri.UriSchemeFtp)
      {
        using var ftp = new WebClient();
        ftp.DownloadFile(uri, fileName);
      }
      else
      {
        using var http = new WebClient()
        {
          UseDefaultCredentials = true
        };
        http.DownloadFile(uri, fileName);
      }
    }

    public static byte[] ReadAllBytes(Uri uri)
    {
      if (uri == null)
        throw new ArgumentNullException("uri");

      if (!IsUriSchemeSupported(uri))
        throw new NotSupportedException(string.Format("Scheme {0} is not supported.", uri.Scheme));

      if (uri.Scheme == Uri.UriSchemeFtp)
      {
        using var ftp = new WebClient();
        return ftp.DownloadData(uri);
      }
      else
      {
        using var http = new WebClient()
        {
          UseDefaultCredentials = true
        };
        return http.DownloadData(uri);
      }
    }
  }

  public class WebFileInfo
  {
    public string Name { get; private set; }

    public string Extension { get; private set; }

    public string ContentType { get; private set; }

    public long Length { get; private set; }

    public bool Exists { get; private set; }

    static System.Text.RegularExpressions.Regex _fileName =
        new System.Text.RegularExpressions.Regex("filename=\"?(?<FileName>[^\";]+)\"?",
            System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    #region Constructors

    private WebFileInfo()
    {
    }

    public WebFileInfo(Uri uri)
    {
      if (uri == null)
        throw new ArgumentNullException("uri");

      if (!WebFile.IsUriSchemeSupported(uri))
        throw new NotSupportedException(string.Format("Scheme {0} is not supported.", uri.Scheme));

      if (uri.Scheme == Uri.UriSchemeFtp)
      {
        // A path like /docs/a.txt has segments "/", "docs/" and "a.txt", giving Name "a.txt"; a
        // bare "/" has one segment and leaves Name null.
        if (uri.Segments.Length > 1)
        {
          Name = uri.Segments[uri.Segments.Length - 1];
        }

        if (!string.IsNullOrEmpty(Name))
        {
          Extension = System.IO.Path.GetExtension(Name).TrimStart('.');
        }

        // Exists is set without contacting the server, and ContentType and Length keep their
        // defaults.
        Exists = true;
      }
      else
      {
        var request = WebRequest.Create(uri);
        // HEAD fetches only the headers, so the body is not downloaded.
        request.Method = WebRequestMethods.Http.Head;
        request.UseDefaultCredentials = true;

        try
        {
          using (var response = (HttpWebResponse)request.GetResponse())
          {
            // A success status other than OK leaves every property at its default.
            if (response.StatusCode == HttpStatusCode.OK)
            {
              var fileName = response.Headers["Content-Disposition"];
              System.Text.RegularExpressions.Match match;
              // For a header like attachment; filename="report.pdf" the regex captures report.pdf,
              // which then gives Extension pdf.
              if (!string.IsNullOrEmpty(fileName) && (match = _fileName.Match(fileName)).Success)
              {
                Name = match.Groups["FileName"].Value;
              }
              else
              {
                if (uri.Segments.Length > 1)
                {
                  Name = uri.Segments[uri.Segments.Length - 1];
                }
              }

              if (!string.IsNullOrEmpty(Name))
              {
                Extension = System.IO.Path.GetExtension(Name).TrimStart('.');
              }

              ContentType = response.ContentType;
              // ContentLength is -1 when the response gives no length.
              Length = response.ContentLength;
              Exists = true;
            }
          }
        }
        catch (WebException e)
        {
          var errorResponse = e.Response as HttpWebResponse;
          // Only 404 counts as missing, leaving Exists false; other failures, including those with
          // no response, are rethrown.
          if (errorResponse == null || errorResponse.StatusCode != HttpStatusCode.NotFound)
          {
            throw;
          }
          errorResponse.Dispose();
        }
      }
    }

    /// <summary>
    /// Builds an instance from known values without any network access.
    /// </summary>
    public WebFileInfo(string name, string extension, string contentType, long length, bool exists)
    {
      Name = name;
      Extension = extension;
      ContentType = contentType;
      Length = length;
      Exists = exists;
    }

    #endregion
  }
}
