/*
 * Exposes file and folder operations as static methods that take a JObject of options, with Option
 * attributes declaring each method's expected keys and defaults. Each method turns its path
 * options into disk paths with PathHelper.ToFullPath, checks that the source exists, and then acts
 * through System.IO. Most results are returned as JToken values, and paths are mapped back with
 * PathHelper.ToAppPath. Download writes straight to App.Response instead of returning a value, and
 * Exists and DirExists also run a "then" or "else" branch.
 */
using System;
using System.Linq;
using TelmeDor.ServerConnect;
using TelmeDor.ServerConnect.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using Newtonsoft.Json.Linq;

namespace TelmeDor.ServerConnect.Module
{
    public static class FsModule
    {
        [Option("path", required = true, parse = true)]
        public static void Download(JObject options)
        {
            options = Parser.Parse(options);
            // A "path" that names a missing file sends no headers and no body; the response is
            // only ended.
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (File.Exists(path)) 
            {
                FileInfo fi = new FileInfo(path);
                string fileName = fi.Name;
                if (options["filename"] != null) 
                {
                    // An explicit "filename" replaces only the name the browser sees; the bytes
                    // still come from the path on disk.
                    fileName = (string)options["filename"];
                }
                // Clearing first drops any output already buffered, so the body holds nothing but
                // the file.
                App.Response.Clear();
                App.Response.ContentType = "application/octet-stream";
                // The name sits in double quotes so that names with spaces stay one header value.
                App.Response.AddHeader("Content-Disposition", "attachment; filename=\"" + fileName + "\"");
                App.Response.AddHeader("Content-Length", fi.Length.ToString());
                // Flushing sends the headers before TransmitFile streams the file body.
                App.Response.Flush();
                App.Response.TransmitFile(fi.FullName);
            }
            App.Response.End();
        }

        [Option("path", required = true, parse = true)]
        public static JToken Exists(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (File.Exists(path))
            {
                // The branch under "then" runs before the method returns true, so its effects
                // happen before the caller sees the result.
                options["then"].Exec();
                return true;
            }
            else
            {
                options["else"].Exec();
                return false;
            }
        }

        [Option("path", required = true, parse = true)]
        public static JToken DirExists(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (Directory.Exists(path))
            {
                // This mirrors Exists, but the test is Directory.Exists, so a file at this path
                // counts as missing.
                options["then"].Exec();
                return true;
            }
            else
            {
                options["else"].Exec();
                return false;
            }
        }


        [Option("path", required = true, parse = true)]
        public static JToken CreateDir(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            // Directory.CreateDirectory also creates any missing parent folders and does not fail
            // when the folder already exists.
            Directory.CreateDirectory(path); 
            // This returns the "path" option as it was given, not the resolved full path.
            return options["path"];
        }

        [Option("path", required = true, parse = true)]
        public static JToken RemoveDir(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (!Directory.Exists(path))
            {
                throw new Exception("Folder does not exist. " + path);
            }
            // The true argument deletes all contents recursively, and a missing folder has already
            // been rejected above.
            Directory.Delete(path, true);
            return true;
        }

        [Option("path", required = true, parse = true)]
        public static JToken EmptyDir(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (!Directory.Exists(path))
            {
                throw new Exception("Folder does not exist. " + path);
            }
            DirectoryInfo dir = new DirectoryInfo(path);
            // The folder itself is kept. Its files are deleted first, then each subfolder with all
            // of its contents.
            foreach (FileInfo fi in dir.GetFiles())
            {
                fi.Delete();
            }

            foreach (DirectoryInfo di in dir.GetDirectories())
            {
                di.Delete(true);
            }

            return true;
        }


