using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TelmeDor.ServerConnect;
using Ionic.Zip;

namespace TelmeDor.ServerConnect.Module {
    public static class ZipModule {
        [Option("zipfile", parse=true, required=true)]
        [Option("files", parse=true, required=true)]
        [Option("overwrite", parse=true, defaultValue=false)]
        [Option("comment", parse=true, defaultValue="")]
        /**
         * Creates a new zip file from one file or multiple files. Multiple files can be given as a list, 
         * a filemask or a mix of multiple files and filemasks.
         * 
         * Example:
         * _CallModuleFunction("zip", "Zip", {
         *   "zipfile": "c:/temp/myarchive.zip",
         *   "files": "c:/temp/myfile.txt"
         * })
         * 
         * Returns: Application relative path of created zip file
         */
        public static JToken Zip(JObject options) {
            string zipfile = PathHelper.ToFullPath((string) options["zipfile"]);
            if ((bool) options["overwrite"] == false) {
                zipfile = Extensions.UniqFileName(zipfile);
            }
            string[] files = GetFiles(options["files"]);
            using (ZipFile zip = new ZipFile()) {
                zip.AddFiles(files);
                if (String.IsNullOrEmpty((string) options["comment"]) == false) {
                    zip.Comment = (string) options["comment"];
                }
                zip.Save(zipfile);
            }
            return new JValue(PathHelper.ToAppPath(zipfile));
        }

        /**
         * Ads a complete folder with files to a zipfile. 
         * 
         * Example:
         * _CallModuleFunction("zip", "ZipDir", {
         *   "zipfile": "c:/temp/myarchive.zip",
         *   "path": "/testfolder"
         * })
         * 
         * Returns: Application relative path of created zip file
         */
        [Option("recursive", parse=true, defaultValue=false)]
        [Option("path", parse=true, required=true)]
        [Option("overwrite", parse=true, defaultValue=false)]
        [Option("zipfile", parse=true, required=true)]
        [Option("comment", parse=true, defaultValue="")]
        public static JToken ZipDir(JObject options) {
            string zipfile = PathHelper.ToFullPath((string) options["zipfile"]);
            string path = PathHelper.ToFullPath((string) options["path"]);
            if ((bool) options["overwrite"] == false) {
                zipfile = Extensions.UniqFileName(zipfile);
            }
            using (ZipFile zip = new ZipFile()) {
                zip.AddSelectedFiles("*.*", path, (bool) options["recursive"]);
                if (String.IsNullOrEmpty((string) options["comment"]) == false) {
                    zip.Comment = (string) options["comment"];
                }
                zip.Save(zipfile);
            }
            return new JValue(PathHelper.ToAppPath(zipfile));
        }

        /**
         * Extracts an existing zip file to a directory.
         * 
         * Example:
         * _CallModuleFunction("zip", "Unzip", {
         *   "zipfile": "c:/temp/myarchive.zip",
         *   "destination": "c:/temp/destination/folder"
         * })
         * 
         * Returns: null
         */
        [Option("overwrite", parse=true, defaultValue=false)]
        [Option("zipfile", parse=true, required=true)]
        [Option("destination", parse=true, required=true)]
        public static JToken Unzip(JObject options) {
            string zipfile = PathHelper.ToFullPath((string) options["zipfile"]);
            string destination = PathHelper.ToFullPath((string) options["destination"]);
            using (ZipFile zip = ZipFile.Read(zipfile)) {
                ExtractExistingFileAction existingFileAction = (bool) options["overwrite"] ? ExtractExistingFileAction.OverwriteSilently : ExtractExistingFileAction.DoNotOverwrite;
                string basePath = Path.GetFullPath(destination);
                if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                    basePath += Path.DirectorySeparatorChar;
                }
                foreach (ZipEntry e in zip) {
                    if (!IsInsideFolder(basePath, e.FileName)) {
                        throw new InvalidOperationException(String.Format("Zip entry '{0}' would be extracted outside of the destination folder.", e.FileName));
                    }
                }
                zip.ExtractAll(destination, existingFileAction);
            }
            return null;
        }

