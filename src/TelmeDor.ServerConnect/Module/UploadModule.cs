/*
 * Saves the files of the current request into one folder and reports where each one went. Upload
 * evaluates its options with Parser.Parse and makes sure the target folder exists. It then hands
 * the parsed fields token to HandleUpload, which walks it recursively and saves each unprocessed
 * entry marked isFile, taking the request file at that entry's index. Each saved entry gets its
 * final name, app path and site URL written into it and is collected in one shared JArray, which
 * Upload logs and returns.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Module
{
    public class UploadModule
    {

        [Option("fields", defaultValue = "{{$_POST}}")]
        [Option("path", defaultValue = "/")]
        [Option("overwrite", defaultValue = false)]
        [Option("createPath", defaultValue = true)]
        [Option("throwErrors", defaultValue = false)]
        [Option("template", defaultValue = "")]
        [Option("replaceSpace", defaultValue = false)]
        [Option("asciiOnly", defaultValue = false)]
        [Option("replaceDiacritics", defaultValue = false)]
        public static JToken Upload(JObject options)
        {
            // From here on every read of options sees evaluated values, not {{expressions}}.
            options = Parser.Parse(options);
            JArray uploaded = new JArray();

            String targetFolder = PathHelper.ToFullPath((string)options["path"]);

            // A missing folder is created when createPath is true; otherwise the upload stops
            // before any file is saved.
            if (!Directory.Exists(targetFolder))
            {
                if ((bool)options["createPath"])
                {
                    Directory.CreateDirectory(targetFolder);
                }
                else
                {
                    throw new Exception("Upload path doesn't exist.");
                }
            }

            if (options["fields"] != null)
            {
                HandleUpload(options["fields"], options, uploaded);
                App.Info("Uploaded {0}", uploaded);
                // When fields is one object the caller gets a single entry: the saved entry if
                // exactly one file was found, or null for none or several, so an object holding
                // two file entries returns null. Any other fields type returns the whole array,
                // which is empty when nothing was saved.
                if (options["fields"].Type == JTokenType.Object)
                {
                    return (uploaded.Count == 1) ? uploaded[0] : null;
                }
                return uploaded;
            }

            return null;  
        }

        private static void HandleUpload(JToken fields, JObject options, JArray uploaded)
        {
            if (fields.Type == JTokenType.Array)
            {
                foreach (JToken f in fields)
                    HandleUpload(f, options, uploaded);
            }
            else if (fields.Type == JTokenType.Object)
            {
                // An entry counts as a file when it has isFile and has not been marked processed,
                // so an entry already saved in this walk is not written twice; any other object is
                // searched through its property values.
                if (fields["processed"] == null && fields["isFile"] != null)
                {
                    fields["name"] = Extensions.CleanupFilename(fields["name"], options);

                    var targetFile = Path.Combine(PathHelper.ToFullPath((string)options["path"]), (string)fields["name"]);

                    if (!String.IsNullOrEmpty((string)options["template"]))
                    {
                        targetFile = Extensions.TemplatePath(options["template"], targetFile);
                    }

                    // An existing file is deleted when overwrite is true; otherwise the path is
                    // replaced by the one from Extensions.UniqFileName, and the entry's name is
                    // later read back from that final path.
                    if (File.Exists(targetFile))
                    {
                        if ((bool)options["overwrite"])
                        {
                            File.Delete(targetFile);
                        }
                        else
                        {
                            targetFile = Extensions.UniqFileName(targetFile);
                        }
                    }

                    App.Request.Files[(int)fields["index"]].SaveAs(targetFile);

                    // These writes go into the entry object before it is added, so the returned
                    // data carries the final name, app path and URL rather than the requested
                    // ones.
                    fields["processed"] = true;
                    fields["name"] = Path.GetFileName(targetFile);
                    fields["path"] = PathHelper.ToAppPath(targetFile);
                    fields["url"] = PathHelper.ToSiteUrl(targetFile);
                    uploaded.Add(fields);
                }
                else
                {
                    foreach (JProperty f in fields)
                        HandleUpload(f.Value, options, uploaded);
                }
            }
        }
    }
}
