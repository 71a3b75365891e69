/*
 * Handles a local POST that asks the agent to download or save a server file named by a path and
 * provider id. The route binds the body, asks the server for the entry's DSN id with an
 * authenticated POST, then fetches the entry's name by that id. It then passes the id and name to
 * the interface root. For "download" the name becomes a free temp path; for "saveas" the saveAs
 * flag is set and the fourth argument is false. Server HTTP errors come back as the same status
 * code; any other exception gives 500.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using log4net;
using Nancy;
using Nancy.ModelBinding;
using Newtonsoft.Json;
using WebAgent.Managers;
using WebAgent.Properties;
using WebAgent.Settings;
using WebAgent.View;

namespace WebAgent.Command
{
  public class ActionModule : BaseModule
  {
    private readonly IAddressProvider _addresses;
    private readonly IRestClient _client;
    private static readonly ILog Log = LogManager.GetLogger(typeof (ActionModule));

    public ActionModule(IAuthenticationManager authentication, IAddressProvider addresses, IRestClient client, IInterfaceRoot root)
      : base(authentication)
    {
      _addresses = addresses;
      _client = client;

      // Nancy fills command with "download" when the segment is omitted.
      Post["/agent/action/{token}/{command?download}", true] = async (parameters, ct) =>
      {
        try
        {
          var model = this.Bind<Model>();
          Log.DebugFormat("Performing {0} action on {1} : {2}", parameters.command, model.ProviderId, model.Path);
          DsnData dsn;
          try
          {
            dsn = await GetDomainSpecificName(model.Path, model.ProviderId);
          }
          catch (HttpStatusException)
          {
            // The user is shown the unavailable message, and the rethrow lets the outer handler
            // answer with the server's status code.
            root.DisplayMessage(Properties.Resources.FileUnavailableMessage);
            throw;
          }
          var filename = await GetFilename(dsn.Id);
          var saveAs = false;
          if (parameters.command == "download")
          {
            filename = GetCleanTempFilename(filename);
          }
          else if (parameters.command == "saveas")
          {
            saveAs = true;
          }
          else
          {
            Log.WarnFormat("Unsupported action: {0}", parameters.command);
            // By this point both server lookups have already run; only the download step is
            // skipped.
            return new Response { StatusCode = HttpStatusCode.BadRequest };
          }
          root.DownloadAndLaunchFile(dsn.Id, filename, saveAs, !saveAs);
          return new Response { StatusCode = HttpStatusCode.OK };
        }
        catch (HttpStatusException ex)
        {
          Log.Warn("HTTP error performing an action on a file", ex);
          return new Response { StatusCode = (HttpStatusCode)ex.StatusCode };
        }
        catch (Exception ex)
        {
          Log.Warn("Unhandled exception performing an action on a file", ex);
          return new Response { StatusCode = HttpStatusCode.InternalServerError };
        }
      };
    }

    private async Task<DsnData> GetDomainSpecificName(string path, string deviceId)
    {
      var uri = _addresses.GetServerUri("/api/ws/2/entryDsn");
      // Separators become '/', so on Windows "docs\a.txt" is sent as "docs/a.txt". The device id
      // gets a leading '/'.
      var dsnParameters = new System.Collections.Specialized.NameValueCollection
      {
        { "fullPath", path.Replace(Path.DirectorySeparatorChar, '/') },
        { "deviceId", "/" + deviceId }
      };
      var response = await RequestAuthenticated(async () => await _client.PostRequestTaskAsync(uri, dsnParameters, Authentication.AccessToken));
      var dsn = JsonConvert.DeserializeObject<DsnData>(response.Data);
      // The server reports its status inside the body, so a non-200 Code is turned into an
      // HttpStatusException carrying that code.
      if (dsn.Code != 200) throw new HttpStatusException((System.Net.HttpStatusCode)dsn.Code, uri);
      return dsn;
    }

    private async Task<string> GetFilename(string id)
    {
      var uri = _addresses.GetServerUri(string.Format("/api/ws/2/model{0}", id));
      var response = await RequestAuthenticated(async () => await _client.RequestTaskAsync(uri, Authentication.AccessToken));
      dynamic json = JsonConvert.DeserializeObject(response.Data);
      return json.data.name;
    }

    private static string GetCleanTempFilename(string baseName)
    {
      var directory = Path.GetTempPath();
      var filename = Path.GetFileNameWithoutExtension(baseName);
      var extension = Path.GetExtension(baseName);
      var fullPath = Path.Combine(directory, Path.GetFileName(baseName));
      var currentAttempt = 1;
      // For "report.pdf", the loop tries the temp path "report.pdf", then "report (1).pdf",
      // "report (2).pdf" and so on, until a candidate can be deleted or is absent.
      while (!CheckFilename(fullPath))
      {
        fullPath = Path.Combine(directory, filename + " (" + currentAttempt + ")" + extension);
        currentAttempt++;
      }
      return fullPath;
    }

    /// <summary>
    /// Deleting an absent file succeeds, so a free name returns true, and an existing deletable
    /// file is removed. Any exception, such as a locked file, returns false.
    /// </summary>
    private static bool CheckFilename(string filename)
    {
      try
      {
        File.Delete(filename);
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    private class DsnData
    {
      public int Code { get; set; }
      public string Id { get; set; }
    }

    private class Model
    {
      public string Path { get; set; }
      public string ProviderId { get; set; }
    }
  }
}