        [Option("from", required = true, parse = true)]
        [Option("to", required = true, parse = true)]
        [Option("createdir", defaultValue = true)]
        [Option("overwrite", defaultValue = false)]
        public static JToken Move(JObject options)
        {
            options = Parser.Parse(options);
            string path = PathHelper.ToFullPath((string)options["from"]);
            string dir = PathHelper.ToFullPath((string)options["to"]);

            if (!File.Exists(path))
            {
                throw new Exception("File doesn't exist. " + path);
            }
            if (!Directory.Exists(dir))
            {
                if ((bool)options["createdir"])
                {
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    throw new Exception("Folder doesn't exist. " + dir);
                }
            }
            // The target keeps the source's file name under the "to" folder, e.g. from "a/x.txt"
            // and to "b" give "b/x.txt".
            string target = Path.Combine(dir, Path.GetFileName(path));
            if (File.Exists(target))
            {
                if ((bool)options["overwrite"])
                {
                    // A file over itself stays as it is.
                    if (String.Equals(Path.GetFullPath(target), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    {
                        return PathHelper.ToAppPath(target);
                    }
                    // The old target is deleted first because File.Move fails when the destination
                    // already exists.
                    File.Delete(target);
                }
                else
                {
                    // Without "overwrite", a name clash moves the file to the name from
                    // UniqFileName instead of failing.
                    target = target.UniqFileName();
                }
            }
            File.Move(path, target);
            return PathHelper.ToAppPath(target);
        }

        [Option("path", required = true, parse = true)]
        [Option("template", required = true)]
        [Option("overwrite", defaultValue = false)]
        public static JToken Rename(JObject options)
        {
            options = Parser.Parse(options);
            string path = PathHelper.ToFullPath((string)options["path"]);

            if (!File.Exists(path))
            {
                throw new Exception("File doesn't exist. " + path);
            }
            // TemplatePath builds the new full path from the "template" option and the current
            // file path.
            string target = options["template"].TemplatePath(path);
            // This ordinal comparison is case-sensitive, so only an exact match returns early,
            // with "path" as it was given.
            if (path == target)
            {
                return options["path"];
            }
            // A new name that differs only in case finds the file itself where case is ignored.
            if (File.Exists(target) && !String.Equals(path, target, StringComparison.OrdinalIgnoreCase))
            {
                if ((bool)options["overwrite"])
                {
                    // The target is deleted first because File.Move fails when the destination
                    // already exists.
                    File.Delete(target);
                }
                else
                {
                    throw new Exception("File already exists. " + target);
                }
            }
            File.Move(path, target);
            return PathHelper.ToAppPath(target);
        }

        [Option("from", required = true, parse = true)]
        [Option("to", required = true, parse = true)]
        [Option("createdir", defaultValue = true)]
        [Option("overwrite", defaultValue = false)]
        public static JToken Copy(JObject options)
        {
            options = Parser.Parse(options);
            string path = PathHelper.ToFullPath((string)options["from"]);
            string dir = PathHelper.ToFullPath((string)options["to"]);

            if (!File.Exists(path))
            {
                throw new Exception("File doesn't exist. " + path);
            }
            if (!Directory.Exists(dir))
            {
                if ((bool)options["createdir"])
                {
                    Directory.CreateDirectory(dir);
                }
                else
                {
                    throw new Exception("Folder doesn't exist. " + dir);
                }
            }
            // The copy keeps the source's file name inside the "to" folder, the same way Move
            // does.
            string target = Path.Combine(dir, Path.GetFileName(path));
            if (File.Exists(target))
            {
                if ((bool)options["overwrite"])
                {
                    // A file over itself stays as it is.
                    if (String.Equals(Path.GetFullPath(target), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase))
                    {
                        return PathHelper.ToAppPath(target);
                    }
                    File.Delete(target);
                }
                else
                {
                    // Without "overwrite", a clash makes a copy under the name from UniqFileName,
                    // and the existing file is left alone.
                    target = target.UniqFileName();
                }
            }
            File.Copy(path, target);
            return PathHelper.ToAppPath(target);
        }

        [Option("path", required = true, parse = true)]
        public static JToken Remove(JObject options)
        {
            // Only files are removed here; a path that names a folder counts as missing and
            // throws.
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (!File.Exists(path))
            {
                throw new Exception("File doesn't exist. " + path);
            }
            File.Delete(path);
            return true;
        }

        [Option("path", required = true, parse = true)]
        [Option("allowedExtensions", defaultValue = "")]
        [Option("folderSize", defaultValue = "none")]
        [Option("includeFolders", defaultValue = false)]
        [Option("showHidden", defaultValue = false)]
        public static JToken Dir(JObject options)
        {
            options = Parser.Parse(options);
            string path = PathHelper.ToFullPath((string)options["path"]);
            if (!Directory.Exists(path))
            {
                throw new Exception("Folder doesn't exist. " + path);
            }

            string[] allowedExtensions = new string[0];
            if (!String.IsNullOrEmpty((string)options["allowedExtensions"]))
            {
                // The list is split on commas with any whitespace around them, e.g. ".jpg , .PNG"
                // gives ".jpg" and ".PNG".
                allowedExtensions = Regex.Split((string)options["allowedExtensions"], @"\s*,\s*");
            }

            DirectoryInfo info = new DirectoryInfo(path);
            JArray result = new JArray();
            foreach (FileInfo entry in info.GetFiles())
            {
                // Here "hidden" means a name that starts with a dot, not the file system's hidden
                // attribute.
                if ((bool)options["showHidden"] || entry.Name[0] != '.')
                {
                    if (allowedExtensions.Length > 0)
                    {
                        if (!Array.Exists(allowedExtensions, delegate(string ext)
                        {
                            // FileInfo.Extension includes the leading dot, so "jpg" never matches
                            // ".jpg". The comparison ignores case, so ".PNG" matches "photo.png".
                            return ext.Equals(entry.Extension, StringComparison.OrdinalIgnoreCase);
                        }))
                            continue;
                    }
                    result.Add(JToken.FromObject(new Entry(entry)));
                }
            }
            if ((bool)options["includeFolders"])
            {
                // Folders are added after all files and skip the extension filter. Each passes
                // "folderSize" to Entry.
                foreach (DirectoryInfo entry in info.GetDirectories())
                {
                    if ((bool)options["showHidden"] || entry.Name[0] != '.')
                    {
                        result.Add(JToken.FromObject(new Entry(entry, (string)options["folderSize"])));
                    }
                }
            }
            return result;
        }

        [Option("path", required = true, parse = true)]
        [Option("folderSize", defaultValue = "none")]
        public static JToken Stat(JObject options)
        {
            string path = PathHelper.ToFullPath((string)options["path"]);
            // The path is not checked here, so how a missing path is handled depends on
            // Entry.FromPath.
            return JToken.FromObject(Entry.FromPath(path));
        }

    }
}
