// File jobs: upload (021), fs (018), zip (017), import (009) and export (005), on files in the
// temporary web root.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TelmeDor.ServerConnect.Tests
{
    [Collection("site")]
    public class FileTests
    {
        readonly Site site;
        public FileTests(Site site) { this.site = site; }

        JObject Run(string name, params string[] steps) => site.GetJson(site.Action("files/" + name, "[" + string.Join(",", steps) + "]"));

        string Folder(string name)
        {
            string path = site.PhysicalPath(name);
            if (Directory.Exists(path)) Directory.Delete(path, true);
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void UploadSingleAndMultipleFiles()
        {
            string folder = Folder("uploads");
            File.WriteAllText(Path.Combine(folder, "taken.txt"), "old");
            string single = site.Action("files/upload", "[" + Site.Step("up", "upload", "upload", new { path = "/uploads", fields = "{{ $_POST.doc }}" }) + "]");
            string many = site.Action("files/uploads", "[" + Site.Step("up", "upload", "upload", new { path = "/uploads/many", createPath = true, fields = "{{ $_POST.docs }}",
                template = "{name}-x{ext}", replaceSpace = true, asciiOnly = true, replaceDiacritics = true }) + "]");
            HttpContent File_(string text) => new ByteArrayContent(Encoding.UTF8.GetBytes(text));

            var one = Site.Json(site.Post(single, new MultipartFormDataContent { { File_("new"), "doc", "taken.txt" } }))["up"];
            Assert.Equal("taken_1.txt", (string)one["name"]);
            Assert.Equal("/uploads/taken_1.txt", (string)one["path"]);
            Assert.Equal("/uploads/taken_1.txt", (string)one["url"]);
            Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "taken_1.txt")));

            // Written by hand, so the file names go as UTF-8 rather than in RFC 2047 words.
            var content = new ByteArrayContent(Encoding.UTF8.GetBytes(string.Concat(new[] { ("Crème brûlée.txt", "a"), ("b ✓.txt", "b") }.Select(f =>
                $"--b0\r\nContent-Disposition: form-data; name=\"docs[]\"; filename=\"{f.Item1}\"\r\nContent-Type: text/plain\r\n\r\n{f.Item2}\r\n")) + "--b0--\r\n"));
            content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data; boundary=b0");
            var two = (JArray)Site.Json(site.Post(many, content))["up"];
            Assert.Equal(new[] { "Creme_brulee-x.txt", "b_-x.txt" }, two.Select(f => (string)f["name"]));
            Assert.Equal("b", File.ReadAllText(Path.Combine(folder, "many", "b_-x.txt")));
        }

        [Fact]
        public void FsActions()
        {
            string folder = Folder("fs");
            File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
            File.WriteAllText(Path.Combine(folder, "b.csv"), "1,2");
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            File.WriteAllText(Path.Combine(folder, "sub", "c.txt"), "12345678");

            var download = site.Get(site.Action("files/download", "[" + Site.Step("d", "fs", "download", new { path = "/fs/a.txt", filename = "{{ 'x' + '.txt' }}" }) + "]"));
            Assert.Equal("attachment; filename=\"x.txt\"", download.Content.Headers.GetValues("Content-Disposition").Single());
            Assert.Equal("hello", download.Content.ReadAsStringAsync().Result);

            string then = "{\"steps\": [" + Site.Step("found", "core", "setvalue", new { value = true }) + "]}", otherwise = "{\"steps\": [" + Site.Step("found", "core", "setvalue", new { value = false }) + "]}";
            var r = Run("exists", Site.Step("e", "fs", "exists", new { path = "/fs/a.txt", then = JToken.Parse(then), @else = JToken.Parse(otherwise) }));
            Assert.Equal(JObject.Parse(@"{""found"": true, ""e"": true}"), r, JToken.EqualityComparer);
            r = Run("direxists", Site.Step("e", "fs", "dirExists", new { path = "/fs/none", then = JToken.Parse(then), @else = JToken.Parse(otherwise) }));
            Assert.Equal(JObject.Parse(@"{""found"": false, ""e"": false}"), r, JToken.EqualityComparer);

            r = Run("ops",
                Site.Step("created", "fs", "createDir", new { path = "/fs/new/deep" }),
                Site.Step("copied", "fs", "copy", new { from = "/fs/a.txt", to = "/fs/new" }),
                Site.Step("copied2", "fs", "copy", new { from = "/fs/a.txt", to = "/fs/new" }),
                Site.Step("moved", "fs", "move", new { from = "/fs/b.csv", to = "/fs/moved" }),
                Site.Step("renamed", "fs", "rename", new { path = "/fs/new/a.txt", template = "{name}-renamed{ext}" }),
                Site.Step("listed", "fs", "dir", new { path = "/fs", allowedExtensions = ".txt", includeFolders = true, folderSize = "recursive" }),
                Site.Step("stat", "fs", "stat", new { path = "/fs/a.txt" }),
                Site.Step("removed", "fs", "remove", new { path = "/fs/a.txt" }),
                Site.Step("emptied", "fs", "emptyDir", new { path = "/fs/new" }),
                Site.Step("removedDir", "fs", "removeDir", new { path = "/fs/moved" }));
            Assert.Equal("/fs/new/deep", (string)r["created"]);
            Assert.Equal("/fs/new/a.txt", (string)r["copied"]);
            Assert.Equal("/fs/new/a_1.txt", (string)r["copied2"]);
            Assert.Equal("/fs/moved/b.csv", (string)r["moved"]);
            Assert.Equal("/fs/new/a-renamed.txt", (string)r["renamed"]);
            Assert.Equal(new[] { "a.txt:5", "moved:3", "new:10", "sub:8" },
                r["listed"].Select(e => (string)e["name"] + ":" + (long)e["size"]).OrderBy(s => s));
            Assert.Equal(JObject.Parse(@"{""type"": ""file"", ""name"": ""a.txt"", ""basename"": ""a"", ""extension"": "".txt"", ""path"": ""/fs/a.txt"", ""folder"": ""/fs/"", ""size"": 5}"),
                new JObject(((JObject)r["stat"]).Properties().Where(p => new[] { "type", "name", "basename", "extension", "path", "folder", "size" }.Contains(p.Name))), JToken.EqualityComparer);
            Assert.False(File.Exists(Path.Combine(folder, "a.txt")));
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "new")));
            Assert.False(Directory.Exists(Path.Combine(folder, "moved")));

            var missing = site.Get(site.Action("files/missing", "[" + Site.Step("x", "fs", "remove", new { path = "/fs/nothing.txt" }) + "]"));
            Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
            Assert.Contains("File doesn't exist.", (string)Site.Json(missing)["message"]);
        }

        [Fact]
        public void ZipActions()
        {
            string folder = Folder("zip");
            Directory.CreateDirectory(Path.Combine(folder, "in", "sub"));
            File.WriteAllText(Path.Combine(folder, "in", "a.txt"), "aaa");
            File.WriteAllText(Path.Combine(folder, "in", "b.log"), "bbb");
            File.WriteAllText(Path.Combine(folder, "in", "sub", "c.txt"), "ccc");

            var r = Run("zip",
                Site.Step("zipped", "zip", "zip", new { zipfile = "/zip/files.zip", files = new object[] { "/zip/in/*.txt", new { path = "/zip/in/b.log" } }, comment = "made by {{ 'test' }}" }),
                Site.Step("list", "zip", "dir", new { zipfile = "/zip/files.zip" }),
                Site.Step("comment", "zip", "comment", new { zipfile = "/zip/files.zip" }),
                Site.Step("dirzip", "zip", "zipDir", new { zipfile = "/zip/files.zip", path = "/zip/in", recursive = true }),
                Site.Step("dirlist", "zip", "dir", new { zipfile = "{{ dirzip }}" }),
                Site.Step("unzipped", "zip", "unzip", new { zipfile = "/zip/files_1.zip", destination = "/zip/out" }));
            Assert.Equal("/zip/files.zip", (string)r["zipped"]);
            Assert.Equal(new[] { "a.txt", "b.log" }, r["list"].Select(e => Path.GetFileName((string)e["path"])).OrderBy(s => s));
            Assert.Equal("made by test", (string)r["comment"]);
            Assert.Equal("/zip/files_1.zip", (string)r["dirzip"]);
            // Entries keep the folder path they had on disk.
            string inFolder = Path.Combine(folder, "in").TrimStart('/') + "/";
            Assert.Equal(new[] { inFolder + "a.txt", inFolder + "b.log", inFolder + "sub/c.txt" },
                r["dirlist"].Where(e => (string)e["type"] == "file").Select(e => (string)e["path"]).OrderBy(s => s));
            Assert.Equal("ccc", File.ReadAllText(Path.Combine(folder, "out", inFolder, "sub", "c.txt")));

            using (var zip = ZipFile.Open(Path.Combine(folder, "evil.zip"), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("../evil.txt").Open()))
                writer.Write("x");
            var evil = site.Get(site.Action("files/evil", "[" + Site.Step("u", "zip", "unzip", new { zipfile = "/zip/evil.zip", destination = "/zip/out" }) + "]"));
            Assert.Equal(HttpStatusCode.InternalServerError, evil.StatusCode);
            Assert.Contains("outside of the destination", (string)Site.Json(evil)["message"]);
            Assert.False(File.Exists(Path.Combine(folder, "evil.txt")));
        }

        [Fact]
        public void ImportCsvAndXml()
        {
            string folder = Folder("import");
            File.WriteAllText(Path.Combine(folder, "h.csv"), "name,note,n\r\nann,\"a, \"\"quoted\"\" note\",1\nbob,plain,2\n");
            File.WriteAllText(Path.Combine(folder, "plain.csv"), "x;y\n\"multi\nline\";z\n");
            File.WriteAllText(Path.Combine(folder, "d.xml"), "<rows><row><name>ann</name><n>1</n></row><row><name>bob</name><n>2</n></row></rows>");
            var r = Run("import",
                Site.Step("header", "import", "csv", new { path = "/import/h.csv", header = true }),
                Site.Step("fields", "import", "csv", new { path = "/import/h.csv", header = true, fields = new[] { "n", "name" } }),
                Site.Step("plain", "import", "csv", new { path = "/import/plain.csv", fields = new[] { "a", "b" }, delimiter = ";" }),
                Site.Step("xml", "import", "xml", new { path = "/import/d.xml" }));
            Assert.Equal(JArray.Parse(@"[{""name"": ""ann"", ""note"": ""a, \""quoted\"" note"", ""n"": ""1""}, {""name"": ""bob"", ""note"": ""plain"", ""n"": ""2""}]"), r["header"], JToken.EqualityComparer);
            Assert.Equal(JArray.Parse(@"[{""n"": ""1"", ""name"": ""ann""}, {""n"": ""2"", ""name"": ""bob""}]"), r["fields"], JToken.EqualityComparer);
            Assert.Equal(JArray.Parse(@"[{""a"": ""x"", ""b"": ""y""}, {""a"": ""multi\nline"", ""b"": ""z""}]"), r["plain"], JToken.EqualityComparer);
            Assert.Equal(JArray.Parse(@"[{""name"": ""ann"", ""n"": ""1""}, {""name"": ""bob"", ""n"": ""2""}]"), r["xml"], JToken.EqualityComparer);
        }

        [Fact]
        public void ExportCsvAndXml()
        {
            string folder = Folder("export");
            var data = "{{ [{name: 'ann', note: 'say \"hi\", ok'}, {note: 'a<b', name: null}] }}";
            var r = Run("export",
                Site.Step("csv", "export", "csv", new { path = "/export/out.csv", data, header = true }),
                Site.Step("csv2", "export", "csv", new { path = "/export/out.csv", data }),
                Site.Step("xml", "export", "xml", new { path = "/export/out.xml", data }),
                Site.Step("pretty", "export", "xml", new { path = "/export/pretty.xml", data, format = true, root = "people", item = "person" }));
            Assert.Equal("/export/out.csv", (string)r["csv"]);
            Assert.Equal("/export/out_1.csv", (string)r["csv2"]);
            string utf8(string name) => File.ReadAllText(Path.Combine(folder, name)).TrimStart('\uFEFF');
            Assert.Equal("name,note\r\nann,\"say \"\"hi\"\", ok\"\r\n,a<b\r\n".Replace("\r\n", Environment.NewLine), utf8("out.csv"));
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\" ?><export><item><name>ann</name><note><![CDATA[say \"hi\", ok]]></note></item>"
                + "<item><note><![CDATA[a<b]]></note><name></name></item></export>", utf8("out.xml"));
            Assert.Equal(new[] { "<?xml version=\"1.0\" encoding=\"UTF-8\" ?>", "<people>", "  <person>", "    <name>ann</name>" }, utf8("pretty.xml").Split('\n').Take(4).Select(l => l.TrimEnd('\r')));
        }
    }
}