        /**
         * Generates a directory list (array) of an existing zip file
         * 
         * Example:
         * _CallModuleFunction("zip", "Dir", {
         *   "zipfile": "c:/temp/myarchive.zip"
         * })
         * 
         * Returns: An array of objects containing "type" (file/dir), "path" (zip folder), "size" (uncompressed size), "compressedSize" (compressed size), "compressionMethod" (Name of compression method), "lastModified" (Last modification date)
         */
        [Option("zipfile", parse=true, required=true)]
        public static JToken Dir(JObject options) {
            string zipfile = PathHelper.ToFullPath((string) options["zipfile"]);
            JArray dir = new JArray();
            using (ZipFile zip = ZipFile.Read(zipfile)) {
                foreach (ZipEntry e in zip) {
                	dir.Add(new JObject(
					   new JProperty("type", (e.IsDirectory ? "dir" : "file")),
					   new JProperty("path", e.FileName),
					   new JProperty("size", e.UncompressedSize),
					   new JProperty("compressedSize", e.CompressedSize),
					   new JProperty("compressionMethod", e.CompressionMethod.ToString()),
					   new JProperty("lastModified", e.LastModified)
					));
                }
            }
            return dir;
        }
        
        /**
         * Gets the comment of an existing zip file
         * 
         * Example:
         * _CallModuleFunction("zip", "Comment", {
         *   "zipfile": "c:/temp/myarchive.zip"
         * })
         * 
         * Returns: Comment as string
         */
        [Option("zipfile", parse=true, required=true)]
        public static JToken Comment(JObject options) {
            string zipfile = PathHelper.ToFullPath((string) options["zipfile"]);
            string comment = "";
            using (ZipFile zip = ZipFile.Read(zipfile)) {
                comment = zip.Comment;
            }
            return new JValue(comment);
        }

        private static bool IsInsideFolder(string basePath, string entryName) {
            string target = Path.GetFullPath(Path.Combine(basePath, entryName));
            if (!target.EndsWith(Path.DirectorySeparatorChar.ToString())) {
                target += Path.DirectorySeparatorChar;
            }
            return target.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /**
         * Returns an array of files from the files zip parameters
         * 
         * The "files" zip parameter can be given multiple ways.
         * 1. By a single string file name or wildcard
         * 2. By an array of objects containting "path" keys, that contains the file names, which can be single file names and wildcards
         */
        private static string[] GetFiles(JToken obj) {
            List<String> files = new List<String>();
            if (obj == null) {
                return files.ToArray();
            }
            if (obj.Type == JTokenType.String) {
                files.AddRange(ExpandMask((string) obj));
            } else if (obj.Type == JTokenType.Object) {
                if (obj["path"] != null && obj["path"].Type == JTokenType.String) {
                    files.AddRange(ExpandMask((string) obj["path"]));
                } else {
                    App.Warn("Unknown object in zip files collection. ({0})", obj);
                }
            } else if (obj.Type == JTokenType.Array) {
                foreach (JToken o in (JArray) obj) {
                    files.AddRange(GetFiles(o));
                }
            } else {
                App.Warn("Unknown object in zip files collection. ({0})", obj);
            }
            return files.ToArray();
        }

        /**
         * The full paths of the files that a wildcard in the file name matches, or of the path itself
         * when it has none.
         */
        private static string[] ExpandMask(string path) {
            string mask = Path.GetFileName(path);
            if (mask.IndexOfAny(new char[] { '*', '?' }) < 0) {
                return new string[] { PathHelper.ToFullPath(path) };
            }
            return Directory.GetFiles(PathHelper.ToFullPath(Path.GetDirectoryName(path)), mask);
        }
    }
}
